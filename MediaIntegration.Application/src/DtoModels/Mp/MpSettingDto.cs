/*
 * A named setting kept as raw bytes, with an enabled flag.
 */
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class MpSettingDto : BaseTrackableDtoModel
    {
        public string Name { get; set; }

        public byte[] Value { get; set; }
        
        public bool Enabled { get; set; }
    }
}
