/*
 * Models one RDM device as a set of observable properties, plus lookups of its GTIN and serial
 * number that are cached after the first successful result. The constructors register every
 * property with its default before anything reads it. A discovery callback clones the finished
 * device into a reusable archetype, and CreateDummy builds dummy devices from such archetypes.
 * RunTask, Cancel and Dispose keep the shared static CancelableDevices cache in step with whether
 * a task is running.
 */
using Core;
using Core.Misc.DynamicData;
using Core.Services;
using DynamicData;
using Metalama.Patterns.Memoization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using RDM;
using CalraNo.evvera;
using DeviceModel.Services;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using RDM.DeviceMapper;
using Avalonia.Platform;
using RDM.PID.PD;
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using System.IO;

namespace DeviceModel.Model
{
	public class Device : CObject, IRDMDevice, ITypeEquatable<CObject>
	{
		protected static readonly Uri ProductAssetsUri = new Uri("avares://LanteTra/Assets/Products/");

		private const ParameterId SerialNumberParameterId = (ParameterId)0x8451;

		/// <summary>
		/// Invoked once discovery finishes. The named constructor subscribes DiscoveryComplete to
		/// it, so invoking it saves an archetype.
		/// </summary>
		public Action? DiscoveryCompleted;

		/// <summary>
		/// Shared by every Device and keyed by the device object itself. SetCancelable adds and
		/// removes entries, and Dispose removes the device so the cache stops holding it.
		/// </summary>
		public static readonly SourceCache<IRDMDevice, IRDMDevice> CancelableDevices = new SourceCache<IRDMDevice, IRDMDevice>((IRDMDevice d) => d);

		/// <summary>
		/// Stays null until a lookup yields a value, so a failed lookup is retried on the next GTIN
		/// call.
		/// </summary>
		protected string CachedGTIN;

		protected uint? CachedSerial;

		[Core.Internal]
		public IProperty<DeviceTask?> ActiveTaskProperty;

		[Core.Internal]
		public IProperty<ushort> DeviceModelIdProperty;

		[Core.Internal]
		public IProperty<ushort> DmxStartAddressProperty;

		[Core.Internal]
		public IProperty<bool> IdentifyProperty;

		[Core.Internal]
		public IProperty<bool> IsCancelableProperty;

		[Core.Internal]
		public IProperty<bool> IsDummyProperty;

		[Core.Internal]
		public IProperty<bool> IsLockedProperty;

		[Core.Internal]
		public IProperty<bool> IsTimedOutProperty;

		[Core.Internal]
		public IProperty<ProductCategory> ProductCategoryProperty;

		[Core.Internal]
		public IProperty<RdmUid> RdmUidProperty;

		[Core.Internal]
		public IProperty<Version?> RdmVersionProperty;

		[Core.Internal]
		public IProperty<byte> SensorCountProperty;

		[Core.Internal]
		public IProperty<FirmwareVersion> SoftwareVersionProperty;

		[Core.Internal]
		public IProperty<ushort> SubDeviceCountProperty;

		private string? _FallbackSerialNumber;

		/// <summary>
		/// The dummy component and IsDummy flag must be set before Initialize, so that Initialize
		/// runs against a device already marked as dummy.
		/// </summary>
		public static Device CreateDummy(string device_descr)
		{
			Device result = CreateFromArchetype<Device>(device_descr);
			result.GetOrCreateComponent<RDMDummyDevice>();
			result.IsDummy = true;
			result.Initialize();
			return result;
		}

		Action? IRDMDevice.DiscoveryCompleted
		{
			get
			{
				return DiscoveryCompleted;
			}
		}

		public async Task<string> GTIN()
		{
			if (CachedGTIN == null)
			{
				ArticleInfo? article = null;

				// 1) Try the article API first.
				try
				{
					// Any exception, including network failure, is swallowed so that the asset
					// fallback below still runs.
					article = await CService.Get<FirmwareRetrievalService>().GetArticle(this);
				}
				catch
				{
				}

				if (article != null && !string.IsNullOrWhiteSpace(article.EAN))
				{
					// A leading zero is prepended to the article's EAN. For example, the 13 digits
					// 4012345678901 become the 14-character 04012345678901.
					CachedGTIN = $"0{article.EAN}";
				}
				else
				{
					// 2) Fallback: derive GTIN from local product assets.
					CachedGTIN = TryGetGTINFromProductAssets();
				}
			}
			return CachedGTIN;
		}

