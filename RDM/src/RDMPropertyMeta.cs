/*
 * Lets a property carry the RDM parameter id it belongs to through RDMPropertyMeta, adds an
 * extension to read that id back, and lists fixed manufacturer ids.
 */
using Core;
using RDM.PID.PD;
using static RDM.DeviceComponents.FTC.FTC_Cancel;
using static RDM.DeviceComponents.FTC.FTC_Commit;
using static RDM.DeviceComponents.FTC.FTC_FileList;

namespace RDM
{
    public static class IPropertyExt
    {
        /// <summary>
        /// Yields UNDEFINED when the property has no meta or its meta is not an RDMPropertyMeta.
        /// </summary>
        public static ParameterId Pid(this IProperty p) => (p.Meta as RDMPropertyMeta)?.Pid ?? ParameterId.UNDEFINED;
    }
    public class RDMPropertyMeta : PropertyMeta
    {
        [Internal] public IProperty<ParameterId> PidProperty;
        public ParameterId Pid { get => PidProperty.Value; set => PidProperty.Value = value; }
        public RDMPropertyMeta()
        {
            PidProperty = AddCompileTimeProperty(nameof(Pid), default(ParameterId));
        }
    }

    public class ManufacturerIds
    {    
        public static ushort Test = 0xFFFF;
        public static ushort VelvoVan = 0x08A4;
        public static ushort Singularity = 0x5379;
    }
}
