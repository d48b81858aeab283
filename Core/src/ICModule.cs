using DynamicData;
using Core.Ext;

namespace Core
{
    public interface ICModule : IDisposable
    {
        /// <summary>
        /// Settings of the type given by SettingsType.
        /// </summary>
        Core.Settings Settings { get; set; }

        Type SettingsType { get; }

        Task Initialize(); // Retrieves / discovers types used by the module

        void Start(); // Module is running, can serve requests 

        void Stop(); // Module is running, doesn't serve requests 

        Type GetType(string shortName);

        /// <summary>
        /// Lookup by short name without throwing when the name is unknown.
        /// </summary>
        bool TryGetType(string shortName, out Type type);

        IList<Type> SubTypes(Type parentType);

        /// <summary>
        /// Used by TypeUtils to resolve direct subtypes for TypeExt.
        /// </summary>
        bool TryGetSubTypes(Type parentType, out List<Type> subtypes);
    }
}
