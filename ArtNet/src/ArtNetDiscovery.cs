using ArtNet.Packets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Core;
using Core.Ext;
using Core.Misc;
using Core.Net.UDP;
using Core.Services;
using DynamicData;
using DeviceModel.Model;
using NetworkInterface = DeviceModel.Model.NetworkInterface;

namespace ArtNet;

public class ArtNetDiscovery : CComponent
{
	protected ArtNetSettings Settings => CModules.Get<ArtNetModule>().Settings;
	public IReadOnlyList<NetworkInterface> EnabledInterfaces => Base<RDMModel>().EnabledInterfaces.Items;

	public int BroadcastInterval = 3000;
	public int PollInterval = 3000;

	public bool Enabled;
	public bool Paused;

	private List<UDPParser.Result> PendingTodReplies = [ ];
	private AsyncQueue<UDPParser.Result> ArtPollReceiveQueue = new();

	private CancellationTokenSource ArtPollControl = new( );

	private CompositeDisposable InterfaceChangedDisposables;
	private bool _dialogOpen;
	public override void Initialize()
	{
		Log.Write($"Starting ArtNet Discovery on {BaseObject.Name}.");
		Start( );
	}

	public void Start()
	{
		// Request OS services.
		CService.Get<IMulticastService>( ).Acquire( );
		CService.Get<IForegroundService>( ).Acquire( );

		Enabled = true;

		InterfaceChangedDisposables = [ ];
		
		// Drop entries for interfaces that have not been seen for a while.
		Settings.PurgeExpiredConfigurations();

		// Synchronize availability; get back whether the flags changed versus persisted values.
		bool flagsChanged = SynchronizeInterfaceAvailability();

		// Respond to changes in network interface availability.
		CService.Get<IInterfaceWatcher>( )
		     .ActiveInterfaces
		     .Connect( )
		     .OnItemAdded( OnNetworkInterfaceAdded )
		     .OnItemRemoved( OnNetworkInterfaceRemoved )
		     .Subscribe( )
		     .DisposeWith( InterfaceChangedDisposables );

		// Show network selector dialog when "Network Interfaces" is clicked
		Settings.NetworkInterfaces.Invoked += async( ) =>
		{
			await NetworkSelectInteraction( );
		};

		// Surface the dialog only if the probe indicates a change from the configured setting.
		if( flagsChanged )
			NetworkSelectInteraction( ).InvokeTask( );

		// Handle Poll Reply loop.
		ArtPollTaskLoop( ).InvokeTask( );
	}

