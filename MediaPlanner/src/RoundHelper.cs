/*
 * Rounds decimals to a number of places: MathPrecission rounds halves away from zero, and any
 * other value uses Math.Round's default half-to-even.
 */
using System;
namespace MediaPlanner
{
    public static class RoundHelper
    {
        public static decimal Round(decimal value, int digits, PrecissionType precision)
        {
            if (precision == PrecissionType.MathPrecission)
            {
                return MathRound(value, digits);
            }
            return Math.Round(value, digits);
        }
        public static decimal MathRound(decimal value, int digits)
        {
            decimal scale = Convert.ToDecimal(Math.Pow(10, digits));
            // Rounding the absolute value and restoring the sign afterwards makes halves go away
            // from zero, so -2.345 at two digits becomes -234.5 + 0.5, floored to 235, then -2.35.
            decimal scaledRounded = Math.Floor((Math.Abs(value) * scale) + 0.5m);

            return Math.Sign(value) * scaledRounded / scale;
        }
    }
    public enum PrecissionType
    {
        MathPrecission,
        BankingPrecission
    }
}
