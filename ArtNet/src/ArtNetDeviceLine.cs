/*
 * Represents one RDM device reached through an Art-Net node, and sends its requests through the
 * parent universe's queued RDM socket. The device's endpoint is built from the parent controller's
 * IP, the universe's port and address, and the device's RDM UID, and is then cached. Each request
 * overload wraps the socket call so that LastSeen moves forward once a reply arrives.
 * ResponsePacketStream narrows the interface's traffic down to RDM packets sent by this device.
 * Initialize must run first, because it supplies the device that the endpoint and the filters
 * read.
 */
using ArtNet.Packets;
using DeviceModel.Model;
using Core;
using Core.Ext;
using Metalama.Patterns.Memoization;
using RDM;
using RDM.PID;
using RDM.PID.PD;
using Core.Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ArtNet
{
    public class ArtNetDeviceLine : CComponent, IRDMDeviceLine, ArtNetComponent
    {
        /// <summary>
        /// Set by Initialize and null until then, so the endpoint, response filtering and sensor
        /// reads all rely on Initialize having run.
        /// </summary>
        protected Device Device;

        [Internal] public IProperty<ISet<ParameterId>> DiscoveryParametersProperty;
        [Internal] public IProperty<DateTime> LastSeenProperty;
        [Internal] public IProperty<HashSet<ParameterId>> SupportedParametersProperty;

        ISet<ParameterId> IRDMDeviceLine.SupportedParameters => SupportedParameters;
        ISet<ParameterId> IRDMDeviceLine.DiscoveryParameters { get => DiscoveryParameters; set => DiscoveryParameters = value; }

        protected CancellationTokenSource DisposeCancellation = new CancellationTokenSource();

        public ArtNetDeviceLine()
        {
            // Registers the three backing properties. LastSeen starts at construction time,
            // SupportedParameters starts as an empty set, and DiscoveryParameters stays null until
            // assigned.
            LastSeenProperty = AddCompileTimeProperty<DateTime>("LastSeen", DateTime.Now);
            SupportedParametersProperty = AddCompileTimeProperty<HashSet<ParameterId>>("SupportedParameters", new HashSet<ParameterId>());
            DiscoveryParametersProperty = AddCompileTimeProperty<ISet<ParameterId>>("DiscoveryParameters", null);
        }

        public HashSet<ParameterId> SupportedParameters
        {
            get => SupportedParametersProperty.Value;
            private init => SupportedParametersProperty.Value = value;
        }

        public ISet<ParameterId> DiscoveryParameters
        {
            get => DiscoveryParametersProperty.Value;
            set => DiscoveryParametersProperty.Value = value;
        }

        public DateTime LastSeen
        {
            get => LastSeenProperty.Value;
            set => LastSeenProperty.Value = value;
        }

        /// <summary>
        /// Keeps only ArtRdm packets whose UDP sender matches this device's endpoint and whose RDM
        /// source UID is this device's UID. Publish with RefCount shares one upstream subscription
        /// among concurrent subscribers, but each read of this property builds a new pipeline.
        /// </summary>
        public IObservable<IRDMPacket> ResponsePacketStream => Interface.PacketStream
            .Where(p => p.Sender.Equals(RdmEndpoint.IPEndpoint))
            .Select(x => x.Packet)
            .OfType<ArtRdm>()
            .Select(x => x.RdmPacket)
            .Where(x => x.SourceId.Equals(Device.RdmUid))
            .Publish()
            .RefCount();

        /// <summary>
        /// Resolved by walking up the parent chain on every access, not cached, so moving the
        /// component under another interface or universe takes effect immediately.
        /// </summary>
        protected ArtNetInterface Interface => this.FindComponentInParents<ArtNetInterface>();

        protected ArtNetUniverse Universe => this.FindComponentInParents<ArtNetUniverse>();

        public Controller Controller => this.FindParent<Controller>();

        protected QueuedRDMSocket RDMSocket => Universe.RDMSocket;

        /// <summary>
        /// Built on first access and reused after that, so later changes to the controller address,
        /// universe port or device UID do not reach it. Controller, Universe and Device must
        /// already be resolvable at that first access.
        /// </summary>
        [Internal] [Memoize]
        public RdmEndpoint RdmEndpoint => field ??= new RdmEndpoint(Controller.IPEndPoint, Universe.Port.PortId, Universe.Port.UniAddress, Device.RdmUid);

        public uint InterPacketDelay { get => RDMSocket.InterPacketDelay; set => RDMSocket.InterPacketDelay = value; }

        public override void Initialize()
        {
            Device = Base<Device>();
        }

        public IRDMPacket Send(PDSection pd, bool dropPacket = false)
        {
            return RDMSocket.Send(RdmEndpoint, pd, dropPacket);
        }

        public IRDMPacket QueuedSend(PDSection pd)
        {
            return RDMSocket.QueuedSend(RdmEndpoint, pd);
        }

        public void RequestDelay(uint ms)
        {
            RDMSocket.RequestDelay(ms);
        }

        /// <summary>
        /// LastSeen is set only after the awaited request completes. If the request throws or is
        /// cancelled, the exception propagates and LastSeen keeps its earlier value.
        /// </summary>
        private async Task<T> ExecuteRDMRequest<T>(Func<Task<T>> request)
        {
            var result = await request();
            LastSeen = DateTime.Now;
            return result;
        }

        private async Task ExecuteRDMRequest(Func<Task> request)
        {
            await request();
            LastSeen = DateTime.Now;
        }

        /// <summary>
        /// Each RDMRequest overload, and RDMRequestUntilFailure, passes the cached endpoint to the
        /// matching socket method and goes through ExecuteRDMRequest. As a result, only a request
        /// that finishes normally refreshes LastSeen.
        /// </summary>
        public Task<PDSection> RDMRequest(PDSection rdmRequest,
            uint timeOut = 2500,
            uint retries = 3,
            CancellationToken c = default) => ExecuteRDMRequest(() => RDMSocket.RDMRequest(RdmEndpoint, rdmRequest, timeOut, retries, c));


        public Task<PDSection> RDMRequest(PDSection rdmRequest, CancellationToken c = default) => ExecuteRDMRequest(() => RDMSocket.RDMRequest(RdmEndpoint, rdmRequest, c));

        public Task<PDSection> RDMRequest(PDSection rdmRequest,
            TimeSpan timeOut,
            CancellationToken c = default) => ExecuteRDMRequest(() => RDMSocket.RDMRequest(RdmEndpoint, rdmRequest, timeOut, c));

        public Task<T> RDMRequest<T>(PDSection rdmRequest,
                    uint timeOut = 2500,
            uint retries = 3,
            CancellationToken c = default) where T : PDSection => ExecuteRDMRequest(() => RDMSocket.RDMRequest<T>(RdmEndpoint, rdmRequest, timeOut, retries, c));


        public Task<T> RDMRequest<T>(PDSection rdmRequest, CancellationToken c = default) where T : PDSection => ExecuteRDMRequest(() => RDMSocket.RDMRequest<T>(RdmEndpoint, rdmRequest, c));

        public Task<PDSection> RDMRequest(PDSection rdmRequest, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default) => ExecuteRDMRequest(() => RDMSocket.RDMRequest(RdmEndpoint, rdmRequest, totalTimeout, retryInterval, c));

        public Task RDMRequestUntilFailure(PDSection rdmRequest, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default) => ExecuteRDMRequest(() => RDMSocket.RDMRequestUntilFailure(RdmEndpoint, rdmRequest, totalTimeout, retryInterval, c));

        public Task<T> RDMRequest<T>(PDSection rdmRequest, TimeSpan totalTimeout, TimeSpan retryInterval, CancellationToken c = default) where T : PDSection => ExecuteRDMRequest(() => RDMSocket.RDMRequest<T>(RdmEndpoint, rdmRequest, totalTimeout, retryInterval, c));

        public async Task<IEnumerable<RDM.Sensor>> ReadSensorDefinitions(CancellationToken c = default)
        {
            var sensor_request = PIDDefinition.Get("SENSOR_DEFINITION").CreateGetRequest();
            // The byte counter runs from 0 to SensorCount minus 1. The same request object is
            // reused with only sensor_number changed, and each request is awaited before the next
            // one, so the requests go out one at a time.
            for (byte i = 0; i < Device.SensorCount; i++)
            {
                sensor_request["sensor_number"] = i;
                await RDMRequest(sensor_request, c);
                Device.GetOrCreateProperty<RDM.Sensor>($"Sensor {i}");
            }
            return null;
        }

        public void Dispose()
        {
            DisposeCancellation.Dispose();
        }
    }
}
