/*
 * Holds a switch and a replacement inter-packet delay value as two compile-time properties,
 * disabled by default with a default value of 25.
 */
using Core;

namespace RDM.FTC;

public class InterPacketDelayOverride : CObject
{
    public InterPacketDelayOverride()
    {
        EnabledProperty       = AddCompileTimeProperty("Enabled",       false);
        OverrideValueProperty = AddCompileTimeProperty("OverrideValue", (ushort)25);
    }
    
    [Internal]
    public IProperty<bool> EnabledProperty;
    public bool Enabled
    {
        get => EnabledProperty.Value;
        set => EnabledProperty.Value = value;
    }
    
    [Internal]
    public IProperty<ushort> OverrideValueProperty;
    public ushort OverrideValue
    {
        get => OverrideValueProperty.Value;
        set => OverrideValueProperty.Value = value;
    }
}
