/*
 * Holds the RDM module's tunable settings for discovery, update parallelism, pinging and
 * file-transfer timing. Each value lives in a property object that the constructor creates with
 * its default, and each public wrapper only reads or writes that object's Value. Display names and
 * descriptions appear twice: once as attributes on the wrappers and again as attributes added to
 * the property objects in the constructor. Any change to that text must be made in both places.
 */
using Core;
using Core.Attributes;

namespace RDM
{
	public class RDMSettings : ModuleSettings
	{
		/// <summary>
		/// Assigned only in the constructor; every wrapper dereferences its field, so the wrappers
		/// depend on the constructor having run.
		/// </summary>
		[Internal] public IProperty<bool> MinimalDiscoveryModeProperty;
		[Internal] public IProperty<bool> ParallelDiscoveryProperty;
		[Internal] public IProperty<uint> MaxUpdatesPerPortProperty;
		[Internal] public IProperty<uint> MaxUpdatesPerNodeProperty;
		[Internal] public IProperty<uint> PingIntervalProperty;
		[Internal] public IProperty<uint> PingTimeoutIntervalProperty;
		[Internal] public IProperty<uint> FTCTimeoutIntervalProperty;
		[Internal] public IProperty<int> AsyncFTCRetryCountProperty;
		[Internal] public IProperty<int> AdditionalCommitWaitTimeProperty;

        [DisplayName("Use minimal property set")]
		[Description("Show and discover only a minimal set of properties.")]
		public bool MinimalDiscoveryMode
		{
			get
			{
				return MinimalDiscoveryModeProperty.Value;
			}
			set
			{
				MinimalDiscoveryModeProperty.Value = value;
			}
		}

        [DisplayName("Parallel Discovery")]
		[Description("Do not wait for answer packets. Issue request with even inter-packet-delay.")]
		public bool ParallelDiscovery
		{
			get
			{
				return ParallelDiscoveryProperty.Value;
			}
			set
			{
				ParallelDiscoveryProperty.Value = value;
			}
		}

        /// <summary>
        /// Defaults are 1 per port and 6 per node; both are unsigned, so 0 is the smallest value
        /// either can hold.
        /// </summary>
        [Description("Upper limit of parallel updates per port.")]
		public uint MaxUpdatesPerPort
		{
			get
			{
				return MaxUpdatesPerPortProperty.Value;
			}
			set
			{
				MaxUpdatesPerPortProperty.Value = value;
			}
		}

		[Description("Upper limit of parallel updates per node.")]
		public uint MaxUpdatesPerNode
		{
			get
			{
				return MaxUpdatesPerNodeProperty.Value;
			}
			set
			{
				MaxUpdatesPerNodeProperty.Value = value;
			}
		}

		/// <summary>
		/// No unit is stated for either ping value; the defaults are 1000 and 3000, so the timeout
		/// is three times the ping interval.
		/// </summary>
		public uint PingInterval
		{
			get
			{
				return PingIntervalProperty.Value;
			}
			set
			{
				PingIntervalProperty.Value = value;
			}
		}

		public uint PingTimeoutInterval
		{
			get
			{
				return PingTimeoutIntervalProperty.Value;
			}
			set
			{
				PingTimeoutIntervalProperty.Value = value;
			}
		}

        /// <summary>
        /// Milliseconds per its display name, default 1000.
        /// </summary>
        [DisplayName("FTC Timeout Interval (ms)")]
		[Description("FTC request will be repeated after specified interval.")]
		public uint FTCTimeoutInterval
		{
			get
			{
				return FTCTimeoutIntervalProperty.Value;
			}
			set
			{
				FTCTimeoutIntervalProperty.Value = value;
			}
		}

        /// <summary>
        /// Signed int with default 6; the setter stores any int, including negative values.
        /// </summary>
        [DisplayName("Async FTC Retry Count")]
		[Description("Async FTC will finally fail after specified number of resends.")]
		public int AsyncFTCRetryCount
		{
			get
			{
				return AsyncFTCRetryCountProperty.Value;
			}
			set
			{
				AsyncFTCRetryCountProperty.Value = value;
			}
		}

        /// <summary>
        /// Unlike FTCTimeoutInterval, this value is in seconds per its display name, with default
        /// 15, and is a signed int.
        /// </summary>
        [DisplayName("Additional Commit WaitTime (s)")]
		[Description("Additional wait time added to FTC COMMIT response wait time.")]
		public int AdditionalCommitWaitTime
		{
			get
			{
				return AdditionalCommitWaitTimeProperty.Value;
			}
			set
			{
				AdditionalCommitWaitTimeProperty.Value = value;
			}
		}

		/// <summary>
		/// The base receives "RDM Settings" as the module name; each property's name string is the
		/// same as its wrapper's name.
		/// </summary>
		public RDMSettings() : base("RDM Settings")
		{
			MinimalDiscoveryModeProperty = AddCompileTimeProperty("MinimalDiscoveryMode", defaultValue: true);
			MinimalDiscoveryModeProperty.AddAttribute(new DisplayName("Use minimal property set"));
			MinimalDiscoveryModeProperty.AddAttribute(new Description("Show and discover only a minimal set of properties."));
			ParallelDiscoveryProperty = AddCompileTimeProperty("ParallelDiscovery", defaultValue: true);
			ParallelDiscoveryProperty.AddAttribute(new DisplayName("Parallel Discovery"));
			ParallelDiscoveryProperty.AddAttribute(new Description("Do not wait for answer packets. Issue request with even inter-packet-delay."));
			// The unsigned literals 1u, 6u and 1000u make the generic argument uint to match the
			// IProperty<uint> fields, while the plain 6 and 15 further down give int.
			MaxUpdatesPerPortProperty = AddCompileTimeProperty("MaxUpdatesPerPort", 1u);
			MaxUpdatesPerPortProperty.AddAttribute(new Description("Upper limit of parallel updates per port."));
			MaxUpdatesPerNodeProperty = AddCompileTimeProperty("MaxUpdatesPerNode", 6u);
			MaxUpdatesPerNodeProperty.AddAttribute(new Description("Upper limit of parallel updates per node."));
			PingIntervalProperty = AddCompileTimeProperty("PingInterval", 1000u);
			PingTimeoutIntervalProperty = AddCompileTimeProperty("PingTimeoutInterval", 3000u);
			FTCTimeoutIntervalProperty = AddCompileTimeProperty("FTCTimeoutInterval", 1000u);
			FTCTimeoutIntervalProperty.AddAttribute(new DisplayName("FTC Timeout Interval (ms)"));
			FTCTimeoutIntervalProperty.AddAttribute(new Description("FTC request will be repeated after specified interval."));
			AsyncFTCRetryCountProperty = AddCompileTimeProperty("AsyncFTCRetryCount", 6);
			AsyncFTCRetryCountProperty.AddAttribute(new DisplayName("Async FTC Retry Count"));
			AsyncFTCRetryCountProperty.AddAttribute(new Description("Async FTC will finally fail after specified number of resends."));
			AdditionalCommitWaitTimeProperty = AddCompileTimeProperty("AdditionalCommitWaitTime", 15);
			AdditionalCommitWaitTimeProperty.AddAttribute(new DisplayName("Additional Commit WaitTime (s)"));
			AdditionalCommitWaitTimeProperty.AddAttribute(new Description("Additional wait time added to FTC COMMIT response wait time."));
		}
	}
}
