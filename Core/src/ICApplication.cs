/*
 * Contract for the application object: a shared static Instance slot, object registry, app
 * directory, naming, version, active project and platform checks.
 */
using Core.Misc;
using ReactiveUI;

namespace Core;

public interface ICApplication : ICObject, IPropertyBag, IParentable
{
	static ICApplication Instance { get; set; }
	Registry<CObject> Objects { get; }
	string AppDirectory { get; }
	string Name { get; set; }
	string ShortName { get; set; }
	Version Version { get; set; }
	CProject ActiveProject { get; set; }
	bool IsDesktop();
	bool IsMobile();
}
