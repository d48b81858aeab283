/*
 * Keeps a process-wide registry of parameter definitions keyed by ParameterId. The static
 * constructor fills it from instances of subtypes, Load adds definitions from JSON, and the export
 * methods write it out as JSON. Each definition stores its IDs, category and flags in property
 * objects made in its constructor, plus a map from command class to a PDSection template. Create
 * fetches the template for a command class, first making and registering an empty one if needed,
 * and returns a clone of it.
 */
using RDM.PID.PD;

using Core;
using Core.Attributes;
using Core.Ext;
using Core.Serializer;

using Metalama.Patterns.Memoization;

using Newtonsoft.Json;

namespace RDM
{
	public class PIDDefinition: CObject
	{
		/// <summary>
		/// Registry shared by the whole process, keyed by Pid; RegisterDefinition uses Add, so a
		/// second definition with the same Pid throws ArgumentException.
		/// </summary>
		public static Dictionary<ParameterId, PIDDefinition> PIDDefinitions = new Dictionary<ParameterId, PIDDefinition>();

		[Internal] public IProperty<ParameterId> PidProperty;
		[Internal] public IProperty<ParameterId> DescriptionPidProperty;
        [Internal] public IProperty<ParameterId> BasePidProperty;
		[Internal] public IProperty<PIDCategory> CategoryProperty;
		[Internal] public IProperty<Type> PropertyValueTypeProperty;
		[Internal] public IProperty<bool> ReadOnlyProperty;

		/// <summary>
		/// Computed on first read and then cached by the Memoize aspect, so definitions registered
		/// or cleared afterwards do not show up in it.
		/// </summary>
		[Memoize]
		public static Dictionary<PIDCategory, List<PIDDefinition>> ByCategory
		{
			get
			{
				return PIDDefinitions.Values.GroupBy(pid => pid.Category).ToDictionary(group => group.Key, group => group.ToList());
			}
		}

		/// <summary>
		/// Enum.TryParse accepts member names and numeric text, so "5" parses even when no member
		/// has that value; the registry lookup then misses and null is returned, as it is for text
		/// that does not parse.
		/// </summary>
		public static PIDDefinition Get(string id)
		{
			if ( Enum.TryParse(id, out ParameterId val) )
			{
				return Get(val);
			}
			return null;
		}

		public static PIDDefinition Get(ParameterId id)
		{
			if ( PIDDefinitions.TryGetValue(id, out var result) )
			{
				return result;
			}
			return null;
		}

		public static void Load(string jsonFile)
		{
			// Items are registered one at a time, so a duplicate Pid throws midway and leaves the
			// earlier items of the file registered.
			foreach ( PIDDefinition item in TextSerializer.Read<IJson, List<PIDDefinition>>(jsonFile) )
			{
				RegisterDefinition(item);
			}
			Log.Debug("Successfully loaded: " + PIDDefinitions.Count + " pids.");
		}

		public static void ExportPids(string filename)
		{
			string contents = TextSerializer.WriteToString<IJson, ICollection<PIDDefinition>>(PIDDefinitions.Values.ToList());
			File.WriteAllText(filename, contents);
		}

		public static void ExportManufacturerNames(string filename)
		{
			string contents = TextSerializer.WriteToString<IJson, Dictionary<ushort, string>>(Manufacturers.Entries);
			File.WriteAllText(filename, contents);
		}

		/// <summary>
		/// Runs before the first use of any static member, so Get and Load already see the
		/// definitions built from the types that Subtypes() yields; each is constructed and then
		/// registered under its Pid.
		/// </summary>
		static PIDDefinition()
		{
			typeof(PIDDefinition).Subtypes().Distinct().Instantiate<PIDDefinition>().ForEach(delegate(PIDDefinition p)
			{
				RegisterDefinition(p);
			});
		}

		public static void RegisterDefinition(PIDDefinition mtype)
		{
			PIDDefinitions.Add(mtype.Pid, mtype);
		}

		public virtual ParameterId Pid
		{
			get
			{
				return PidProperty.Value;
			}
			set
			{
				PidProperty.Value = value;
			}
		}

		public virtual ParameterId DescriptionPid
		{
			get
			{
				return DescriptionPidProperty.Value;
			}
			set
			{
				DescriptionPidProperty.Value = value;
			}
		}

        public virtual ParameterId BasePid
        {
			get
			{
				return BasePidProperty.Value;
			}
			set
			{
				BasePidProperty.Value = value;
			}
        }

        public virtual PIDCategory Category
		{
			get
			{
				return CategoryProperty.Value;
			}
			set
			{
				CategoryProperty.Value = value;
			}
		}

		/// <summary>
		/// Looks the registry up by BasePid, not by DescriptionPid.
		/// </summary>
		public PIDDefinition DescribedPIDDefinition => PIDDefinitions.Get(BasePid);

        /// <summary>
        /// Zero is the constructor default, so a definition that was never given a description PID
        /// reports false.
        /// </summary>
        public virtual bool HasDescription => DescriptionPid != 0;

