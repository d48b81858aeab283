/*
 * Routes parsed RDM parameter data between responses and device objects through a static list of
 * mappers filled by the static constructor. MapTo and MapFrom each pick the first registered
 * mapper whose AppliesTo accepts the PID and return false when none does. Registration order
 * therefore decides precedence, so among the built-in mappers the generic property mapper,
 * registered last, only receives PIDs the specific mappers decline.
 */
using Core;
using Core.Ext;
using RDM.PID.PD;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RDM
{
    public class PDMapper
    {
        internal static List<IPDMapper> Handlers = new List<IPDMapper>();
        internal static List<IDescriptionMapper> DescriptionMapper = new List<IDescriptionMapper>();

        static PDMapper()
        {
            Register<RDM.DeviceMapper.ModelDescriptionMapper>();
            Register<RDM.DeviceMapper.DescriptionMapper>();
            Register<RDM.DeviceMapper.IdentifyMapper>();
            Register<RDM.DeviceMapper.DeviceInfoMapper>();
            Register<RDM.DeviceMapper.IPV4StaticAddressMapper>();
            Register<RDM.DeviceMapper.GenericPropertyMapper>();
        }

        public static bool MapTo(IRDMDevice target, PDSection get_response, ChangedSource changedSource = ChangedSource.NETWORK)
        {
            var handler = Handlers.Where(h => h.AppliesTo(get_response.Pid)).FirstOrDefault();

            if (handler == null)
                return false;

            handler.MapTo(target, get_response, changedSource);
            return true;
        }

        public static bool MapFrom(IRDMDevice target, PDSection get_response)
        {
            foreach (var h in Handlers)
            {
                if (h.AppliesTo(get_response.Pid))
                {
                    h.MapFrom(target, get_response);
                    return true;
                }
            }

            return false;
        }

        public static void Register<T>() where T : IPDMapper, new()
        {
            var instance = new T();
            Handlers.Add(instance);
            // Mappers that also implement IDescriptionMapper are kept in DescriptionMapper as
            // well.
            if (instance is IDescriptionMapper casted)
                DescriptionMapper.Add(casted);
        }

        public static void Register(Type t)
        {
            // Unlike the generic overload, this one never adds the mapper to DescriptionMapper.
            Handlers.Add(t.CreateInstance<IPDMapper>());
        }
    }
}
