/*
 * Contract for event data that identifies a play block by its id and a numeric type.
 */
namespace MediaIntegration.Domain.ApiModels.WebHooks.EventParams
{
    public interface IPlayBlockInfo
    {
        int PlayBlockId { get; set; }

        int Type { get; set; }
    }
}
