using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraNo.evvera
{
    public class IPTesterPreset
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";

        /// <summary>
        /// Mode is stored independently of which parameter groups below are filled in. No check
        /// ties a mode to non-null values.
        /// </summary>
        public IPTesterMode Mode { get; set; }

        // Pressure-based test parameters (all optional: not every preset needs pressure-based values)
        public double? PressureTargetValue { get; set; }
        public double? PressureMaxLeakage { get; set; }
        public double? PressureHoldTime { get; set; }
        public double? PressureTimeout { get; set; }

        // Vacuum-based test parameters (all optional: not every preset needs vacuum-based values)
        public double? VacuumTargetValue { get; set; }
        public double? VacuumMaxLeakage { get; set; }
        public double? VacuumHoldTime { get; set; }
        public double? VacuumTimeout { get; set; }

        public string? ExecutionInfo { get; set; }

        public string? RdmProductFilter { get; set; }
        public string? RdmManufacturerId { get; set; }
        public string? ArticleNumber { get; set; }

        /// <summary>
        /// Unlike AuthenticationInfo.ValidUntil, this keeps the UTC offset, so the instant survives
        /// serialization.
        /// </summary>
        public DateTimeOffset ModifiedAt { get; set; }

        /// <summary>Local file the preset was loaded from or saved to; not part of the JSON.</summary>
        [JsonIgnore]
        public string? FilePath { get; set; }
    }
}
