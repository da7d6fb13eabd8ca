using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MediaIntegration.Domain.D2Models.Enums;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// OptIn means only members with JsonProperty are serialized; a new property without it is
    /// silently left out of the JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BlockInfo
    {
        /// <summary>
        /// Уникальный идентификатор блока. 
        /// <br>Последовательность цифр и латинских букв, состоящий из следующих частей, разделённых нижним
        /// подчёркиванием:
        /// <br>-дата в формате yyyy.MM.dd (без изменений, передаётся как есть)
        /// <br>-код часа (передаётся как есть, предварительно может быть преобразован к двузначному виду)
        /// <br>-код типа блока: [U - undefined, M - music, P - program, N - news, C - commercials, B - block]
        /// <br>-номер блока (передаётся как есть, предварительно может быть преобразован к двузначному виду)
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        [Required]
        public string Id { get; set; }

        /// <summary>
        /// Название блока
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Тип наполнения блока
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public BlockMediaType Type { get; set; }

        /// <summary>
        /// Дата-время старта блока
        /// </summary>
        [JsonProperty(PropertyName = "startDateTime")]
        public DateTime StartDateTime { get; set; }

        /// <summary>
        /// Время, оставшееся в блоке после размещения в нем роликов (мсек)
        /// </summary>
        [JsonProperty(PropertyName = "freeTimeMs")]
        public int FreeTimeMs { get; set; }

        /// <summary>
        /// Продолжительность блока в мсек
        /// </summary>
        [JsonProperty(PropertyName = "fullTimeMs")]
        public int FullTimeMs { get; set; }

        /// <summary>
        /// Установка времени "жёстко", т.е. в расписании
        /// </summary>
        [JsonProperty(PropertyName = "fixedStartTime")]
        public bool FixedStartTime { get; set; }
    }

    /// <summary>
    /// Builds and parses block ids of the form date_hour_typeNumber, e.g. 2024.03.05_07_C03.
    /// </summary>
    public static class BlockInfoHelper
    {
        /// <summary>
        /// Создает id блока из компонентов
        /// </summary>
        public static string ConstructBlockId(DateTime date, int block_hour, BlockMediaType block_type, int block_num) =>
            $"{date:yyyy.MM.dd}_{block_hour:00}_{block_type.ToShortString()}{block_num:00}";

        /// <summary>
        /// The hour comes from the date itself as HH, 00 to 23; minutes and seconds are dropped.
        /// </summary>
        public static string ConstructBlockId(DateTime date_with_hour, BlockMediaType block_type, int block_num) =>
            $"{date_with_hour:yyyy.MM.dd_HH}_{block_type.ToShortString()}{block_num:00}";

        /// <summary>
        /// Разбирает id блока на компоненты
        /// </summary>
        public static bool DeconstructBlockId(string block_id, out DateTime date, out int block_hour, out BlockMediaType block_type, out short block_num)
        {
            // Outputs are reset first so a failed parse always leaves known defaults.
            date = DateTime.MinValue;
            block_hour = 0;
            block_type = BlockMediaType.Undefined;
            block_num = 0;

            // The date separators are unescaped dots and match any character, but ParseExact still
            // demands real dots. The pattern is anchored only at the start, so trailing text is
            // accepted and ignored.
            var regex = new Regex(@"^(?<date>[0-9]{4}.[0-9]{2}.[0-9]{2})_(?<block_hour>[0-9]{2})_(?<block_type>[a-zA-Z]{1})(?<block_num>[0-9]{2})");
            var match = regex.Match(block_id);
            if (!match.Success)
                return false;

            try
            {
                // ParseExact rejects impossible dates such as month 13; the catch turns that into
                // a false result.
                date = DateTime.ParseExact(match.Groups["date"].Value, "yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture);
                // The hour is not range-checked: "99" parses as 99.
                block_hour = int.Parse(match.Groups["block_hour"].Value);
                // Unknown letters do not fail the parse; they become Undefined.
                block_type = BlockMediaTypeExtensions.ShortStringToBlockType(match.Groups["block_type"].Value);
                block_num = short.Parse(match.Groups["block_num"].Value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Построить полный id блока для внутренних целей
        /// </summary>
        public static string ConstructInternalBlockFullId(string block_id, int network_id, int schedule_id) =>
            $"{network_id}_{schedule_id}_{block_id}";

        /// <summary>
        /// Разбирает полный id блока на компоненты
        /// </summary>
        public static bool DeconstructInternalBlockFullId(string block_full_id, out string block_id, out int network_id, out int schedule_id)
        {
            block_id = null;
            network_id = 0;
            schedule_id = 0;

            // network_id and schedule_id must be digits; the rest, including further underscores,
            // is the block id, so a plain block id survives the round trip.
            var regex = new Regex(@"^(?<network_id>\d+)_(?<schedule_id>\d+)_(?<block_id>.+)");
            var match = regex.Match(block_full_id);
            if (!match.Success)
                return false;

            try
            {
                block_id = match.Groups["block_id"].Value;
                // Digit runs too long for int throw OverflowException, which the catch reports as
                // false.
                network_id = int.Parse(match.Groups["network_id"].Value);
                schedule_id = int.Parse(match.Groups["schedule_id"].Value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the Flags element under root in the block XML; malformed XML, a missing element or
        /// an unparsable value all give false.
        /// </summary>
        public static bool FixedStartTime(string block_data)
        {
            try
            {
                XElement xml = XDocument.Parse(block_data).Element("root");
                string value = xml?.Element("Flags")?.Value;
                if (value == null)
                    return false;

                // Enum.Parse accepts comma-separated names and numeric strings, so any number
                // parses even if it matches no flag.
                BlockFlags flags = (BlockFlags)Enum.Parse(typeof(BlockFlags), value, true);
                // A number that matches no defined value or named combination prints as digits
                // with no comma and is rejected here.
                bool is_valid = Enum.IsDefined(typeof(BlockFlags), flags) || flags.ToString().Contains(",");
                if (!is_valid)
                    return false;

                // Either of the two flags alone marks the start time as fixed.
                return flags.HasFlag(BlockFlags.BF_NOLATE) || flags.HasFlag(BlockFlags.BF_NOEARL);
            }
            catch
            {
                return false;
            }
        }
    }
}
