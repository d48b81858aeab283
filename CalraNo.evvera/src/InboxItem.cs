/*
 * One inbox entry whose Data dictionary holds free-form string pairs, labelled by the DataCategory
 * text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraNo.evvera
{
    public class InboxItem
    {
        public string ID { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public string DataCategory { get; set; } = "";
        public Dictionary<string, string> Data { get; set; } = [];
    }
}
