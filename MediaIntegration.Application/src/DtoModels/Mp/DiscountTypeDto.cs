/*
 * Describes a discount type with its name, apply method, optional base discount id and discount
 * values; the constructor starts the values as an empty HashSet.
 */
using CommonUtils.Models;
using System.Collections.Generic;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public sealed class DiscountTypeDto : BaseDtoModel
    {
        public DiscountTypeDto()
        {
            DiscountValues = new HashSet<DiscountValueDto>();
        }

        public string Name { get; set; }

        public short ApplyMethod { get; set; }

        public int? BaseDiscountID { get; set; }

        public ICollection<DiscountValueDto> DiscountValues { get; set; }
    }
}
