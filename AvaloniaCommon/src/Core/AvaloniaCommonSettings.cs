/*
 * Defines a module settings type that adds nothing to what ModuleSettings provides.
 */
using Core;

namespace Core;

public class AvaloniaCommonSettings : ModuleSettings
{
    public AvaloniaCommonSettings() : base("")
    {
        
    }
}
