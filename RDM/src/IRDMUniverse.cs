/*
 * A disposable bus on one port with a parent, a shared lock resource and a lock flag.
 */
using System;
using Core;
using Core.Misc;

namespace RDM;

public interface IRDMUniverse : IParentable, IDisposable
{
	SharedResource<IRDMUniverse> BusLock { get; }

	ushort PortId { get; }

	bool IsLocked { get; set; }
}
