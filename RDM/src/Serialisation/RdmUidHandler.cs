/*
 * Reads and writes RdmUid values as JSON strings in the form produced by RdmUid.ToString, parsing
 * them back through the string constructor.
 */
using Core;
using Core.Serializer.Json;
using Newtonsoft.Json;
using Core.Net;
using Core.Net.Ext;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;

namespace RDM.Serialisation
{
    public class RdmUidHandler : IJSerializerHandler
    {
        public List<Type> HandledTypes => new() { typeof(RdmUid) };

        public object Read(JSerializer s, Type declaredType)
        {
            s.ExpectToken(JsonToken.String);
            var uid = new RdmUid(s.Reader.Value as string);
            // Advances the reader past the consumed string token.
            s.Read();
            return uid;
        }

        public void Write(JSerializer s, Type declaredType, object o)
        {
            s.Writer.WriteValue((o as RdmUid).ToString());
        }
    }
}
