/*
 * Registers the Art-Net module with the module registry when the type is first initialized, and
 * only logs a debug line during its own initialization.
 */
using Core;
using Core.Ext;
using Core.Generator;
using RDM;
using System.Threading.Tasks;

namespace ArtNet
{
    [BuildInheritanceMeta]
    [BuildShortNameMeta]
    public class ArtNetModule : CModule<ArtNetSettings>
    {
        public static ushort ManufacturerId = RdmUid.VelvoVan;

        static ArtNetModule()
        {
            // Runs once per application domain, before the type is first used, so the module
            // instance is registered exactly once.
            CModules.RegisterModule(Create<ArtNetModule>());
        }
        public async override Task Initialize()
        {
            Log.Debug("Initializing ArtNet module for application " + ICApplication.Instance.Name + ".");
        }
    }
}
