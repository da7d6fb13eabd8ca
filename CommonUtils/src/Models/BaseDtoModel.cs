/*
 * Base models expose an integer Id. Trackable models also keep an 8-byte stamp and its numeric
 * form, which is recomputed whenever the stamp is set.
 */
using System.Linq;

namespace CommonUtils.Models
{
    public interface IBaseModel
    {
        int Id { get; }
    }

    public abstract class BaseDtoModel : IBaseModel
    {
        public int Id { get; set; }
    }

    public abstract class BaseTrackableDtoModel : BaseDtoModel
    {
        private byte[] _stamp;
        private ulong _stampULong;

        public byte[] Stamp
        {
            get => _stamp;
            set
            {
                _stamp = value;

                // The bytes are reversed before conversion, so they are read most-significant
                // first on little-endian machines; e.g. seven zeros then 1 give 1. Null or any
                // length other than 8 gives 0.
                _stampULong = value == null || value.Length != 8
                    ? 0
                    : System.BitConverter.ToUInt64( value.Reverse().ToArray(), 0 );
            }
        }

        public ulong StampLong => _stampULong;
    }
}
