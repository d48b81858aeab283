/*
 * Serialises a poll request: shared header, then protocol version, the TalkToMe byte and priority.
 */
using Core.Net.Misc;

namespace ArtNet.Packets
{
    [OpCode(ArtNetParser.OpCode.OpPoll)]
	public class ArtPoll : ArtNetPacket
	{
		public byte TalkToMe = 2;
		public byte Priority;

		protected override void Compile(NetworkWriter w)
		{
			base.Compile(w);

			w.Write(ProtVer);
			w.Write(TalkToMe);
			w.Write(Priority);
		}

	}
}
