/*
 * Keeps an exponential moving average: the first Update seeds the value, and later ones blend in.
 * Reading Current before any Update throws InvalidOperationException.
 */
using System;

namespace Core.Misc
{
	public class EMA
	{
		private double Alpha;
		private double? PreviousValue;

		public EMA(double alpha)
		{
			if (alpha <= 0 || alpha >= 1)
			{
				throw new ArgumentOutOfRangeException(nameof(alpha), "Alpha must be between 0 and 1.");
			}
			Alpha = alpha;
			PreviousValue = null;
		}

		public void Update(double value)
		{
			if (PreviousValue.HasValue)
			{
				// With Alpha 0.5, a previous value of 10 and a new value of 20, the average
				// becomes 15.
				value = (Alpha * value) + ((1 - Alpha) * PreviousValue.Value);
			}
			PreviousValue = value;
		}

		public double Current
		{
			get
			{
				return PreviousValue.Value;
			}
		}
	}
}
