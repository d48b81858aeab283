/*
 * Holds an Art-Net port address: a Net byte plus SubUni, whose high nibble is the SubNet and low
 * nibble the Universe.
 */
namespace CalraNo.telrebex;

public readonly record struct ArtNetPortAddress(byte Net, byte SubUni)
{
	public byte SubNet => (byte)(SubUni >> 4);

	public byte Universe => (byte)(SubUni & 0x0F);

	/// <summary>
	/// Net=1, SubUni=0x23 gives SubNet 2, Universe 3 and Combined 0x0123.
	/// </summary>
	public ushort Combined => (ushort)((Net << 8) | SubUni);

	public override string ToString()
	{
		return $"Net={Net}, SubNet={SubNet}, Universe={Universe}";
	}
}
