/*
 * Declares WIRELESS_LINK as a method-call parameter that registers no sections of its own and is
 * linked to WirelessModule on DeviceMapper.WirelessDmxModule.
 */
namespace RDM.PID.CompileTime.VelvoVan;

[MapTo("WirelessModule", typeof(DeviceMapper.WirelessDmxModule))]
public class WirelessLink : PIDDefinition
{
    public override PIDCategory Category
    {
        get { return PIDCategory.METHOD_CALL; }
    }

    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_LINK; }
    }
}
