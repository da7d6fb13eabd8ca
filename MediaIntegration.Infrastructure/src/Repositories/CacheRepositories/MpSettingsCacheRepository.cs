/*
 * Reads five media-plan settings by key from the settings cache and turns each into a typed
 * setting for one settings object. Each getter asks the cache using the caller's connection and
 * transaction. A missing key yields a fixed fallback. A found entry has its bytes deserialized
 * with a binder that accepts only the expected type. Empty values and deserialization failures
 * both end as the type's default value rather than an exception. The name-check setting is stored
 * as a disable flag and inverted before it is returned.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs;
using Microsoft.Data.SqlClient;
using MediaPlanner;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories
{
    public class MpSettingsCacheRepository : IMpSettingsRepository
    {
        public const string MEDIA_PLAN_VAT_VALUES_STR = "MediaPlanVATValuesStr";
        private const string MEDIA_PLAN_ROUND_PRECISION_STR = "MediaPlanRoundPrecissionStr";
        private const string MEDIA_PLAN_PRECISION_TYPE_STR = "MediaPlanPrecissionTypeStr";
        private const string DEFAULT_PHONOGRAM_DURATION_STR = "defaultPhonogramDuration";
        private const string DISABLE_EQUALS_MEDIA_PLAN_NAME_CHECK_STR = "disableEqualsMediaPlanNameCheck";
        /// <summary>
        /// Cache of stored settings rows, looked up by key string; this class only reads from it.
        /// </summary>
        private readonly MpSettingsCache _mpSettingsCache;

        public MpSettingsCacheRepository(MpSettingsCache mp_settings_cache)
        {
            _mpSettingsCache = mp_settings_cache;
        }

        private async Task<Setting<float>> GetVatValue(SqlConnection connection, DbTransaction transaction)
        {
            var result = await _mpSettingsCache.GetAsync(MEDIA_PLAN_VAT_VALUES_STR, connection, transaction);

            // A missing row gives an entry with Enabled false and a value of 20, while the other
            // getters fall back with Enabled true.
            if (result == null)
                return new Setting<float>()
                {
                    Enabled = false,
                    Name = MEDIA_PLAN_VAT_VALUES_STR,
                    Value = 20
                };

            return MpSettingDtoToSetting<float>(result);
        }

        private async Task<Setting<int>> GetRoundPrecision(SqlConnection connection, DbTransaction transaction)
        {
            var result = await _mpSettingsCache.GetAsync(MEDIA_PLAN_ROUND_PRECISION_STR, connection, transaction);

            if (result == null)
                return new Setting<int>()
                {
                    Enabled = true,
                    Name = MEDIA_PLAN_ROUND_PRECISION_STR,
                    Value = 2
                };

            return MpSettingDtoToSetting<int>(result);
        }

        private async Task<Setting<PrecissionType>> GetPrecisionType(SqlConnection connection, DbTransaction transaction)
        {
            var result = await _mpSettingsCache.GetAsync(MEDIA_PLAN_PRECISION_TYPE_STR, connection, transaction);

            if (result == null)
                return new Setting<PrecissionType>()
                {
                    Enabled = true,
                    Name = MEDIA_PLAN_PRECISION_TYPE_STR,
                    Value = PrecissionType.MathPrecission
                };

            return MpSettingDtoToSetting<PrecissionType>(result);
        }

        private async Task<Setting<int>> GetDefaultPhonogramDuration(SqlConnection connection, DbTransaction transaction)
        {
            var result = await _mpSettingsCache.GetAsync(DEFAULT_PHONOGRAM_DURATION_STR, connection, transaction);

            if (result == null)
                return new Setting<int>()
                {
                    Enabled = true,
                    Name = DEFAULT_PHONOGRAM_DURATION_STR,
                    Value = 30000
                };

            return MpSettingDtoToSetting<int>(result);
        }

        private async Task<Setting<bool>> CheckUniqueMediaPlanName(SqlConnection connection, DbTransaction transaction)
        {
            var result = await _mpSettingsCache.GetAsync(DISABLE_EQUALS_MEDIA_PLAN_NAME_CHECK_STR, connection, transaction);

            // This key disables the name check, while the value given back tells whether to check:
            // without the key the uniqueness check stays active, and a stored true turns it off.
            if (result == null)
                return new Setting<bool>()
                {
                    Enabled = true,
                    Name = DISABLE_EQUALS_MEDIA_PLAN_NAME_CHECK_STR,
                    Value = true
                };

            // If the stored value is empty or cannot be read, the conversion gives false, which
            // the inversion below turns into true, so the check stays on.
            var setting = MpSettingDtoToSetting<bool>(result);
            setting.Value = !setting.Value;
            return setting;
        }

        public async Task<MpSettings> GetMpSettings(SqlConnection connection = null, DbTransaction transaction = null)
        {
            // The lookups are awaited one after another in the order listed, so the shared
            // connection and transaction serve a single lookup at a time.
            var result = new MpSettings
            {
                VatValue = await GetVatValue(connection, transaction),
                RoundPrecision = await GetRoundPrecision(connection, transaction),
                PrecisionType = await GetPrecisionType(connection, transaction),
                DefaultSpotDuration = await GetDefaultPhonogramDuration(connection, transaction),
                CheckUniqueMediaPlanName = await CheckUniqueMediaPlanName(connection, transaction)
            };

            return result;
        }

        /// <summary>
        /// Copies the name and enabled flag from the stored row, but the value only when bytes are
        /// present. A row with no bytes gives default(T), so a stored VAT entry with an empty value
        /// reads as 0 rather than the fallback of 20.
        /// </summary>
        private static Setting<T> MpSettingDtoToSetting<T>(MpSettingDto mp_setting)
        {
            var result = new Setting<T>()
            {
                Name = mp_setting.Name,
                Enabled = mp_setting.Enabled,
                Value = default(T)
            };

            if (mp_setting.Value == null || mp_setting.Value.Length == 0)
                return result;

            result.Value = Deserialize<T>(mp_setting.Value);
            return result;
        }

        private static T Deserialize<T>(byte[] data)
        {
            using var ms = new MemoryStream(data);
            // The binder lets the formatter resolve only the requested type. Any other type name
            // in the stream throws SerializationException, which the catch below turns into
            // default(T).
            var bf = new BinaryFormatter { Binder = new SingleTypeBinder(typeof(T)) };
            try
            {
                var result = (T)bf.Deserialize(ms);
                return result;
            }
            catch (SerializationException)
            {
                return default(T);
            }
            catch (Exception e)
            {
                return default(T);
            }
        }

        private sealed class SingleTypeBinder : SerializationBinder
        {
            private readonly Type _allowedType;

            public SingleTypeBinder(Type allowedType)
            {
                _allowedType = allowedType;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the full type name is compared and the assembly name is ignored, so a
                // matching name from any assembly binds to the allowed type.
                if (typeName == _allowedType.FullName)
                    return _allowedType;

                throw new SerializationException($"Type '{typeName}' is not allowed.");
            }
        }
    }
}