		protected string? TryGetGTINFromProductAssets()
		{
			// Formats as four uppercase hex digits, so a DeviceTypeId of 0x1A2B gives "1A2B". The
			// regex compares it case-insensitively.
			string productId = RdmUid.DeviceTypeId.ToString("X4");

			// The first asset whose name ends in the pattern and whose 4-hex group equals
			// productId wins. For example, "X_08A4-1A2B_4012345678901_APP.png" matches for product
			// 1A2B.
			Uri? match = AssetLoader.GetAssets(ProductAssetsUri, null)
				.FirstOrDefault(asset =>
				{
					var fileName = Path.GetFileNameWithoutExtension(asset.AbsolutePath);
					var assetMatch = Regex.Match(
						fileName,
						@"_08A4-([A-F0-9]{4})_(\d+)_APP$",
						RegexOptions.IgnoreCase
					);
					return assetMatch.Success && string.Equals(assetMatch.Groups[1].Value, productId, StringComparison.OrdinalIgnoreCase);
				});

			if (match == null)
			{
				return null;
			}

			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(match.AbsolutePath);
			// Re-parses the chosen name to pull out the digit group. The example above yields
			// "04012345678901".
			var nameMatch = Regex.Match(
				fileNameWithoutExtension,
				@"_08A4-[A-F0-9]{4}_(\d+)_APP$",
				RegexOptions.IgnoreCase
			);

			if (!nameMatch.Success)
			{
				return null;
			}

			return $"0{nameMatch.Groups[1].Value}";
		}

		public async Task<uint> SerialNumber()
		{
			if (CachedSerial == null)
			{
				// Sends an RDM GET for the serial parameter through the device's IRDMDeviceLine
				// component. It is not cancellable, and any failure propagates to the caller with
				// nothing cached.
				PDSection serialSection = await GetComponent<IRDMDeviceLine>().RDMRequest(PIDDefinition.Get(SerialNumberParameterId).CreateGetRequest(), CancellationToken.None);
				CachedSerial = serialSection.GetProperty<uint>("SerialNumber").Value;
			}
			return CachedSerial.Value;
		}

		[Memoize]
		public string FallbackSerialNumber
		{
			get
			{
				if (_FallbackSerialNumber == null)
				{
					// Pads DeviceTypeId to five decimal digits after a fixed prefix. For example,
					// 42 gives "9999900042".
					string newValue = $"99999{RdmUid.DeviceTypeId:D5}";
					// If several threads race here, only the first value written is kept and every
					// caller returns that same string.
					Interlocked.CompareExchange(ref _FallbackSerialNumber, newValue, null);
				}
				return _FallbackSerialNumber;
			}
		}

		[Core.Internal]
		public bool IsDummy
		{
			get
			{
				return IsDummyProperty.Value;
			}
			set
			{
				IsDummyProperty.Value = value;
			}
		}

		[Core.Internal]
		public bool IsLocked
		{
			get
			{
				return IsLockedProperty.Value;
			}
			set
			{
				IsLockedProperty.Value = value;
			}
		}

		[Core.Internal]
		public bool IsCancelable
		{
			get
			{
				return IsCancelableProperty.Value;
			}
			set
			{
				IsCancelableProperty.Value = value;
			}
		}

		[Core.Internal]
		public bool IsTimedOut
		{
			get
			{
				return IsTimedOutProperty.Value;
			}
			set
			{
				IsTimedOutProperty.Value = value;
			}
		}

		[Core.Internal]
		public DeviceTask? ActiveTask
		{
			get
			{
				return ActiveTaskProperty.Value;
			}
			set
			{
				ActiveTaskProperty.Value = value;
			}
		}

		/// <summary>
		/// False both when there is no task and when the task has finished but still sits in
		/// ActiveTask.
		/// </summary>
		public bool HasRunningTask => ActiveTask?.IsRunning == true;

		public RdmUid RdmUid
		{
			get
			{
				return RdmUidProperty.Value;
			}
			set
			{
				RdmUidProperty.Value = value;
			}
		}

