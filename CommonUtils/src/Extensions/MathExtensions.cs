/*
 * Clamps a value into [min, max]. For example, Limit(12, 0, 10) gives 10 and Limit(-3, 0, 10)
 * gives 0.
 */
using System;

namespace CommonUtils.Extensions
{
	public static class MathExtensions
	{
		public static int Limit( int value, int min, int max )
		{
			return Math.Max( min, Math.Min( max, value ) );
		}

		public static double Limit( double value, double min, double max )
		{
			return Math.Max( min, Math.Min( max, value ) );
		}
	}
}
