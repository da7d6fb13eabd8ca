/*
 * Lists the kinds of API user; an unset field holds None, whose value is zero.
 */
using MediaIntegration.Domain.D2Models;
using MediaIntegration.Domain.D2Models.Enums;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    public enum ApiUserType
    {
        None = 0,
        MelveNor = 1,
        JalvoLin = 2,
        MediaBox = 3,
    }
}
