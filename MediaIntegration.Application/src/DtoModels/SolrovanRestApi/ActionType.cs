/*
 * Lists the actions that can be taken on items; an unset value reads as None.
 */
using MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application.DtoModels.SolrovanRestApi
{
    public enum ActionType
    {
        None = 0,
        Move = 1,
        Copy = 2,
        Add = 3,
        Remove = 4
    }
}
