#nullable enable
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CalraNo.telrebex;

/// <summary>
/// Last-resort interface enumeration through the native getifaddrs() for platforms whose .NET runtime
/// reports no usable network interfaces: it provides at least the unicast IPv4 interface addresses.
/// On Apple platforms the entry points are resolved from the process image (__Internal) first and
/// from /usr/lib/libSystem.dylib as a fallback; everywhere else libc is used.
/// </summary>
static class NativeNetworkInterfaceEnumerator
{
	private const string LogSource = "NetworkInterfaceManager";

	/// <summary>
	/// AF_INET, compared against the sockaddr family field; the value 2 is the same on Linux and
	/// Apple platforms.
	/// </summary>
	private const int AfInet = 2;
	/// <summary>
	/// IFF_LOOPBACK bit of the ifa_flags field.
	/// </summary>
	private const uint IffLoopback = 0x8;

	// On Apple/BSD the sockaddr family is a single byte at offset 1 (after the length byte); on Linux
	// it is a 2-byte value at offset 0. The IPv4 address is at offset 4 on both.
	private const int SockaddrFamilyOffsetApple = 1;
	private const int SockaddrAddressOffset = 4;

	/// <summary>
	/// Whether this platform can provide native interface information: Apple platforms, Android and Linux.
	/// </summary>
	public static bool IsSupported =>
		OperatingSystem.IsIOS()
		|| OperatingSystem.IsMacCatalyst()
		|| OperatingSystem.IsTvOS()
		|| OperatingSystem.IsMacOS()
		|| OperatingSystem.IsAndroid()
		|| OperatingSystem.IsLinux();

	/// <summary>
	/// Returns an empty list on unsupported platforms or when getifaddrs fails; if the walk throws,
	/// entries converted before the failure are still returned.
	/// </summary>
	public static List<NetworkInterface> GetInterfaces()
	{
		List<NetworkInterface> result = [];
		if (!IsSupported)
			return result;

		// Starts at zero so the finally block frees only a list that getifaddrs actually handed
		// back.
		IntPtr head = IntPtr.Zero;
		try
		{
			if (GetIfAddrs(out head) != 0 || head == IntPtr.Zero)
			{
				ArtNetLog.Debug(LogSource, "Native getifaddrs() returned no data.");
				return result;
			}

			IntPtr cur = head;
			while (cur != IntPtr.Zero)
			{
				IfAddrs ifa = Marshal.PtrToStructure<IfAddrs>(cur);
				// The next pointer is read from the copied struct; the native list itself stays
				// allocated until FreeIfAddrs.
				IntPtr next = ifa.Next;

				if (TryConvert(ifa, out NetworkInterface? nic))
					result.Add(nic!);

				cur = next;
			}
		}
		catch (Exception ex)
		{
			ArtNetLog.Debug(LogSource, $"Native interface enumeration failed: {ex.Message}");
		}
		finally
		{
			// Runs once per successful getifaddrs, including when conversion throws partway
			// through the list.
			if (head != IntPtr.Zero)
				FreeIfAddrs(head);
		}

		return result;
	}

	/// <summary>
	/// Logs the raw getifaddrs() entries at Info level, including loopback and link-local entries that
	/// the usable-interface filter drops.
	/// </summary>
	public static void LogRawEntries()
	{
		if (!IsSupported)
		{
			ArtNetLog.Info(LogSource, "Native interface enumeration is not supported on this platform.");
			return;
		}

		IntPtr head = IntPtr.Zero;
		try
		{
			if (GetIfAddrs(out head) != 0 || head == IntPtr.Zero)
			{
				ArtNetLog.Warning(LogSource, "Native getifaddrs() returned no data.");
				return;
			}

			int count = 0;
			IntPtr cur = head;
			while (cur != IntPtr.Zero)
			{
				IfAddrs ifa = Marshal.PtrToStructure<IfAddrs>(cur);
				IntPtr next = ifa.Next;
				count++;

				string? name = ifa.Name == IntPtr.Zero ? "<null>" : Marshal.PtrToStringAnsi(ifa.Name);
				// -1 marks an entry that has no address pointer.
				int family = ifa.Address == IntPtr.Zero ? -1 : ReadFamily(ifa.Address);
				string address = TryReadIPv4(ifa.Address, out IPAddress? addr) ? addr!.ToString() : "-";
				string mask = TryReadIPv4(ifa.Netmask, out IPAddress? mask4) ? mask4!.ToString() : "-";
				ArtNetLog.Info(LogSource, $"native ifaddr: name='{name}', flags=0x{ifa.Flags:X}, family={family}, address={address}, mask={mask}");

				cur = next;
			}

			ArtNetLog.Info(LogSource, $"Native getifaddrs() returned {count} entries.");
		}
		catch (Exception ex)
		{
			ArtNetLog.Error(LogSource, $"Native interface enumeration failed: {ex.Message}", ex);
		}
		finally
		{
			if (head != IntPtr.Zero)
				FreeIfAddrs(head);
		}
	}

