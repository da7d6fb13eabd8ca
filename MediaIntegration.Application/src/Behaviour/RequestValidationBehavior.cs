using CommonUtils;
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Behaviour
{
    /// <summary>
    /// MediatR pipeline step that runs every validator registered for the request. A request that
    /// fails any of them never reaches its handler: it is answered with a failed TResponse whose
    /// public error lists the failure messages, with status 400.
    /// </summary>
    public class RequestValidationBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
        where TRequest : MediatR.IRequest<TResponse>
        where TResponse : IBusinessActionResult, new()
    {
        private readonly IEnumerable<IValidator<TRequest>> _validators;

        public RequestValidationBehavior(IEnumerable<IValidator<TRequest>> validators) => this._validators = validators;

        public async Task<TResponse> Handle(TRequest request, CancellationToken cancellation_token, RequestHandlerDelegate<TResponse> next)
        {
            var failures = new List<ValidationFailure>();
            foreach (var validator in _validators)
            {
                var validation_result = await validator.ValidateAsync(request, cancellation_token);
                failures.AddRange(validation_result.Errors);
            }

            if (!failures.Any())
            {
                return await next();
            }

            var result = new TResponse
            {
                StatusCode = HttpStatusCode.BadRequest,
                Error = string.Join(Environment.NewLine, failures.Select(x => x.ErrorMessage)),
                HasPublicErrorText = true
            };
            return result;
        }
    }
}
