/*
 * Gives a data category and key-value pairs for an inbox upload.
 */
using System.Collections.Generic;

namespace CalraNo.evvera
{
    public interface IAHWebServiceInboxProvider
    {
        string DataCategory { get; }
        Dictionary<string, string> GetData();
    }
}
