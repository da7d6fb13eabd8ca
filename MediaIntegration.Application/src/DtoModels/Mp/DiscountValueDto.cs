/*
 * Describes one discount value of a tariff scale, linked to its tariff scale and its discount
 * type. Its limits come in two forms: short DefaultValue, MinValue and MaxValue, and double
 * DefaultValueF, MinValueF and MaxValueF. UseInMaxDiscountCalculation is nullable.
 */
using CommonUtils.Models;
using System;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class DiscountValueDto : BaseDtoModel
    {
        public int TariffScaleId { get; set; }

        public short DefaultValue { get; set; }

        public short MinValue { get; set; }

        public short MaxValue { get; set; }

        public short ApplyMethod { get; set; }

        public string Name { get; set; }

        public int? TypeID { get; set; }

        public short? ApplyType { get; set; }

        public short? CombinationType { get; set; }

        public double DefaultValueF { get; set; }

        public double MinValueF { get; set; }

        public double MaxValueF { get; set; }

        public bool? UseInMaxDiscountCalculation { get; set; }

        public virtual TariffScaleDto TariffScale { get; set; }

        public virtual DiscountTypeDto Type { get; set; }
    }
}
