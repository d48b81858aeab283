/*
 * Gives binary messages lazy serialization. Subclasses override Compile(NetworkWriter) to write
 * their fields and Parse(NetworkReader) to read them back, and Data holds the bytes. Reading Data
 * while nothing is stored compiles on demand.
 */
using System.Linq;
using System.IO;
using Core.Net.Misc;

namespace Core.Net.UDP
{
    public abstract class DataObject
    {
        byte[] _Data;

        /// <summary>
        /// Defaults to the runtime class name, so each subclass gets a distinct identifier without
        /// overriding it.
        /// </summary>
        public virtual string Id => this.GetType().Name;

        public byte[] Data
        {
            get
            {
                // Compiled bytes are cached, so later field changes reach Data only after it is
                // set to null.
                if (_Data == null)
                    Compile();

                return _Data;
            }
            set
            {
                _Data = value;
            }
        }

        public void Parse()
        {
            using (NetworkReader r = new NetworkReader(new BinaryReader(new MemoryStream(Data))))
            {
                Parse(r);
            }
        }

        protected void Compile()
        {
            MemoryStream ms = new MemoryStream();
            using (NetworkWriter sw = new NetworkWriter(new BinaryWriter(ms)))
            {
                Compile(sw);
                Data = ms.ToArray();
            }
        }

        public virtual bool Validate()
        {
            return true;
        }

        public virtual void Parse(NetworkReader r)
        {
        }

        protected virtual void Compile(NetworkWriter w)
        {
        }
    }

    public class Packet : DataObject
    {
    }
}
