using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using ArtNet.Packets;
using Core;
using Core.Ext;
using Core.Misc;
using Core.Net.UDP;
using DeviceModel.Model;
using RDM;
using Controller = DeviceModel.Model.Controller;
using NetworkInterface = DeviceModel.Model.NetworkInterface;

namespace ArtNet;

/// <summary>
/// Referred to as an interface, this class represents a single network adapter that Art-Net devices may be found reachable from.
/// </summary>
public class ArtNetInterface : CComponent, ArtNetComponent
{
	public RdmUid SourceUid = new( );

	internal NetworkInterface Interface;

	protected ArtNetSocket Socket;

	public static int ArtNetPort = 6454;
	public static IPEndPoint ArtNetBroadcastEndpoint = new(IPAddress.Broadcast, ArtNetPort);

	private Subject<UDPParser.Result> PacketSubject = new();
	public IObservable<UDPParser.Result> PacketStream => PacketSubject;

	protected List<UDPParser.Result> PendingTodReplies = [ ];
	protected CompositeDisposable EnabledDisposable;
	private IDisposable SocketSubscription;

	/// <summary>
	/// The range 0 to 255 keeps each value within a byte for the cast in
	/// GenerateNextTransactionNumber; after 255 the ring is expected to return to 0.
	/// </summary>
	private ModRing<int> _TransactionNumber = new(0, 255);

	[Internal]
	public IProperty<bool> EnabledProperty;

	public bool Enabled
	{
		get => EnabledProperty.Value;
		set => EnabledProperty.Value = value;
	}

	public ArtNetInterface()
	{
		EnabledProperty = AddCompileTimeProperty(nameof(Enabled),false);
	}

	public override void Initialize()
	{
		Interface = Base<NetworkInterface>();

		Log.Assert($"Interface {Interface.Name} detected.");

		// Listen for UI Enabled state changes.
		Interface.EnabledProperty.Changed.Subscribe(p => this.Enabled = p.Value);
		// Enabling is driven only by this property; the model's Enabled flag is copied in above,
		// so a change on the model opens or closes the socket.
		EnabledProperty.Changed.Subscribe(p => SetEnabled(p.Value));
	}

	public override void Dispose()
	{
		SetEnabled( false );

		base.Dispose();
	}

	public byte GenerateNextTransactionNumber()
	{
		// The value is read before the increment, so the first number handed out is 0.
		byte number = (byte)_TransactionNumber.Value;

		_TransactionNumber++;

		return number;
	}

	/// <summary>
	/// Listen for ArtNet packets on this interface.
	/// </summary>
	public void SetEnabled(bool enabled)
	{
		try
		{
			if( enabled )
			{
				Log.Write( $"Interface {Interface.Name} enabled." );

				EnabledDisposable = [ ];

				// Create a new socket for this interface.
				Socket = new (Interface.UDPInterface.Create( ArtNetPort, ArtNetBroadcastEndpoint ) );
				// The device and ID parts are zero, so every enabled interface uses the same
				// source UID.
				SourceUid = new RdmUid( ArtNetModule.ManufacturerId, 0, 0 );

				// Forwarding into PacketSubject keeps PacketStream subscribers attached across
				// sockets, since the subject outlives any single socket.
				SocketSubscription = Socket.PacketStream
				                           .Subscribe(PacketSubject);

				// Listen for ArtTodData packets
				Socket.PacketStream
				      .Where( r => r.Packet is ArtTodData )
				      .Subscribe( OnReceiveArtTodReply )
				      .DisposeWith( EnabledDisposable );
			}
			else
			{
				Log.Write( $"Interface {Interface.Name} disabled." );

				SocketSubscription?.Dispose( );
				SocketSubscription = null;

				// Dispose socket for this interface.
				Socket?.Dispose();
				EnabledDisposable?.Dispose();

				// This will get recreated if re-enabled.
				Socket = null;

				// Release all controllers.
				Interface.Controllers.DisposeChildren( );
				// Children are disposed before Clear because the list is emptied after, leaving no
				// reference to them.
				Interface.Controllers.Clear( );
			}
		}
		catch (Exception e)
		{
			#pragma warning disable CS9240
			Log.Exception(new Exception($"Could not changed enabled state of {Interface.Name} to {enabled}.", e));
			#pragma warning restore CS9240
		}
	}

	/// <summary>
	/// Receive Art-Net packets for a sample window duration.
	/// </summary>
	protected async Task<IList<ArtPollReply>> ReceivePollRepliesInWindow(int receiveWindow = 1000)
	{
		// Buffer with FirstAsync yields one list of every ArtPollReply seen during the window,
		// which is empty if nothing answered. Because it subscribes only after this call, replies
		// that come before it are missed.
		return await Socket.PacketStream
		                   .Select(r => r.Packet as ArtPollReply)
		                   .Where(r => r is not null)
		                   .Buffer( TimeSpan.FromMilliseconds( receiveWindow ) )
		                   .FirstAsync()
		                   .ToTask();
	}