	/// <summary>
	/// Rejects loopback-flagged entries, non-IPv4 entries, 0.x.x.x and 127.x.x.x addresses, and
	/// unnamed entries.
	/// </summary>
	private static bool TryConvert(IfAddrs entry, out NetworkInterface? networkInterface)
	{
		networkInterface = null;
		if ((entry.Flags & IffLoopback) != 0)
			return false;

		// Only IPv4 (AF_INET) entries are used.
		if (!TryReadIPv4(entry.Address, out IPAddress? unicast) || IsUnusable(unicast!))
			return false;

		string? name = entry.Name == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(entry.Name);
		if (string.IsNullOrEmpty(name))
			return false;

		IPAddress mask;
		if (!TryReadNetmask(entry.Netmask, out mask) || mask.Equals(IPAddress.Any))
		{
			// No usable mask in the entry: use /16 for a link-local (169.254.x.x) address and /24 otherwise.
			byte[] b = unicast!.GetAddressBytes();
			mask = b[0] == 169 && b[1] == 254
				? new IPAddress([255, 255, 0, 0])
				: new IPAddress([255, 255, 255, 0]);
		}

		networkInterface = new NetworkInterface { Name = name, IPAddress = unicast!, Mask = mask };
		return true;
	}

	private static bool IsUnusable(IPAddress address)
	{
		byte[] b = address.GetAddressBytes();
		return b[0] == 0 || b[0] == 127;
	}

	/// <summary>
	/// Reads an IPv4 address out of an AF_INET sockaddr_in (family at offset 1 on Apple/BSD, offset 0
	/// on Linux; address at offset 4). Returns false for other families (IPv6, AF_LINK, ...).
	/// </summary>
	private static bool TryReadIPv4(IntPtr sockaddr, out IPAddress address)
	{
		// Placeholder to satisfy the out parameter; callers must not use it when false is
		// returned.
		address = IPAddress.Any;
		if (sockaddr == IntPtr.Zero || ReadFamily(sockaddr) != AfInet)
			return false;

		// Copies the four sin_addr bytes in network order, which is the order IPAddress(byte[])
		// expects.
		byte[] b = new byte[4];
		Marshal.Copy(sockaddr + SockaddrAddressOffset, b, 0, b.Length);
		address = new IPAddress(b);
		return true;
	}

	/// <summary>
	/// Reads the netmask out of an ifaddrs entry. On Apple platforms a netmask may carry family 0 or a
	/// shortened length byte; then only the address bytes covered by that length are read.
	/// </summary>
	private static bool TryReadNetmask(IntPtr sockaddr, out IPAddress mask)
	{
		// A complete AF_INET mask is handled first; the Apple-only path below covers shortened
		// forms.
		if (TryReadIPv4(sockaddr, out mask))
			return true;

		mask = IPAddress.Any;
		if (sockaddr == IntPtr.Zero || !IsApple)
			return false;

		byte family = Marshal.ReadByte(sockaddr, SockaddrFamilyOffsetApple);
		switch (family)
		{
			case 0:
			case AfInet:
			{
				byte len = Marshal.ReadByte(sockaddr, 0);
				int maskBytes = Math.Max(0, len - SockaddrAddressOffset);
				byte[] b = new byte[4];
				for (int i = 0; i < Math.Min(4, maskBytes); i++)
					b[i] = Marshal.ReadByte(sockaddr, SockaddrAddressOffset + i);

				mask = new IPAddress(b);
				// An all-zero result counts as unreadable, so TryConvert falls back to its default
				// mask.
				return !mask.Equals(IPAddress.Any);
			}

			default:
				return false;
		}
	}

	/// <summary>
	/// Must pick the same layout as IsApple, otherwise every family check reads the wrong byte.
	/// </summary>
	private static int ReadFamily(IntPtr sockaddr)
	{
		if (OperatingSystem.IsIOS()
			|| OperatingSystem.IsMacCatalyst()
			|| OperatingSystem.IsTvOS()
			|| OperatingSystem.IsMacOS())
			return Marshal.ReadByte(sockaddr, SockaddrFamilyOffsetApple);

		// Linux sa_family is a 16-bit host-order value; the ushort cast keeps it non-negative.
		return (ushort)Marshal.ReadInt16(sockaddr);
	}

