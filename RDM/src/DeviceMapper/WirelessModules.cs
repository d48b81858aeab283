/*
 * Two device-model objects built on CObject. Each registers its settings as named compile-time
 * properties in its constructor and exposes them through typed wrapper properties. NetworkAdapter
 * holds a static address and a netmask, and WirelessDmxModule holds the module type, an on/off
 * state and an operation mode. Every wrapper reads or assigns the Value of its IProperty field, so
 * any behaviour attached to that property object also runs through the wrapper.
 */
using System.Net;
using Core;
using RDM.PID.CompileTime.VelvoVan;

namespace RDM.DeviceMapper;


public class NetworkAdapter : CObject
{
	/// <summary>
	/// The raw property handles carry [Internal], and the wrappers below read and write their
	/// Value.
	/// </summary>
	[Internal]
	public IProperty<IPAddress> NetmaskProperty;

	[Internal]
	public IProperty<IPAddress> StaticAddressProperty;

	/// <summary>
	/// Both accessors dereference a field that every constructor assigns, so the wrappers work as
	/// soon as construction finishes.
	/// </summary>
	public IPAddress StaticAddress {
		get => StaticAddressProperty.Value;
		set => StaticAddressProperty.Value = value;
	}

	public IPAddress Netmask {
		get => NetmaskProperty.Value;
		set => NetmaskProperty.Value = value;
	}

	public NetworkAdapter()
	{
		// The string keys name the registered properties, and both start as IPAddress.Any, which
		// is 0.0.0.0.
		StaticAddressProperty = AddCompileTimeProperty("StaticAddress", IPAddress.Any);
		NetmaskProperty = AddCompileTimeProperty("Netmask", IPAddress.Any);
	}

	/// <summary>
	/// This constructor makes the same two registrations as the parameterless one and forwards the
	/// name to the CObject base.
	/// </summary>
	public NetworkAdapter(string name): base(name)
	{
		StaticAddressProperty = AddCompileTimeProperty("StaticAddress", IPAddress.Any);
		NetmaskProperty = AddCompileTimeProperty("Netmask", IPAddress.Any);
	}
}

public class WirelessDmxModule : CObject
{
	/// <summary>
	/// PID:WirelessModule
	/// </summary>
	#region WirelessModule
	[Internal]
	public IProperty<EWirelessModuleType> WirelessModuleProperty;

	/// <summary>
	/// Each wrapper in this class forwards directly to the Value of the matching property field.
	/// </summary>
	public EWirelessModuleType WirelessModule {
		get => WirelessModuleProperty.Value;
		set => WirelessModuleProperty.Value = value;
	}
	#endregion

	/// <summary>
	/// PID:WirelessState
	/// </summary>
	#region WirelessState

	[Internal]
	public IProperty<bool> WirelessStateProperty;

	public bool WirelessState {
		get => WirelessStateProperty.Value;
		set => WirelessStateProperty.Value = value;
	}
	#endregion

	/// <summary>
	/// PID:WirelessOperationMode
	/// </summary>
	#region WirelessOperationMode
	[Internal]
	public IProperty<EWirelessOperationMode> WirelessOperationModeProperty;

	public EWirelessOperationMode WirelessOperationMode
	{
		get => WirelessOperationModeProperty.Value;
		set => WirelessOperationModeProperty.Value = value;
	}
	#endregion
	

	/// <summary>
	/// The name defaults to an empty string. The properties start as None for the module type,
	/// false for the state, and RECEIVE for the operation mode.
	/// </summary>
	public WirelessDmxModule(string name = "") : base(name)
	{
		WirelessModuleProperty = AddCompileTimeProperty("WirelessModule", EWirelessModuleType.None);
		WirelessStateProperty = AddCompileTimeProperty("WirelessState", false);
		WirelessOperationModeProperty = AddCompileTimeProperty("WirelessOperationMode", EWirelessOperationMode.RECEIVE);
	}
}