        public bool IsProperty => Category == PIDCategory.PROPERTY || Category == PIDCategory.READONLY_PROPERTY;

        public bool IsDescription => Category == PIDCategory.DESCRIPTION;

        public bool IsMethodCall => Category == PIDCategory.METHOD_CALL;

		[SerializerIgnore]
		public Type PropertyValueType
		{
			get
			{
				return PropertyValueTypeProperty.Value;
			}
			set
			{
				PropertyValueTypeProperty.Value = value;
			}
		}

		[SerializerIgnore]
		public bool ReadOnly
		{
			get
			{
				return ReadOnlyProperty.Value;
			}
			set
			{
				ReadOnlyProperty.Value = value;
			}
		}

		/// <summary>
		/// Per-definition templates, one per command class; Get fills it lazily and Register
		/// overwrites any existing entry for the same class.
		/// </summary>
		private Dictionary<RDMCommandClass, PDSection> PDSections = new Dictionary<RDMCommandClass, PDSection>();

		public SubDeviceRange DiscoverySubDeviceRange = SubDeviceRange.UNDEFINED;
		public SubDeviceRange GetSubDeviceRange = SubDeviceRange.UNDEFINED;
		public SubDeviceRange SetSubDeviceRange = SubDeviceRange.UNDEFINED;

		public PIDDefinition()
		{
			PidProperty = AddCompileTimeProperty("Pid", (ParameterId)0);
			DescriptionPidProperty = AddCompileTimeProperty("DescriptionPid", (ParameterId)0);
            BasePidProperty = AddCompileTimeProperty("BasePid", (ParameterId)0);
            CategoryProperty = AddCompileTimeProperty("Category", PIDCategory.UNSPECIFIED);
			PropertyValueTypeProperty = AddCompileTimeProperty("PropertyValueType", (Type)null);
			PropertyValueTypeProperty.AddAttribute(new SerializerIgnore());
			ReadOnlyProperty = AddCompileTimeProperty("ReadOnly", defaultValue: false);
			ReadOnlyProperty.AddAttribute(new SerializerIgnore());
			// Pid still holds its default (ParameterId)0 at this point, so Name is the enum text
			// of zero, not of a Pid set later.
			Name = Pid.ToString();
		}

		/// <summary>
		/// Unlike the parameterless constructor, this one keeps the name passed to the base and
		/// does not derive Name from Pid.
		/// </summary>
		public PIDDefinition(string name)
			: base(name)
		{
			PidProperty = AddCompileTimeProperty("Pid", (ParameterId)0);
			DescriptionPidProperty = AddCompileTimeProperty("DescriptionPid", (ParameterId)0);
			BasePidProperty = AddCompileTimeProperty("BasePid", (ParameterId)0);
			CategoryProperty = AddCompileTimeProperty("Category", PIDCategory.UNSPECIFIED);
			PropertyValueTypeProperty = AddCompileTimeProperty("PropertyValueType", (Type)null);
			PropertyValueTypeProperty.AddAttribute(new SerializerIgnore());
			ReadOnlyProperty = AddCompileTimeProperty("ReadOnly", defaultValue: false);
			ReadOnlyProperty.AddAttribute(new SerializerIgnore());
		}

		/// <summary>
		/// Sets the section's back-references before storing it, replacing any section already held
		/// for c.
		/// </summary>
		public void Register(PDSection pd, RDMCommandClass c)
		{
			pd.PIDDefinition = this;
			pd.CommandClass = c;
			PDSections[c] = pd;
		}

		public void Register<PD>(RDMCommandClass c) where PD : PDSection, new()
		{
			Register(new PD(), c);
		}

		/// <summary>
		/// Never returns null: an unknown command class gets an empty PDSection that is registered,
		/// so later calls return that same instance.
		/// </summary>
		public PDSection Get(RDMCommandClass commandClass)
		{
			if ( PDSections.TryGetValue(commandClass, out PDSection value) )
			{
				return value;
			}
			PDSection pDSection = new PDSection();
			Register(pDSection, commandClass);
			return pDSection;
		}

		public PDSection CreateGetRequest()
		{
			return Create(RDMCommandClass.GET);
		}

		public PDSection CreateGetResponse()
		{
			return Create(RDMCommandClass.GET_RESPONSE);
		}

		public PDSection CreateSetRequest()
		{
			return Create(RDMCommandClass.SET);
		}

		public PDSection CreateSetResponse()
		{
			return Create(RDMCommandClass.SET_RESPONSE);
		}

		/// <summary>
		/// Empties the registry only; the cached ByCategory result is not rebuilt.
		/// </summary>
		public static void Clear()
		{
			PIDDefinitions.Clear();
		}

		/// <summary>
		/// Returns the result of Clone(true) on the stored template rather than the template
		/// itself; the four Create* helpers above all go through here.
		/// </summary>
		public PDSection Create(RDMCommandClass commandClass)
		{
			return Get(commandClass).Clone(true);
		}
	}
}