	/// <summary>
	/// Index of the named network interface (as reported by if_nametoindex, e.g. "en0"), or 0 when
	/// it cannot be determined.
	/// </summary>
	public static int GetInterfaceIndex(string? interfaceName)
	{
		// 0 is also what if_nametoindex returns for an unknown name, so callers cannot tell the
		// two cases apart.
		if (!IsSupported || string.IsNullOrEmpty(interfaceName))
			return 0;

		try
		{
			if (!IsApple)
				return unchecked((int)UnixNative.if_nametoindex(interfaceName!));

			try
			{
				return unchecked((int)AppleInternalNative.if_nametoindex(interfaceName!));
			}
			catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
			{
				return unchecked((int)AppleNative.if_nametoindex(interfaceName!));
			}
		}
		catch (Exception ex)
		{
			ArtNetLog.Debug(LogSource, $"Native if_nametoindex('{interfaceName}') failed: {ex.Message}");
			return 0;
		}
	}

	private static bool IsApple =>
		OperatingSystem.IsIOS()
		|| OperatingSystem.IsMacCatalyst()
		|| OperatingSystem.IsTvOS()
		|| OperatingSystem.IsMacOS();

	private static int GetIfAddrs(out IntPtr list)
	{
		if (!IsApple)
			return UnixNative.getifaddrs(out list);

		try
		{
			return AppleInternalNative.getifaddrs(out list);
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
		{
			ArtNetLog.Debug(LogSource, $"Native getifaddrs() via __Internal unavailable: {ex.Message}");
			// Remembered so FreeIfAddrs releases the list through the same library that allocated
			// it.
			UseAppleInternal = false;
			return AppleNative.getifaddrs(out list);
		}
	}

	private static void FreeIfAddrs(IntPtr list)
	{
		if (!IsApple)
		{
			UnixNative.freeifaddrs(list);
			return;
		}

		if (UseAppleInternal)
			AppleInternalNative.freeifaddrs(list);
		else
			AppleNative.freeifaddrs(list);
	}

	/// <summary>
	/// Starts true; once the __Internal getifaddrs is unavailable, it stays false for the rest of
	/// the process.
	/// </summary>
	private static bool UseAppleInternal = true;

	// Native struct ifaddrs field layout: next, name, flags (padded to pointer alignment), addr, netmask.
	// Any field that follows is never read.
	private readonly struct IfAddrs
	{
		public readonly IntPtr Next;
		public readonly IntPtr Name;
		public readonly uint Flags;
		public readonly IntPtr Address;
		public readonly IntPtr Netmask;
	}

	// Entry points resolved from the process image, tried first on Apple platforms.
	private static class AppleInternalNative
	{
		private const string Internal = "__Internal";

		[DllImport(Internal, EntryPoint = "getifaddrs", SetLastError = true)]
		internal static extern int getifaddrs(out IntPtr ifap);

		[DllImport(Internal, EntryPoint = "freeifaddrs")]
		internal static extern void freeifaddrs(IntPtr ifap);

		[DllImport(Internal, EntryPoint = "if_nametoindex", CharSet = CharSet.Ansi)]
		internal static extern uint if_nametoindex(string name);
	}

	private static class AppleNative
	{
		private const string LibSystem = "/usr/lib/libSystem.dylib";

		[DllImport(LibSystem, EntryPoint = "getifaddrs", SetLastError = true)]
		internal static extern int getifaddrs(out IntPtr ifap);

		[DllImport(LibSystem, EntryPoint = "freeifaddrs")]
		internal static extern void freeifaddrs(IntPtr ifap);

		[DllImport(LibSystem, EntryPoint = "if_nametoindex", CharSet = CharSet.Ansi)]
		internal static extern uint if_nametoindex(string name);
	}

	private static class UnixNative
	{
		[DllImport("libc", EntryPoint = "getifaddrs", SetLastError = true)]
		internal static extern int getifaddrs(out IntPtr ifap);

		[DllImport("libc", EntryPoint = "freeifaddrs")]
		internal static extern void freeifaddrs(IntPtr ifap);

		[DllImport("libc", EntryPoint = "if_nametoindex", CharSet = CharSet.Ansi)]
		internal static extern uint if_nametoindex(string name);
	}
}