		public Version? RdmVersion
		{
			get
			{
				return RdmVersionProperty.Value;
			}
			set
			{
				RdmVersionProperty.Value = value;
			}
		}

		public ushort DeviceModelId
		{
			get
			{
				return DeviceModelIdProperty.Value;
			}
			set
			{
				DeviceModelIdProperty.Value = value;
			}
		}

		public ProductCategory ProductCategory
		{
			get
			{
				return ProductCategoryProperty.Value;
			}
			set
			{
				ProductCategoryProperty.Value = value;
			}
		}

		public FirmwareVersion SoftwareVersion
		{
			get
			{
				return SoftwareVersionProperty.Value;
			}
			set
			{
				SoftwareVersionProperty.Value = value;
			}
		}

		public ushort DmxStartAddress
		{
			get
			{
				return DmxStartAddressProperty.Value;
			}
			set
			{
				DmxStartAddressProperty.Value = value;
			}
		}

		public bool Identify
		{
			get
			{
				return IdentifyProperty.Value;
			}
			set
			{
				IdentifyProperty.Value = value;
			}
		}

		[Core.Internal]
		public byte SensorCount
		{
			get
			{
				return SensorCountProperty.Value;
			}
			set
			{
				SensorCountProperty.Value = value;
			}
		}

		[Core.Internal]
		public ushort SubDeviceCount
		{
			get
			{
				return SubDeviceCountProperty.Value;
			}
			set
			{
				SubDeviceCountProperty.Value = value;
			}
		}

		public Device() : this("")
		{
			IsDummyProperty = AddCompileTimeProperty<bool>("IsDummy", false);
			IsDummyProperty.AddAttribute(new Core.Internal());
			IsLockedProperty = AddCompileTimeProperty<bool>("IsLocked", false);
			IsLockedProperty.AddAttribute(new Core.Internal());
			IsCancelableProperty = AddCompileTimeProperty<bool>("IsCancelable", false);
			IsCancelableProperty.AddAttribute(new Core.Internal());
			IsTimedOutProperty = AddCompileTimeProperty<bool>("IsTimedOut", false);
			IsTimedOutProperty.AddAttribute(new Core.Internal());
			ActiveTaskProperty = AddCompileTimeProperty<DeviceTask>("ActiveTask", null);
			ActiveTaskProperty.AddAttribute(new Core.Internal());
			RdmUidProperty = AddCompileTimeProperty<RdmUid>("RdmUid", new RdmUid());
			RdmVersionProperty = AddCompileTimeProperty<Version>("RdmVersion", null);
			DeviceModelIdProperty = AddCompileTimeProperty<ushort>("DeviceModelId", (ushort)0);
			ProductCategoryProperty = AddCompileTimeProperty<ProductCategory>("ProductCategory", ProductCategory.NOT_DECLARED);
			SoftwareVersionProperty = AddCompileTimeProperty<FirmwareVersion>("SoftwareVersion", new FirmwareVersion
			{
				Version = new Version(0, 0, 0)
			});
			DmxStartAddressProperty = AddCompileTimeProperty<ushort>("DmxStartAddress", (ushort)0);
			IdentifyProperty = AddCompileTimeProperty<bool>("Identify", false);
			SensorCountProperty = AddCompileTimeProperty<byte>("SensorCount", (byte)0);
			SensorCountProperty.AddAttribute(new Core.Internal());
			SubDeviceCountProperty = AddCompileTimeProperty<ushort>("SubDeviceCount", (ushort)0);
			SubDeviceCountProperty.AddAttribute(new Core.Internal());
		}

