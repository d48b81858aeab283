/*
 * Declares WIRELESS_RECEIVE_RESET as a method-call parameter that registers no sections of its own
 * and is mapped to WirelessModule on DeviceMapper.WirelessDmxModule.
 */
namespace RDM.PID.CompileTime.VelvoVan;

[MapTo("WirelessModule", typeof(DeviceMapper.WirelessDmxModule))]
public class WirelessReceiveReset : PIDDefinition
{
    public override PIDCategory Category
    {
        get { return PIDCategory.METHOD_CALL; }
    }

    public override ParameterId Pid
    {
        get { return ParameterId.WIRELESS_RECEIVE_RESET; }
    }
}
