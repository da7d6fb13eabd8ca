/*
 * Generic base validator for queries derived from PagingParams; it adds no rules of its own.
 */
using MediaIntegration.Domain.ApiModels.Common;
using FluentValidation;

namespace MediaIntegration.Application.UseCases
{
    public class BasePagingQueryValidator<T> : AbstractValidator<T> where T : PagingParams
    {
    }
}
