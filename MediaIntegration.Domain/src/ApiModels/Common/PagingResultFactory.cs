/*
 * Cuts an in-memory list into one page as PagingParams describes, and always reports the count of
 * the whole list as Total.
 */
using System.Collections.Generic;
using System.Linq;

namespace MediaIntegration.Domain.ApiModels.Common
{
    public static class PagingResultFactory
    {
        public static PagingResult<T> Build<T>(
            IList<T> items,
            PagingParams paging_params)
        {
            // Without both Page and PerPage, the whole list comes back as page 0, and PerPage
            // equals the list's length.
            if (paging_params.Page == null || paging_params.PerPage == null)
                return new PagingResult<T>
                {
                    Page = 0,
                    PerPage = items.Count,
                    Total = items.Count,
                    PageItems = items.ToList(),
                };

            // An empty list or a page size below 1 yields no items but still echoes the requested
            // Page and PerPage.
            if (items.Count == 0 || paging_params.PerPage < 1)
                return new PagingResult<T>
                {
                    Page = paging_params.Page,
                    PerPage = paging_params.PerPage,
                    Total = items.Count,
                    PageItems = new List<T>(),
                };

            // Page is zero-based. PerPage 10 with Page 2 skips 20 items and takes the next 10. A
            // page past the end gives an empty list.
            var pageItems = items
                .Skip(paging_params.PerPage.Value * paging_params.Page.Value)
                .Take(paging_params.PerPage.Value)
                .ToList();

            return new PagingResult<T>
            {
                Page = paging_params.Page.Value,
                PerPage = paging_params.PerPage ?? pageItems.Count,
                PageItems = pageItems,
                Total = items.Count,
            };
        }
    }
}
