/*
 * Reads the caller's numeric id from the NameIdentifier claim; a missing claim or a non-integer
 * value makes int.Parse throw.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace MediaIntegration.API.Extensions
{
    public static class ClaimsPrincipalExtension
    {
        public static int Id(this ClaimsPrincipal claims_principal)
        {
            var id = claims_principal.FindFirstValue(ClaimTypes.NameIdentifier);
            return int.Parse(id); // may throw exception
        }
    }
}
