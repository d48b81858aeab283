/*
 * Derives != and < from == and >: a < b holds only when a is neither greater than nor equal to b.
 */
using System.Numerics;

namespace Core.Misc
{
	public partial struct ModRing<T> where T : INumber<T>
	{
		T _Value;

		public T Value
		{
			get
			{
				return _Value;
			}
		}

		public T Modulus
		{
			get; set;
		}


		public static bool operator !=(ModRing<T> a, ModRing<T> b)
		{
			return !(a == b);
		}

		public static bool operator <(ModRing<T> a, ModRing<T> b)
		{
			return !(a > b) && a != b;
		}
	}
}
