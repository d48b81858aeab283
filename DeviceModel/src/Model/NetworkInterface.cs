/*
 * Wraps one UDP network interface as a model object that exposes its address, netmask and MAC. It
 * also holds an aggregate list of controllers reached through it. The constructor registers the
 * properties first, then stores the interface, since the derived address fields read through it.
 */
namespace DeviceModel.Model;

using Core;
using Core.Misc.DynamicData;
using Core.Serializer;
using Core.Services;
using DynamicData;
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Linq;

public class	NetworkInterface : CObject
{
	[Internal]
	public	IPNetwork2? Network;

	[Internal]
	public IProperty<CSourceList<Controller>>	ControllersProperty;

	[Internal]
	public	IProperty<bool>	EnabledProperty;

	[Internal]
	public	IProperty<IUDPInterface>	UDPInterfaceProperty;

	[Internal]
	public	bool	Enabled
	{
		get => EnabledProperty.Value;
		set => EnabledProperty.Value = value;
	}

	[Internal]
	public	IUDPInterface	UDPInterface
	{
		get => UDPInterfaceProperty.Value;
		set	=> UDPInterfaceProperty.Value = value;	
	}

	public	IPAddress	IPAddress => UDPInterface.IPAddress;
	public 	IPAddress	Netmask => UDPInterface.Netmask;
	public	PhysicalAddress	Mac => UDPInterface.PhysicalAddress;

	[Aggregate]
	[Internal]
	public	CSourceList<Controller>	Controllers
	{
		get => ControllersProperty.Value;
		set => ControllersProperty.Value = value;
	}

	public	NetworkInterface(IUDPInterface i)
	{
		EnabledProperty = AddCompileTimeProperty(nameof(Enabled), true);
		EnabledProperty.AddAttribute(new Internal());

		UDPInterfaceProperty = AddCompileTimeProperty<IUDPInterface>(nameof(UDPInterface), null);
		UDPInterfaceProperty.AddAttribute(new Internal());

		ControllersProperty = AddCompileTimeProperty<CSourceList<Controller>>(nameof(Controllers), new());
		ControllersProperty.AddAttribute(new Aggregate());
		ControllersProperty.AddAttribute(new Internal());

		UDPInterface = i;
		Network = IPNetwork2.Parse(IPAddress, Netmask);
		this.Name = $"{i.Name} ({IPAddress})";

		if (Controllers == null)
		{
			Controllers = new();
		}
	}
}