		/// <summary>
		/// Each property must be registered here before any wrapper property such as RdmUid or
		/// IsDummy is read, because those wrappers dereference the fields directly.
		/// </summary>
		public Device(string name = "") : base(name)
		{
			IsDummyProperty = AddCompileTimeProperty<bool>("IsDummy", false);
			IsDummyProperty.AddAttribute(new Core.Internal());
			IsLockedProperty = AddCompileTimeProperty<bool>("IsLocked", false);
			IsLockedProperty.AddAttribute(new Core.Internal());
			IsCancelableProperty = AddCompileTimeProperty<bool>("IsCancelable", false);
			IsCancelableProperty.AddAttribute(new Core.Internal());
			IsTimedOutProperty = AddCompileTimeProperty<bool>("IsTimedOut", false);
			IsTimedOutProperty.AddAttribute(new Core.Internal());
			ActiveTaskProperty = AddCompileTimeProperty<DeviceTask>("ActiveTask", null);
			ActiveTaskProperty.AddAttribute(new Core.Internal());
			RdmUidProperty = AddCompileTimeProperty<RdmUid>("RdmUid", new RdmUid());
			RdmVersionProperty = AddCompileTimeProperty<Version>("RdmVersion", null);
			DeviceModelIdProperty = AddCompileTimeProperty<ushort>("DeviceModelId", (ushort)0);
			ProductCategoryProperty = AddCompileTimeProperty<ProductCategory>("ProductCategory", ProductCategory.NOT_DECLARED);
			SoftwareVersionProperty = AddCompileTimeProperty<FirmwareVersion>("SoftwareVersion", new FirmwareVersion
			{
				Version = new Version(0, 0, 0)
			});
			DmxStartAddressProperty = AddCompileTimeProperty<ushort>("DmxStartAddress", (ushort)0);
			IdentifyProperty = AddCompileTimeProperty<bool>("Identify", false);
			SensorCountProperty = AddCompileTimeProperty<byte>("SensorCount", (byte)0);
			SensorCountProperty.AddAttribute(new Core.Internal());
			SubDeviceCountProperty = AddCompileTimeProperty<ushort>("SubDeviceCount", (ushort)0);
			SubDeviceCountProperty.AddAttribute(new Core.Internal());
			DiscoveryCompleted += new Action(DiscoveryComplete);
			// Watches properties added later and passes each to OnPropertyAdded. The subscription
			// ends when Disposables is disposed.
			base.Properties.Connect()
				.OnItemAdded(new Action<IProperty>(OnPropertyAdded))
				.Subscribe()
				.DisposeWith(Disposables);
		}

		/// <summary>
		/// Keeps the IsCancelable flag and membership in the shared cache in agreement. AddOrUpdate
		/// leaves the device in the cache once even if it is added twice.
		/// </summary>
		protected void SetCancelable(bool cancelable)
		{
			IsCancelable = cancelable;
			if (cancelable)
			{
				CancelableDevices.AddOrUpdate(this);
			}
			else
			{
				CancelableDevices.Edit(delegate (ISourceUpdater<IRDMDevice, IRDMDevice> u)
				{
					u.RemoveKey(this);
				});
			}
		}

		public void Initialize()
		{
			base.Initialize();
			// The service page action is added only for devices whose UID manufacturer equals
			// RdmUid.VelvoVan.
			if (RdmUid.ManufacturerId == RdmUid.VelvoVan)
			{
				CAction servicePageAction = new CAction();
				CAction createTicketAction = new CAction();
				// GetOrCreateProperty stores servicePageAction under this name, which exposes it
				// as a property. Its Invoked event then opens the service page.
				this.GetOrCreateProperty<CAction>("ServicePageAction", servicePageAction);
				servicePageAction.Invoked += OnServicePageClicked;
				createTicketAction.Invoked += OnCreateTickedClicked;
			}
		}

		protected async Task OnServicePageClicked()
		{
			string gtin = await GTIN();
			// Uses the synthetic fallback serial, not the RDM-queried SerialNumber, so no device
			// request happens on click.
			string sn = FallbackSerialNumber;
			string urlName = "https://r.fixtures.example/01/" + gtin + "/21/" + sn;
			Core.Log.Debug("Open " + urlName);
			CService.Get<IBrowserIntegration>().Open(new Uri(urlName));
		}

		protected async Task OnCreateTickedClicked()
		{
			Core.Log.Debug($"Create ticket action triggered for device {Name} ({RdmUid}).");
		}

