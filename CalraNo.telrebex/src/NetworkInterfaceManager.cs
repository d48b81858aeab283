#nullable enable
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CalraNo.telrebex;

/// <summary>
/// Name plus IPAddress form the duplicate key in AddInterface.
/// </summary>
public class NetworkInterface
{
	public required string Name { get; set; }
	public required IPAddress IPAddress { get; set; }
	public required IPAddress Mask { get; set; }
}

public static class NetworkInterfaceManager
{
	private const string LogSource = "NetworkInterfaceManager";

	private static bool IsApple =>
		OperatingSystem.IsIOS()
		|| OperatingSystem.IsMacCatalyst()
		|| OperatingSystem.IsTvOS()
		|| OperatingSystem.IsMacOS();

	/// <summary>
	/// Optional supplemental interface provider for app hosts whose platform exposes interfaces
	/// through an API not surfaced by NetworkInterface.GetAllNetworkInterfaces().
	/// </summary>
	public static Func<IEnumerable<NetworkInterface>>? PlatformInterfaceProvider { get; set; }

	/// <summary>
	/// May be raised by host applications whose platform interface API exposes its own change signal.
	/// </summary>
	public static event EventHandler? PlatformInterfacesChanged;

	/// <summary>
	/// Handler exceptions are logged at Debug level and swallowed, so the raiser never sees them.
	/// </summary>
	public static void RaisePlatformInterfacesChanged()
	{
		try
		{
			PlatformInterfacesChanged?.Invoke(null, EventArgs.Empty);
		}
		catch (Exception ex)
		{
			ArtNetLog.Debug(LogSource, $"Platform interface change handler failed: {ex.Message}");
		}
	}

	/// <summary>
	/// Each IPv4 address yields its own entry, so an interface with two addresses appears twice.
	/// The order of the three sources decides which entry survives a duplicate.
	/// </summary>
	public static List<NetworkInterface> GetAvailableInterfaces()
	{
		List<NetworkInterface> interfaces = [];
		HashSet<string> seen = new(StringComparer.Ordinal);

		// The .NET entries carry the real subnet mask, so they are taken first; the native
		// enumeration below supplements them on platforms where .NET reports too few interfaces.
		foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
		{
			if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
				continue;

			// OperationalStatus is unreliable on Apple platforms, so it is not checked there.
			if (!IsApple && (networkInterface.OperationalStatus != OperationalStatus.Up
				|| !networkInterface.Supports(NetworkInterfaceComponent.IPv4)))
			{
				continue;
			}

			IPInterfaceProperties properties;
			try
			{
				// A failure here skips only this interface; the rest are still enumerated.
				properties = networkInterface.GetIPProperties();
			}
			catch (Exception ex)
			{
				ArtNetLog.Debug(LogSource, $"IP properties of '{networkInterface.Name}' are unavailable: {ex.Message}");
				continue;
			}

			foreach (UnicastIPAddressInformation addressInfo in properties.UnicastAddresses)
			{
				if (addressInfo.Address.AddressFamily != AddressFamily.InterNetwork)
					continue;	// only IPv4 addresses for ArtNet

				AddInterface(new NetworkInterface
				{
					Name = networkInterface.Name,
					IPAddress = addressInfo.Address,
					Mask = addressInfo.IPv4Mask
				}, interfaces, seen);
			}
		}

		// Supplement the managed enumeration with what the OS reports natively. Entries already
		// found by .NET win a name+IP duplicate.
		foreach (NetworkInterface nativeInterface in NativeNetworkInterfaceEnumerator.GetInterfaces())
		{
			AddInterface(nativeInterface, interfaces, seen);
		}

		if (PlatformInterfaceProvider is not null)
		{
			try
			{
				// If the provider throws partway through, entries it yielded before the failure
				// are kept.
				foreach (NetworkInterface nativeInterface in PlatformInterfaceProvider())
				{
					AddInterface(nativeInterface, interfaces, seen);
				}
			}
			catch (Exception ex)
			{
				ArtNetLog.Debug(LogSource, $"Platform interface provider failed: {ex.Message}");
			}
		}

		return interfaces;
	}

	/// <summary>
	/// Logs the native getifaddrs() entries, including loopback and link-local, so a host can see what
	/// the platform reports when no usable interface is enumerated.
	/// </summary>
	public static void LogNativeInterfaces() => NativeNetworkInterfaceEnumerator.LogRawEntries();

	private static void AddInterface(
		NetworkInterface networkInterface,
		List<NetworkInterface> interfaces,
		HashSet<string> seen)
	{
		// Entries without an address or mask are dropped rather than added half-filled.
		if (networkInterface.IPAddress is null || networkInterface.Mask is null)
			return;

		string key = $"{networkInterface.Name}|{networkInterface.IPAddress}";
		if (!seen.Add(key))
			return;

		interfaces.Add(networkInterface);
	}
}
