/*
 * A CObject is a property bag whose five built-in entries (Archetype, Parent, MessageBus,
 * IsExpanded and IsArchetype) are added as Internal properties in every constructor and exposed
 * through CLR wrappers that read and write those entries. The static Create methods build an
 * instance by reflection and then call Setup, which publishes the object on the shared Created
 * stream. Dispose detaches the object from a container parent, disposes the bag and publishes on
 * Disposed. Messages passed to ReceiveMessage go to the object's own MessageBus, and the static
 * archetype registry, directory and serializer settings declared here back the archetype methods.
 */
using Core;
using Core.Attributes;
using Core.Avalonia;
using Core.Ext;
using Core.Misc;
using Core.Misc.DynamicData;
using Core.Serializer.Json;
using Newtonsoft.Json;
using ReactiveUI;
using MessageBus = Core.Misc.MessageBus;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Core
{
	public partial class CObject : PropertyBag, ICObject
	{

		/// <summary>
		/// Static streams shared by every CObject: Created is pushed by Setup after a factory
		/// Create call, and Disposed at the end of Dispose. The static constructor in the
		/// components part subscribes to both, to inject and initialize components and later to
		/// dispose them.
		/// </summary>
		public static Subject<CObject> Created = new();
		public static Subject<CObject> Disposed = new();


		/// <summary>
		/// Backing entries for the CLR wrappers below; each constructor assigns all five through
		/// AddCompileTimeProperty, so the wrappers go through the bag rather than separate fields.
		/// </summary>
		[Internal]
        public IProperty<CObject> ArchetypeProperty;
        [Internal]
        public IProperty<bool> IsArchetypeProperty;
        [Internal]
        public IProperty<bool> IsExpandedProperty;
		[Internal]
		public IProperty<MessageBus> MessageBusProperty;
		[Internal]
		public  IProperty<IParentable> ParentProperty;

		/// <summary>
		/// Looked up on every read as the first ViewModel component, so it follows additions to and
		/// removals from Components.
		/// </summary>
		[Internal]
		public ViewModel ViewModel
			=> this.GetComponent<ViewModel>();

		[Internal, Core.Serializer.SerializerIgnore]
		public CObject Archetype
		{
			get => ArchetypeProperty.Value;
			set => ArchetypeProperty.Value = value;
		}

		[Internal]
		public IParentable Parent
		{
			get => ParentProperty.Value;
			set => ParentProperty.Value = value;
		}

		[Internal]
		public MessageBus MessageBus
		{
			get => MessageBusProperty.Value;
			// Only this class can assign it, during initialization; the constructors already give
			// each object its own new MessageBus.
			private init => MessageBusProperty.Value = value;
		}


		/// <summary>
		/// Calls the base constructor directly and adds the same five properties as the prototype
		/// constructor, so each name is added once.
		/// </summary>
		public CObject()
			: base(null, "")
		{
			ArchetypeProperty = this.AddCompileTimeProperty<CObject>("Archetype", null);
			ArchetypeProperty.AddAttribute(new Internal());
			ArchetypeProperty.AddAttribute(new Core.Serializer.SerializerIgnore());

			ParentProperty = this.AddCompileTimeProperty<IParentable>("Parent", null);
			ParentProperty.AddAttribute(new Internal());

			// Each CObject gets its own MessageBus instance, so ReceiveMessage only reaches
			// subscribers of this object's bus.
			MessageBusProperty = this.AddCompileTimeProperty<MessageBus>("MessageBus", new MessageBus());
			MessageBusProperty.AddAttribute(new Internal());

			// Defaults: IsExpanded starts true and IsArchetype false; RegisterAsArchetype sets the
			// latter to true.
			IsExpandedProperty = this.AddCompileTimeProperty<bool>("IsExpanded", true);
			IsExpandedProperty.AddAttribute(new Internal());

			IsArchetypeProperty = this.AddCompileTimeProperty<bool>("IsArchetype", false);
			IsArchetypeProperty.AddAttribute(new Internal());
		}

		public CObject(string name)
			: base(null, name)
		{
			ArchetypeProperty = this.AddCompileTimeProperty<CObject>("Archetype", null);
			ArchetypeProperty.AddAttribute(new Internal());
			ArchetypeProperty.AddAttribute(new Core.Serializer.SerializerIgnore());

			ParentProperty = this.AddCompileTimeProperty<IParentable>("Parent", null);
			ParentProperty.AddAttribute(new Internal());

			MessageBusProperty = this.AddCompileTimeProperty<MessageBus>("MessageBus", new MessageBus());
			MessageBusProperty.AddAttribute(new Internal());

			IsExpandedProperty = this.AddCompileTimeProperty<bool>("IsExpanded", true);
			IsExpandedProperty.AddAttribute(new Internal());

			IsArchetypeProperty = this.AddCompileTimeProperty<bool>("IsArchetype", false);
			IsArchetypeProperty.AddAttribute(new Internal());
		}

		/// <summary>
		/// Holds the subscription to the current Components registry's change stream; the
		/// Components setter hands it to CompositeHelper.DisposeAndReset before subscribing to a
		/// replacement registry.
		/// </summary>
		CompositeDisposable RegistryConnections = new CompositeDisposable();

		/// <summary>
		/// Passes the prototype on to PropertyBag, then adds the five internal properties exactly
		/// as the other constructors do.
		/// </summary>
		public CObject(IPropertyBag prototype = null, string name = "")
			: base(prototype, name)
		{
			ArchetypeProperty = this.AddCompileTimeProperty<CObject>("Archetype", null);
			ArchetypeProperty.AddAttribute(new Internal());
			ArchetypeProperty.AddAttribute(new Core.Serializer.SerializerIgnore());

			ParentProperty = this.AddCompileTimeProperty<IParentable>("Parent", null);
			ParentProperty.AddAttribute(new Internal());

			MessageBusProperty = this.AddCompileTimeProperty<MessageBus>("MessageBus", new MessageBus());
			MessageBusProperty.AddAttribute(new Internal());

			IsExpandedProperty = this.AddCompileTimeProperty<bool>("IsExpanded", true);
			IsExpandedProperty.AddAttribute(new Internal());

			IsArchetypeProperty = this.AddCompileTimeProperty<bool>("IsArchetype", false);
			IsArchetypeProperty.AddAttribute(new Internal());
		}

		/// <summary>
		/// Shorthand for Create&lt;CObject&gt;; args are passed to CreateInstance to pick a
		/// constructor.
		/// </summary>
		public static CObject Create(params object[] args)
		{
			return Create<CObject>(args);
		}

		/// <summary>
		/// Unlike calling a constructor directly, the Create methods call Setup, which fires
		/// Created and so triggers component injection and Initialize; an object built with new
		/// gets neither.
		/// </summary>
		public static CObject Create(Type t, params object[] args)
		{
			var o = t.CreateInstance<CObject>(args);
			o.Setup();
			return o;
		}

		public static T Create<T>(params object[] args) where T : CObject
		{
			var o = typeof(T).CreateInstance<T>(args);
			o.Setup();
			return o;
		}

		public void ReceiveMessage(object message)
		{
			MessageBus.Publish(message);
		}

		public async Task ReceiveMessageAsync(object message, CancellationToken c = default)
		{
			await MessageBus.PublishAsync(message, c);
		}

		protected void Setup()
			=> Created.OnNext(this);

		/// <summary>
		/// The order matters: the object first leaves its DynamicData container, base.Dispose runs
		/// next, and only then is Disposed fired, whose subscriber disposes every component.
		/// </summary>
		public override void Dispose()
		{
			// Is part of a container?
			// Because of DynamicData
			if ((Parent as Misc.DynamicData.IContainer) is Misc.DynamicData.IContainer c)
				c.Remove(this);

			base.Dispose();

			Disposed.OnNext(this);
		}


		/// <summary>
		/// Enumerates the registry's values; Dictionary order is not guaranteed, so registration
		/// order should not be relied on.
		/// </summary>
		public static IEnumerable<CObject> Archetypes
			=> ArchetypeRegistry.Values;


		/// <summary>
		/// Recomputed on each access from ICApplication.Instance, so the application instance must
		/// exist before archetypes are loaded or registered.
		/// </summary>
		static string ArchetypePath => Path.Combine(ICApplication.Instance.AppDirectory, "Archetypes");

		static Dictionary<string, CObject> ArchetypeRegistry = new Dictionary<string, CObject>();

		/// <summary>
		/// Shared by Write and InitArchetypes, so a change here affects both reading and writing of
		/// archetype files.
		/// </summary>
		public static JSerializer.Configuration SerializerConfig = new JSerializer.Configuration();

		[Internal]
		public bool IsExpanded
		{
			get => IsExpandedProperty.Value;
			set => IsExpandedProperty.Value = value;
		}

		[Internal]
		public bool IsArchetype
		{
			get => IsArchetypeProperty.Value;
			set => IsArchetypeProperty.Value = value;
		}
	}


	public static class HandlerRegistryExt
	{
		/// <summary>
		/// Typed wrapper that checks the pair at compile time and maps BaseType to CType, for
		/// example in CObject.InjectedComponents, whose handlers are instantiated when Created
		/// fires.
		/// </summary>
		public static void Register<BaseType, CType>(this HandlerRegistry<Type> registry)
			where BaseType : CObject
				where CType : CComponent
					=> registry.Register(typeof(BaseType), typeof(CType));
	}
}