		protected void OnPropertyAdded(IProperty p)
		{
			// Only a non-null property named "FTCDirectory" is handled. The cast below throws if
			// its value is a different type.
			if (!(p.Name == "FTCDirectory") || p.Value == null)
			{
				return;
			}
			_ = (RDM.FTC.FTC_Directory)p.Value;
			// The property's visibility follows the module setting each time that setting changes.
			// The subscription lives as long as this device.
			CModules.Get<DeviceModelModule>().Settings.ShowFTCDirectoryProperty.Changed.Subscribe(delegate (IProperty<bool> show)
			{
				p.IsVisible = show.Value;
				p.NotifyChanged();
			}).DisposeWith(Disposables);
		}

		protected void DiscoveryComplete()
		{
			// Archetypes are saved only on desktop. A clone is registered, so later changes to
			// this device do not alter the archetype, and any cloning or registration error is
			// only logged.
			if (ICApplication.Instance.IsDesktop())
			{
				Core.Log.Write($"Discovery completed for device {Name} ({RdmUid}). Saving archetype");
				try
				{
					RegisterAsArchetype(Cloner.Clone(this));
				}
				catch (Exception ex)
				{
					Core.Log.Exception(ex);
				}
			}
		}

		/// <summary>
		/// Only one task may run at a time. Passing null just clears ActiveTask.
		/// </summary>
		public async Task RunTask(DeviceTask? deviceTask)
		{
			if (HasRunningTask)
			{
				throw new InvalidOperationException("Cannot start a new task while another is still active.");
			}
			try
			{
				if (deviceTask == null)
				{
					ActiveTask = null;
				}
				else
				{
					ActiveTask = deviceTask;
					// Registered as cancelable only while the task is awaited. The finally block
					// always removes it again, on success, cancellation or failure.
					SetCancelable(cancelable: true);
					await deviceTask.Start();
				}
			}
			catch (TaskCanceledException)
			{
				// Cancellation is logged and rethrown unchanged, whereas any other exception is
				// wrapped with the device name.
				Core.Log.Write("Device " + Name + ": active task was cancelled.", RdmUid.ToString());
				ActiveTask = null;
				throw;
			}
			catch (Exception innerException)
			{
				ActiveTask = null;
				throw new Exception("Active task on device " + Name + " threw an exception.", innerException);
			}
			finally
			{
				SetCancelable(cancelable: false);
			}
		}

		/// <summary>
		/// Only signals the active task to cancel and returns at once. RunTask observes the
		/// resulting completion or exception.
		/// </summary>
		public async Task Cancel()
		{
			if (ActiveTask == null)
			{
				Core.Log.Write("Device " + Name + ": no active task to cancel.");
				return;
			}
			ActiveTask.Cancel();
			await Task.CompletedTask;
		}

		/// <summary>
		/// Reports progress from 0 toward 1 in steps of 0.001, one report every 100 ms. That is
		/// roughly a thousand reports over about 100 seconds.
		/// </summary>
		protected async Task StartUpdate(IProgress<float> p)
		{
			float total = 100f;
			for (float step = 0f; !(step >= total); step += 0.1f)
			{
				float fraction = step / total;
				p.Report(fraction);
				await Task.Delay(100);
			}
		}

		public virtual void Dispose()
		{
			// Removed first so the static cache no longer references a disposed device.
			CancelableDevices.Edit(delegate (ISourceUpdater<IRDMDevice, IRDMDevice> u)
			{
				u.RemoveKey(this);
			});
			ActiveTask?.Dispose();
			ActiveTask = null;
			base.Dispose();
		}

		/// <summary>
		/// Two devices count as equivalent when their DeviceModelDescription strings and UID device
		/// type match. Other UID parts are ignored, so two units of one model are equivalent.
		/// </summary>
		public bool IsEquivalent(CObject other)
		{
			if (other is Device device)
			{
				string b = (string)this["DeviceModelDescription"];
				string a = (string)device["DeviceModelDescription"];
				if (a != b)
				{
					return false;
				}
				if (RdmUid.DeviceTypeId != device.RdmUid.DeviceTypeId)
				{
					return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Moves the device between universes' Devices lists. It is a no-op when the device is
		/// already under the target, and a device with no current universe is only added.
		/// </summary>
		public void ReparentTo(Universe universe)
		{
			Universe universe2 = this.FindParent<Universe>();
			if (universe2 != universe)
			{
				universe2?.Devices.Remove(this);
				universe.Devices.Add(this);
			}
		}
	}
}
