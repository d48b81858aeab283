/*
 * Defines the non-generic contract shared by every property (name, metadata, value, visibility
 * flags and change notification), plus factories that build a closed Property<T> by reflection. T
 * comes from an explicit type, a value's runtime type, a prototype's ValueType entry or a
 * reflected member. PropertyBagExt layers name-based get, add and set helpers over IPropertyBag.
 * The get-or-create helpers return an existing property untouched and create one only when the
 * name is absent, while the set helpers route values through Set with a ChangedSource.
 */
using Core.Attributes;
using Core.Misc;
using DynamicData;
using ReactiveUI;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using static Core.CObject;
using static Core.IProperty;

namespace Core
{
    /// <summary>
    /// Non-generic property interface
    /// </summary>
    public interface IProperty : ICReactiveObject, INotifyPropertyChanged, INotifyPropertyChanging, IDisposable
    {
		string Name { get; set; }
		string DisplayName { get; }
		string ActionName { get; }
		string Description { get; }

		[Internal, Serializer.SerializerIgnore]
		object BaseObject { get; set; }

		[Internal]
		PropertyMeta Meta { get; set; }

		/// <summary>
		/// Property ist editierbar, aber BaseObject darf nicht ins Dynamic Data aufgenommen werden (vm)
		/// </summary>
		[Internal]
		bool IsUndefined { get; set; }

		[Internal, Serializer.SerializerIgnore]
		bool IsDynamic { get; set; }

        [Internal, Serializer.SerializerIgnore]
        bool IsReadOnly { get; }

		[Internal, Serializer.SerializerIgnore]
		bool IsSingleSelect { get; }

		/// <summary>
		/// Die Property soll generell nicht angezeigt werden.
		/// Attribut [UIHide] im Quelltext.
		/// </summary>
		[Internal, Serializer.SerializerIgnore]
		bool IsVisible { get; set; }

		[Internal, Serializer.SerializerIgnore]
		bool MarkedForSync { get; set; }

		[Internal, Serializer.SerializerIgnore]
		IObservable<bool> IsVisibleChanged { get; }

        /// <summary>
        /// The Binding should have its own tab and more or less be used
        /// to gather other components / metrics
        /// </summary>
        [Internal, Serializer.SerializerIgnore]
        bool IsAggregate { get; }

		[Internal, Serializer.SerializerIgnore]
		bool IsInternal { get; }

		/// <summary>
		/// leer oder not-set -> mandatory (implicit)
		/// </summary>
		[Internal, Serializer.SerializerIgnore]
		string Group { get; }

		/// <summary>
		/// A list of categories this property should be grouped on.
		/// 
		/// Use cases can be properties with a certain functionality in common.
		/// Or other use cases...
		/// </summary>
		[Internal, Serializer.SerializerIgnore]
        IEnumerable<string> Categories { get; }

        [Internal]
        Core.Avalonia.IconSet IconSet { get; }

        [Internal]
        Core.Avalonia.WidgetHint WidgetHint { get; }

		[Internal, Serializer.SerializerIgnore]
		Type ValueType { get; }

		object Value { get; set; }

		ChangedSource ChangedSource { get; set; }

		string ValueString { get; }


		[Internal, Serializer.SerializerIgnore]
		IObservable<IProperty> Changed { get; }

		AttributeCache Attributes { get; set; }
		void AddAttribute(Attribute a);

		void NotifyChanged();

        [Internal, Serializer.SerializerIgnore]
        bool IsNull { get; }

		[Internal]
		bool IsVarious { get; set; }

		[Internal, Serializer.SerializerIgnore]
		bool IsNullOrDefault { get; }

		/// <summary>
		/// Set carries the source of the change and a silent flag, which the Value setter lacks;
		/// the bag helpers below use Set so the ChangedSource is passed on.
		/// </summary>
		void Set(object value, ChangedSource changedSource = ChangedSource.UNSPECIFIED, bool silent = false);
		object Get();

		bool Equals(IProperty other);

		IProperty Instantiate();

		T As<T>();

		/// <summary>
		/// You have to cast the value afterwards
		/// </summary>
		/// <returns></returns>
		static IProperty New(string name, object value)
		{
			// T comes from the value's runtime type, so value must not be null; for example,
			// New("Count", 5) builds a Property<int> with no base object and a Value of 5.
			var p = (IProperty)Activator.CreateInstance(
				typeof(Property<>).MakeGenericType(value.GetType()), 
				new object[] { null, name });
			p.Value = value;
			return p;
		}

		static IProperty New(PropertyBag prototype, string name = null, object value = null)
		{
			// The prototype's ValueType entry wins; only when it is null does the value's runtime
			// type decide, which then requires a non-null value.
			Type vt = (Type)prototype["ValueType"];

			if (vt == null)
				vt = value.GetType();

			var p = (IProperty)Activator.CreateInstance(
				typeof(Property<>).MakeGenericType(vt),
				new object[] { null, name });

			if (value != null)
				p.Value = value;

			return p;
		}

		static IProperty CreateFrom(object baseObject, Type t, string name, object value = null)
		{
			var p = (IProperty)Activator.CreateInstance(
				typeof(Property<>).MakeGenericType(t),
				new object[] { baseObject, name });

			// A null value is skipped, so the property keeps whatever the Property<T> constructor
			// gave it.
			if(value != null)
				p.Value = value;

			return p;

		}

		static IProperty CreateFrom(Type t, string name, object value = null)
		{
			return CreateFrom(null, t, name, value);
		}

