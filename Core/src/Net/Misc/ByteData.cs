/*
 * Holds a raw byte array, either stored as given or newly allocated and zero-filled, and prints it
 * as bracketed hex such as [0A,FF]. After the parameterless constructor Data stays null, which
 * prints as [].
 */
using System.Linq;
using System.Text;

namespace Core.Net.Misc;

public class ByteData
{
    public Byte[] Data;

    public ByteData()
    {
        
    }

    public ByteData(int count)
    {
        Allocate(count);
    }

    public ByteData(byte[] data)
    {
        // Keeps a reference to the caller's array rather than a copy, so changes through either
        // are shared.
        Data = data;
    }

    public void Allocate(int count)
    {
        Data = new byte[count];
    }
    
    public override string ToString()
    {
        if (Data == null)
            return "[]";
        var s = new StringBuilder();
        s.Append('[');
        for (var i = 0; i < Data.Length; ++i) {
            s.Append(Data[i].ToString("X2"));
            if (i < Data.Length - 1)
                s.Append(',');
        }
        s.Append(']');
        return s.ToString();
    }
}
