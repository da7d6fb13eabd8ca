/*
 * Contract for a position that exposes a date, a bonus flag, a discounts string and a placement
 * method, all of them readable and writable.
 */
using MediaIntegration.Domain.D2Models;
using System;
using MediaIntegration.Domain.D2Models.Enums;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public interface IMpPosition
    {
        DateTime Date { get; set; }

        bool IsBonus { get; set; }

        string DiscountsEnum { get; set; }

        PlacementMethod PlacementMethod { get; set; }
    }
}