	/// <summary>
	/// Send a message from this interface
	/// </summary>
	public void Send(UDPPacket packet, IPEndPoint endpoint = null)
	{
		if( !Enabled || Socket is null )
		{
			Log.Warning(
			            $"Cannot send packet on interface {Interface.Name} because it is not enabled.");
			return;
		}
		
		Socket.Send( packet, endpoint );
	}
	
	public void SendAllDmx()
	{
		foreach (Controller controller in Interface.Controllers)
		{
			ArtNetController node = controller.GetComponent<ArtNetController>();

			node.SendAllDmx();
		}
	}

	public void RequestFlush()
	{
		foreach (Controller controller in Interface.Controllers)
		{
			ArtNetController node = controller.GetComponent<ArtNetController>();

			node.RequestFlush();
		}
	}

	/// <summary>
	/// Poll for ArtNet Controllers
	/// </summary>
	public async Task Poll()
	{
		try
		{
			if( Socket is null )
			{
				Log.Warning(
				            $"Cannot send ArtPoll on interface {Interface.Name} because socket is not initialized.");
				return;
			}
			
			// Send out an ArtPoll
			Log.Debug(
			          $"Polling {Interface.Name} {Interface.UDPInterface.BroadcastAddress}");
			Socket.Broadcast( new ArtPoll( ),
			                  new IPEndPoint( Interface.UDPInterface.BroadcastAddress,
			                                  ArtNetPort ) );

			// Wait for responses
			var replies = ( await ReceivePollRepliesInWindow( 2500 ) )
			             .Where( r => !r.LongName.Equals(
				                         ICApplication.Instance.Name ) );

			// Handle replies for discovered devices.
			foreach ( var g in replies.GroupBy( r => r.Mac ) )
			{
				// Get an existing matching controller or create a new one
				var controller = Interface.Controllers.Items
				                          .Where( c => c.Mac.Equals( g.Key ) )
				                          .FirstOrDefault();

				if( controller is null )
				{
					controller = CObject.Create<Controller>( );
					Interface.Controllers.Add( controller );

					controller.AddComponent<ArtNetController>( )
					          .BuildFromPollReplies( g );

					Log.Assert($"Controller {controller.LongName}: detected.");
					
					// See if we can plug any pendings ArtTod* into this new controller
					TryDeliverPendingTodReplies();
				}
				else
					controller.GetComponent<ArtNetController>( ).LastSeen = DateTime.Now;
			}
		    
			// Timeouts are checked only after a poll completes, so a paused or disabled interface
			// never expires its controllers.
			CheckControllerTimeouts();
		}
		catch (Exception e)
		{
			Log.Exception(e);
		}
	}
	
	protected void CheckControllerTimeouts()
	{
		uint timeoutSeconds = CModules.Get<ArtNetModule>( ).Settings.ControllerTimeout;

		// Check for controller timeouts
		foreach (Controller controller in Interface.Controllers
		                                            .Items
		                                            .Where( c => c.GetComponent<ArtNetController>( ) is not null && ( DateTime.Now - c.GetComponent<ArtNetController>( ).LastSeen ).TotalSeconds > timeoutSeconds) )
		{
			Log.Warning($"Controller {controller.Name}: timed out after {timeoutSeconds} seconds. Removing from interface {Interface.Name}.");
			// Removal happens while Items is being enumerated; this relies on Items returning a
			// snapshot.
			Interface.Controllers.Remove( controller );
			controller.Dispose();
		}
	}

	protected void OnReceiveArtPoll(UDPParser.Result r)
	{
		// Send the packet back
		// In this case, we of course only send Art-Net since we want to be discoverable.
		Log.Debug( $"ArtPoll request received on interface {Interface.Name}. Sending reply." );
		Socket.Send( new ArtPollReply( )
		{
			EstaManufacturerId = ArtNetModule.ManufacturerId,
			ShortName          = ICApplication.Instance.ShortName,
			LongName           = ICApplication.Instance.Name,
			NumPorts           = 0,
			Mac                = Interface.Mac
		} );
	}

	protected void OnReceiveArtTodReply(UDPParser.Result r)
	{
		#pragma warning disable CS9240
		Log.Debug( $"ArtTod Reply received from {r.Sender}." );
		#pragma warning restore CS9240

		// Append to pending replies
		PendingTodReplies.Add( r );

		TryDeliverPendingTodReplies();
	}

	protected void TryDeliverPendingTodReplies()
	{
		// Attempt delivery of pending replies.
		foreach (var pendingReply in new List<UDPParser.Result>(PendingTodReplies)) // Copy allows for deletion of existing entries post-delivery.
		{
			var controller = Interface.Controllers.Items
			                          .Where(c => c.IPEndPoint?.Address.Equals(pendingReply.Sender.Address) ?? false)
			                          .FirstOrDefault();

			if( controller is not null )
			{
				// Delivery is started without awaiting, so the reply is removed from the pending
				// list even if its processing later fails.
				controller.GetOrCreateComponent<ArtNetController>()
				          .ReceiveArtTodData( pendingReply.Packet as ArtTodData ).InvokeTask( );

				// Dispose old
				PendingTodReplies.RemoveAll( pr => pr == pendingReply );
			}
		}
	}
}
