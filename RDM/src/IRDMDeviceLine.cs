/*
 * Describes a communication line to one RDM device: timing controls, raw and queued sends, request
 * calls with timeouts and retries, an observable stream of response packets, and the parameter
 * sets the device supports or is discovered with. It also holds shared static PID sets, of which
 * GenericParameterDiscovery queries BasicParameters in addition to each line's
 * DiscoveryParameters.
 */
using RDM.PID.PD;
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
using DynamicData;

namespace RDM
{
    public interface IRDMDeviceLine : ICComponent
    {
        DateTime LastSeen { get; set; }
        public IObservable<IRDMPacket> ResponsePacketStream { get; }

        /// <summary>
        /// Queried for every device during discovery, on top of the line's own discovery
        /// parameters.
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
        /// A four-PID subset of BasicParameters.
        /// </summary>
        public static HashSet<ParameterId> ReducedBasicParameters = new HashSet<ParameterId> {
                    PID.ID.DEVICE_INFO,
                    PID.ID.SOFTWARE_VERSION_LABEL,
                    PID.ID.DEVICE_MODEL_DESCRIPTION,
                    PID.ID.MANUFACTURER_LABEL
                    };

        /// <summary>
        /// Groups the file transfer PIDs, each current PID next to its _OLD counterpart.
        /// </summary>
        public static HashSet<ParameterId> FTC_Parameters = new HashSet<ParameterId> {
                    PID.ID.FTC_INITIATE,
                    PID.ID.FTC_TRANSFER_UPLOAD,
                    PID.ID.FTC_COMMIT,
                    PID.ID.FTC_CANCEL,
                    PID.ID.FTC_FILELIST,
                    PID.ID.FTC_TRANSFER_DOWNLOAD,
                    PID.ID.FTC_INITIATE_OLD,
                    PID.ID.FTC_TRANSFER_UPLOAD_OLD,
                    PID.ID.FTC_COMMIT_OLD,
                    PID.ID.FTC_CANCEL_OLD,
                    PID.ID.FTC_FILELIST_OLD,
                    PID.ID.FTC_TRANSFER_DOWNLOAD_OLD
    };

        uint InterPacketDelay { get; set; }
        void RequestDelay(uint ms);
        IRDMPacket Send(PDSection pd, bool dropPacket = false);
        IRDMPacket QueuedSend(PDSection pd);
        Task<PDSection> RDMRequest(PDSection rdmRequest, CancellationToken c = default);
        /// <summary>
        /// The request overloads differ in how timing is given: a timeout in milliseconds with a
        /// retry count (2500 and 3 by default), a single TimeSpan, or a total timeout with a retry
        /// interval.
        /// </summary>
        Task<PDSection> RDMRequest(PDSection rdmRequest, uint timeOut = 2500, uint retries = 3, CancellationToken c = default);
        Task<T> RDMRequest<T>(PDSection rdmRequest, uint timeOut = 2500, uint retries = 3, CancellationToken c = default) where T : PDSection;
        Task<PDSection> RDMRequest(PDSection rdmRequest, TimeSpan timeOut, CancellationToken c = default);
        Task<PDSection> RDMRequest(PDSection rdmRequest, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default);
        /// <summary>
        /// Unlike the other request calls, this one returns no response data.
        /// </summary>
        Task RDMRequestUntilFailure(PDSection rdmRequest, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default);

        ISet<ParameterId> SupportedParameters { get; }

        ISet<ParameterId> DiscoveryParameters { get; set; }
    }
}