		static IProperty<T> CreateFrom<T>(object baseObject, string name, T value = default)
		{
			var p = new Property<T>(baseObject, name);

			// is not null only filters null references: with T as int a default 0 is still
			// assigned, while with T as string a null is skipped.
			if (value is not null)
				p.Value = value;

			return p;
		}

		static IProperty CreateFrom(
				object baseObject,
				Reflection.IMember member)
		{
			// Uses the Property<T> constructor that takes a member instead of a name; T is the
			// member's ValueType.
			return Activator.CreateInstance(
						typeof(Property<>).MakeGenericType(member.ValueType),
						new object[] { baseObject, member }) as IProperty;
		}

		/// <summary>
		/// Direct cast: throws InvalidCastException when BaseObject is of another type, while null
		/// passes through.
		/// </summary>
		T Base<T>() where T : class
			=> (T)BaseObject;
	}


	public static class PropertyBagExt
	{
		/// <summary>
		/// Casts to the concrete Property&lt;T&gt;, so a property created as Property&lt;int&gt;
		/// and requested with T as long throws InvalidCastException.
		/// </summary>
		public static Property<T> GetProperty<T>(this IPropertyBag b, string name)
			=> (Property<T>)b.GetProperty(name);

		public static IProperty AddProperty(this IPropertyBag b, Type t, string name, object value = null)
		{
			// The property is created with no base object and then handed to the bag.
			var p = IProperty.CreateFrom(null, t, name, value);
			b.AddProperty(p);
			return p;
		}

		/// <summary>
		/// T is the static type, not the runtime one, so AddProperty&lt;object&gt;("x", 5) creates
		/// a Property&lt;object&gt;.
		/// </summary>
		public static IProperty AddProperty<T>(this IPropertyBag b, string name, T value = default)
			=> b.AddProperty(typeof(T), name, value);




		public static IProperty GetOrCreateProperty(
					this IPropertyBag b,
					string name,
					object value)
		{
			// An existing property is returned as it is, even if its type or value differs; only a
			// missing name creates one, typed by the value's runtime type, so value must then be
			// non-null.
			var p = b.GetProperty(name);

			if (p is null)
				p = b.AddProperty(value.GetType(), name, value);

			return p;
		}

		public static IProperty GetOrCreateProperty(
					this IPropertyBag b,
					Type valueType,
					string propertyName,
					object value = null)
		{
			var p = b.GetProperty(propertyName);
			if (p is null)
				p = b.AddProperty(valueType, propertyName, value);

			return p;
		}

		public static Property<T> GetOrCreateProperty<T>(
					this IPropertyBag b,
					string propertyName,
					object value = null)
		{
			return (Property<T>)b.GetOrCreateProperty(typeof(T), propertyName, value);
		}


		public static IProperty SetOrCreateProperty(
					this IPropertyBag b,
					Type valueType,
					string propertyName,
					object propertyValue,
					ChangedSource changedSource = ChangedSource.UNSPECIFIED)
		{
			// Creates the property empty and then assigns through Set, so a new property also
			// receives the value with the given ChangedSource.
			var p = b.GetOrCreateProperty(valueType, propertyName);
			p.Set(propertyValue, changedSource);
			return p;
		}

		public static IProperty SetOrCreateProperty(
					this IPropertyBag b,
					string propertyName,
					object propertyValue,
					ChangedSource changedSource = ChangedSource.UNSPECIFIED)
		{
			// The runtime type of propertyValue picks the property type, so null is not accepted
			// here; the generic overload takes its type from T instead.
			return b.SetOrCreateProperty(propertyValue.GetType(), propertyName, propertyValue, changedSource);
		}

		public static IProperty<T> SetOrCreateProperty<T>(
					this IPropertyBag b,
					string propertyName,
					T propertyValue = default,
					ChangedSource changedSource = ChangedSource.UNSPECIFIED)
		{
			return (IProperty<T>)b.SetOrCreateProperty(typeof(T), propertyName, propertyValue, changedSource);
		}

		public static IProperty SetOrAddProperty(this IPropertyBag b, IProperty p, ChangedSource changedSource = ChangedSource.UNSPECIFIED)
		{
			// When the name already exists, only p's value is copied over and p itself is not
			// added; the returned property is always the one the bag holds.
			var existingProperty = b.GetProperty(p.Name);
			if (existingProperty is not null)
			{
				existingProperty.Set(p.Value, changedSource);
				return existingProperty;
			}
			else
			{
				b.AddProperty(p);
				return p;
			}
		}

		public static IProperty SetOrCreatePropertyFrom(this IPropertyBag b, IProperty sourceProperty, ChangedSource changedSource = ChangedSource.UNSPECIFIED)
		{
			var targetProperty = b.GetProperty(sourceProperty.Name);

			// An existing target gets the value and the source's Meta but keeps its own
			// Attributes; a new target takes Attributes and Meta from the source, and its value is
			// set last.
			if (targetProperty is not null) // Propery already exists -> just set its value
			{
				targetProperty.Set(sourceProperty.Value, changedSource);
				targetProperty.Meta = sourceProperty.Meta;
			}
			else
			{
				targetProperty = b.GetOrCreateProperty(sourceProperty.ValueType, sourceProperty.Name);

				targetProperty.Attributes = sourceProperty.Attributes;
				targetProperty.Meta = sourceProperty.Meta;
				targetProperty.Attributes = sourceProperty.Attributes;
				targetProperty.Set(sourceProperty.Value, changedSource);
			}

			return targetProperty;
		}
	}
}
