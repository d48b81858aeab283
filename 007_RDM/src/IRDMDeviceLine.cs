using RDM.PID.PD;
using RDM.PID.Value;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Core;
using Core.Ext;
using Core.Misc;
using System.Reactive.Linq;
using static Core.Misc.Func;
using DynamicData;
using Core.Jobs;

namespace RDM
{
    /// <summary>
    /// A device on a line, exposing RDM request overloads with timeouts and retries plus the
    /// parameter sets used for discovery.
    /// </summary>
    public interface IRDMDeviceLine : ICComponent
    {
        DateTime LastSeen { get; set; }
        public IObservable<IRDMPacket> ResponsePacketStream { get; }

        /// <summary>
        /// Parameters read from every device during generic discovery, after its own
        /// DiscoveryParameters.
        /// </summary>
        public static HashSet<ParameterId> BasicParameters = new HashSet<ParameterId> {
                    PID.ID.DEVICE_INFO,
                    PID.ID.DMX_START_ADDRESS,
                    PID.ID.DMX_PERSONALITY,
                    PID.ID.DMX_PERSONALITY_DESCRIPTION,
                    PID.ID.SOFTWARE_VERSION_LABEL,
                    PID.ID.DEVICE_MODEL_DESCRIPTION,
                    PID.ID.MANUFACTURER_LABEL,
                    PID.ID.BOOT_SOFTWARE_VERSION_ID,
                    PID.ID.BOOT_SOFTWARE_VERSION_LABEL,
    };
        /// <summary>
        /// A smaller identity-only subset of the basic parameters.
        /// </summary>
        public static HashSet<ParameterId> ReducedBasicParameters = new HashSet<ParameterId> {
                    PID.ID.DEVICE_INFO,
                    PID.ID.SOFTWARE_VERSION_LABEL,
                    PID.ID.DEVICE_MODEL_DESCRIPTION,
                    PID.ID.MANUFACTURER_LABEL
                    };

        /// <summary>
        /// File transfer parameters, in both current and legacy ids, so either kind of device can
        /// be served.
        /// </summary>
        public static HashSet<ParameterId> FTC_Parameters = new HashSet<ParameterId> {
                    PID.ID.FTC_FILESLOT_DESCRIPTION,
                    PID.ID.FTC_FILESLOT_SIZE,
                    PID.ID.FTC_FILESLOT_TYPE,
                    PID.ID.FTC_DIRECTORY,
                    PID.ID.FTC_DOWNLOAD,
                    PID.ID.FTC_UPLOAD,
                    PID.ID.FTC_FILESLOT_DESCRIPTION_LEGACY,
                    PID.ID.FTC_FILESLOT_SIZE_LEGACY,
                    PID.ID.FTC_FILESLOT_TYPE_LEGACY,
                    PID.ID.FTC_DIRECTORY_LEGACY,
                    PID.ID.FTC_DOWNLOAD_LEGACY,
                    PID.ID.FTC_UPLOAD_LEGACY
    };

        uint InterPacketDelay { get; set; }
        void RequestDelay(uint ms);
        IRDMPacket Send(PDSection pd, bool dropPacket = false);
        IRDMPacket QueuedSend(PDSection pd);
        Task<PDSection> RDMRequest(PDSection rdmRequest, CancellationToken c = default);
        /// <summary>
        /// Defaults: 2500 as the timeout and 3 retries.
        /// </summary>
        Task<PDSection> RDMRequest(PDSection rdmRequest, uint timeOut = 2500, uint retries = 3, CancellationToken c = default);
        Task<T> RDMRequest<T>(PDSection rdmRequest, uint timeOut = 2500, uint retries = 3, CancellationToken c = default) where T : PDSection;
        Task<PDSection> RDMRequest(PDSection rdmRequest, TimeSpan timeOut, CancellationToken c = default);
        Task<PDSection> RDMRequest(PDSection rdmRequest, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default);
        Task RDMRequestUntilFailure(PDSection rdmRequest, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default);

        ISet<ParameterId> SupportedParameters { get; }

        ISet<ParameterId> DiscoveryParameters { get; set; }
    }
}
