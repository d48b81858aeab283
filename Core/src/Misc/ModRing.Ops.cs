namespace Core.Misc
{
	/// <summary>
	/// The other part of ModRing: a counter on the ring 0..Modulus (Modulus included), so that
	/// after Modulus it returns to 0.
	/// </summary>
	public partial struct ModRing<T>
	{
		public ModRing(T value, T modulus)
		{
			Modulus = modulus;
			_Value  = ((value % Size) + Size) % Size;
		}

		T Size => Modulus + T.One;

		public static ModRing<T> operator ++(ModRing<T> a) => new(a.Value + T.One, a.Modulus);

		public static bool operator ==(ModRing<T> a, ModRing<T> b) => a.Value == b.Value && a.Modulus == b.Modulus;

		/// <summary>
		/// a is ahead of b when it lies less than half the ring after b (so the order survives the wrap).
		/// </summary>
		public static bool operator >(ModRing<T> a, ModRing<T> b)
		{
			var distance = ((a.Value - b.Value) % a.Size + a.Size) % a.Size;
			return distance != T.Zero && distance + distance < a.Size;
		}

		public override bool Equals(object obj) => obj is ModRing<T> r && this == r;
		public override int GetHashCode() => HashCode.Combine(Value, Modulus);
	}
}
