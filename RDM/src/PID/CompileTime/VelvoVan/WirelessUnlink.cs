/*
 * Declares WIRELESS_UNLINK as a method-call parameter with no sections of its own, mapped to
 * WirelessModule on DeviceMapper.WirelessDmxModule.
 */
namespace RDM.PID.CompileTime.VelvoVan;

[MapTo("WirelessModule", typeof(DeviceMapper.WirelessDmxModule))]
public class WirelessUnlink : PIDDefinition
{
    public override PIDCategory Category
    {
        get { return PIDCategory.METHOD_CALL; }
    }

    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_UNLINK; }
    }
}
