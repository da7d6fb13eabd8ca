/*
 * Turns business-layer results into MVC responses: success returns the payload or a bare status
 * code, errors without public text collapse to a generic 400, and errors with public text go out
 * with their own status, or 400 if none is set.
 */
using CommonUtils;
using Microsoft.AspNetCore.Mvc;

namespace MediaIntegration.API.Extensions
{
    public static class BusinessActionResultExtension
    {
        public const string INTERNAL_BUSINESS_LOGIC_ERROR = "Internal Business Logic Error";

        public static ActionResult<T> GetActionResult<T>(this BusinessActionResult<T> result)
        {
            // On success the result's numeric status is used as is; a null leaves the ObjectResult
            // status unset for MVC to choose.
            if (!result.HasErrors)
            {
                return new ObjectResult(result.Result) {StatusCode = (int?) result.StatusCode};
            }

            // Hides the error text when it is not marked public, so callers only see the fixed
            // INTERNAL_BUSINESS_LOGIC_ERROR string.
            if (!result.HasPublicErrorText)
            {
                return new BadRequestObjectResult(INTERNAL_BUSINESS_LOGIC_ERROR);
            }

            return ErrorResult(result);
        }

        private static ActionResult<T> ErrorResult<T>(BusinessActionResult<T> result)
        {
            ActionResult error;

            if (result.StatusCode == null)
            {
                // no specified status code
                error = new BadRequestObjectResult(result.Error);
            }
            else
            {
                error = new ObjectResult(result.Error) { StatusCode = (int?)result.StatusCode };
            }

            return error;
        }

        
        public static IActionResult GetActionResult(this IBusinessActionResult result)
        {
            if (!result.HasErrors)
            {
                // Unlike the generic overload, a null status falls back to 200 explicitly, since
                // StatusCodeResult needs a number.
                return new StatusCodeResult((int?)result.StatusCode ?? 200);
            }

            if (!result.HasPublicErrorText)
            {
                return new BadRequestObjectResult(INTERNAL_BUSINESS_LOGIC_ERROR);
            }

            return ErrorResult(result);
        }


        public static IActionResult ErrorResult(this IBusinessActionResult result)
        {
            IActionResult error;

            if (result.StatusCode == null)
            {
                // no specified status code
                error = new BadRequestObjectResult(result.Error);
            }
            else
            {
                error = new ObjectResult(result.Error) {StatusCode = (int?) result.StatusCode};
            }

            return error;
        }




    }
}
