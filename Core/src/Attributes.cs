using Core.Avalonia;
using Core.Ext;
using Core.Reflection;
using System.Collections;
using System.Linq.Expressions;
namespace Core
{
	/// <summary>
	/// With the UIType Attribute, the UI handler for this Class can be set.
	/// </summary>
	public class UIHandler : Attribute
	{
		public Type Handler;

		/// <summary>
		/// Set the ui handler for this type as string
		/// </summary>
		/// <param name="handler">
		/// The string indicates a certain control,
		/// that can render this type.
		/// </param>
		public UIHandler(string handler)
			=> Handler = TypeUtils.FromShortName(handler);

		/// <summary>
		/// Set the UI handler type by type
		/// </summary>
		/// <param name="handler">
		/// The type of a certain DataControl,
		/// that can render this type
		/// </param>
		public UIHandler(Type handler)
			=> Handler = handler;
	}

	/// <summary>
	/// With ActionName, the UIHandler generates a button 
	/// for execution
	/// </summary>
	public class ActionName : Attribute
	{
		public string Name;

		public ActionName(string name)
			=> Name = name;
	}

	/// <summary>
	/// Components marked with the Inject Attribute will be
	/// injected into the components specified by Target, otherwise into any component.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class Inject : Attribute
	{
		/// <summary>
		/// Can be CObject, CComponent, Group or Property
		/// </summary>
		public Type Target;

		public Inject() { }
		public Inject(Type target) { Target = target; }
	}

	/// <summary>
	/// Use this annotation, if the binding should not show up in the GUI.
	/// </summary>
	public class UIHide : Attribute
	{
		public UIHide() { }
	}

	public class ReadOnly : Attribute
	{
		public ReadOnly() {}
	}

	public class IconSetAttribute : Attribute
	{
		public string SetName;
		public IconSetAttribute(string setName)
			=> SetName = setName;
	};

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
	public class IconAttribute : Attribute
	{
		public string Key;
		public string SetName;
		public IconAttribute(string setName, string key)
			=> (SetName, Key) = (setName, key);
	};

	/// <summary>
	/// Binding is single select only
	/// </summary>
	public class SingleSelect : Attribute
	{
		public SingleSelect() { }
	}

	/// <summary>
	/// Group(s) this Property binding should be Presented in
	/// </summary>
	public class Categories : Attribute
	{
		public IEnumerable<string> Entries;

		/// <summary>
		/// Holds exactly one entry; the attribute takes one category per use.
		/// </summary>
		public Categories(string category)
			=> Entries = new List<string>() { category };
	}

	/// <summary>
	/// Internal components, can only be created directly in code.
	/// Only to be used for Properties and Fields
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class Internal : Attribute
	{
		public Internal() { }
	}

	public class MetaIgnore : Attribute
	{
		public MetaIgnore() { }
	}


	/// <summary>
	/// LengthHint is itself excluded from serialization.
	/// </summary>
	[Serializer.SerializerIgnore]
	public class LengthHint : Attribute
	{
		public byte Length;

		public LengthHint() { }
		public LengthHint(byte length) => Length = length;
	}

	/// <summary>
	/// Tag for Bindings that indicate that this component must
	/// be present on a cobject at least once.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class Aggregate : Attribute
	{
		public Aggregate() { }
	}


	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class DisplayName : Attribute
	{
		public string Value;

		public DisplayName() : base() { }
		public DisplayName(string displayName) : base()
		{
			Value = displayName;
		}
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class Description : Attribute, Serializer.Json.ISerializeAsValue<string>
	{
		public string Value;

		public Description() : base() { }
		public Description(string description) : base()
		{
			Value = description;
		}

		object Serializer.Json.ISerializeAsValue.Value
		{
			get => Value;
			// Throws InvalidCastException if the value is not a string.
			set => Value = (string)value;
		}

		public Type GetSerializeType() => typeof(string);
	}

	public class SemanticDescription
	{
		public string Name;
		public object Value;

		public SemanticDescription()
		{
		}
	}
}
