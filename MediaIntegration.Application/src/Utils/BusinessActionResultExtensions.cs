/*
 * Converts a BusinessActionResult with one payload type into one with another, using AutoMapper
 * for the payload.
 */
using AutoMapper;
using CommonUtils;

namespace MediaIntegration.Application.Utils
{
    public static class BusinessActionResultExtensions
    {
        /// <summary>
        /// Only Result goes through the mapper; Error and HasPublicErrorText are copied across as
        /// they are, so a failure keeps its error text after mapping.
        /// </summary>
        public static BusinessActionResult<TDestination> MapResult<TSource, TDestination>(
            this BusinessActionResult<TSource> result_source, IMapper mapper)
            where TSource : class
            where TDestination : class => new BusinessActionResult<TDestination>(
            mapper.Map<TDestination>(result_source.Result), result_source.Error,
            result_source.HasPublicErrorText);
    }
}
