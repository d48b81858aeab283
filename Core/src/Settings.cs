/*
 * Named settings objects; on load, properties declared as ModuleSettings are handed to their
 * modules.
 */
namespace Core;

public class Settings : CObject
{
    public Settings(string name = "") : base(name)
    {

    }
}

public class ModuleSettings : Settings
{
    public ModuleSettings(string name = "") : base(name)
    {

    }
}