	protected async Task NetworkSelectInteraction()
    {
        // This guard keeps a second dialog from opening while one is shown, since interface events
        // and the settings action can fire together. A call made meanwhile is dropped, not queued.
        if (_dialogOpen)
            return;
			
        _dialogOpen = true;
        try
        {
            // Ensure we are on UI thread
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await ArtNetInteractions.NetworkSelectDialogInteraction
                    .Handle(Settings.Interfaces);

                // After OK/Save, synchronize enabled flags into RDM model
                SynchronizeInterfaceEnabled();
            });
        }
        finally
        {
            _dialogOpen = false;
        }
    }

	public void Stop()
	{
		// Release OS services.
		CService.Get<IForegroundService>( ).Release( );
		CService.Get<IMulticastService>( ).Release( );

		Log.Debug( "Stop ArtNet Discovery" );

		Enabled = false;

		// Remove interface watchers.
		InterfaceChangedDisposables?.Dispose( );

		// Stop ArtPoll Task.
		ArtPollControl.Cancel( );
		// A fresh source lets a later Start run a new poll loop; the old loop keeps the token it
		// captured and stops.
		ArtPollControl = new CancellationTokenSource( );
	}

	protected async Task ArtPollTaskLoop()
	{
		// The token is captured once, so a later Stop that replaces ArtPollControl still ends this
		// loop, and a new Start gets a loop bound to the fresh source.
		var token = ArtPollControl.Token;

		while( !token.IsCancellationRequested )
		{
			if( !Paused )
			{
				// Send ArtPoll on all interfaces.
				IEnumerable<Task> tasks = EnabledInterfaces
				                         .ToComponents<ArtNetInterface>()
				                         .Select(i => i.Poll());

				// Wait for all tasks to complete.
				// Cancel the AllOf if the service is stopped.
				try
				{
					// WaitAsync only stops the await; polls already sent keep running until their
					// receive window ends. A cancel shows up here as an exception and is logged
					// like a failed poll.
					await Task.WhenAll(tasks).WaitAsync(token);
				}
				catch(Exception e)
				{
					#pragma warning disable CS9240
					Log.Exception(new Exception("ArtPoll: One or more poll tasks failed.", e));
					#pragma warning restore CS9240
				}
			}

			// Wait for next poll cycle, cancel if service stopped.
			await Task.Delay((int)CModules.Get<ArtNetModule>()
			                              .Settings.ArtPollInterval, token);
		}
	}

	protected void OnNetworkInterfaceAdded(IUDPInterface i)
	{
		Log.Write($"Network interface {i.Name} added.");

		InterfaceSetting setting = Settings.GetOrCreateInterfaceSetting(i);
		var ni = GetOrCreateInterfaceModel(i);

		// Reading the old flag before it is overwritten is what lets the dialog open only on the
		// change from unavailable to available.
		bool wasAvailable = setting.IsAvailable;
		setting.IsAvailable = true;
		setting.LastSeenUtc = DateTime.UtcNow;
		ni.Enabled = setting.IsEnabled;

		// Promote/Initiate interaction only if state changed to available and it's enabled in settings.
		if( !wasAvailable && setting.IsEnabled )
			NetworkSelectInteraction( ).InvokeTask( );
	}
	
	protected void OnNetworkInterfaceRemoved(IUDPInterface i)
	{
		Log.Write($"Network interface {i.Name} removed.");

		// GetOrCreate may build a model just to dispose it when removal comes for an adapter never
		// seen before; disposing its ArtNetInterface also disables it and releases its
		// controllers.
		var ni = GetOrCreateInterfaceModel(i);
		ni.Dispose();

		Base<RDMModel>().Interfaces.Remove(ni);

		InterfaceSetting setting = Settings.GetOrCreateInterfaceSetting(i);
		bool wasAvailable = setting.IsAvailable;
		setting.IsAvailable = false;
		setting.LastSeenUtc = DateTime.UtcNow;

		if( wasAvailable && setting.IsEnabled)
			NetworkSelectInteraction( ).InvokeTask( );

	}

	protected NetworkInterface GetOrCreateInterfaceModel(IUDPInterface i)
	{
		// Models are matched by MAC, so an adapter whose MAC changes is treated as a new one.
		NetworkInterface ni = Base<RDMModel>().Interfaces
		                              .Where( x => x.Mac.Equals(i.PhysicalAddress) )
		                              .FirstOrDefault();

		if( ni is null )
		{
			ni = CObject.Create<NetworkInterface>(i);
			Base<RDMModel>().Interfaces.Add(ni);
			// The component is attached before Initialize so that it joins the model's
			// initialization.
			ni.GetOrCreateComponent<ArtNetInterface>();
			ni.Initialize();

			Log.Write($"Interface {ni.Name} added.");
		}

		return ni;
	}

	// Update probe state and return whether state changed versus persisted setting.
	protected bool SynchronizeInterfaceAvailability()
	{
		var active = CService.Get<IInterfaceWatcher>().ActiveInterfaces.Items.Select(i => i.PhysicalAddress)
		                    .ToHashSet();

		bool flagsChanged = false;

		foreach (InterfaceSetting setting in Settings.Interfaces.Items)
		{
			var present = active.Contains(setting.Mac);

			// Only consider this a change if the interface is enabled and availability differs.
			if (setting.IsEnabled && setting.IsAvailable != present)
				flagsChanged = true;

			setting.IsAvailable = present;

			if( present )
				setting.LastSeenUtc = DateTime.UtcNow;
		}

		// An empty settings list counts as a change, so a first run with nothing configured still
		// opens the selector.
		return flagsChanged || !Settings.Interfaces.Items.Any();
	}
	
	// RDM model enabled flags are updated from the interface settings.
	protected void SynchronizeInterfaceEnabled()
	{
		foreach (var ni in Base<RDMModel>().Interfaces)
		{
			var setting = Settings.Interfaces.Items
			                      .FirstOrDefault(s => s.Mac.Equals(ni.Mac));
			if( setting is not null )
				ni.Enabled = setting.IsEnabled;
		}
	}

	public void Dispose()
	{
		Log.Write($"Art net discovery disposed.");
		
		ArtPollControl?.Cancel( );
	}
}
