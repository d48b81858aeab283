/*
 * Gives CObjects a component registry and a parent-chain search. Components is a lazily created
 * Registry whose DynamicData change stream sets each component's BaseObject when it is added and
 * clears it when it is removed. The static constructor hooks the Created and Disposed streams. On
 * Created it instantiates the component types registered in InjectedComponents for the object's
 * type, adds them and calls Initialize; on Disposed it disposes every component.
 * RegisterComponentInjections fills InjectedComponents from CComponent subtypes that carry Inject.
 */
using Core.Ext;
using Core.Extensions;
using Core.Misc;
using DynamicData;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;

namespace Core
{
	public static partial class CObjectExt
	{
		/// <summary>
		/// Walks Parent links lazily, starting at the direct parent and excluding the object
		/// itself, until a null Parent ends the sequence.
		/// </summary>
		public static IEnumerable<IParentable> Parents(this IParentable o)
		{
			var curParent = o.Parent;
			while(curParent != null)
			{
				yield return curParent;
				curParent = curParent.Parent;
			}
		}

		public static IEnumerable<T> Parents<T>(this IParentable o) where T : IParentable
			=> o.Parents().OfType<T>();

		public static T FindParent<T>(this IParentable o) where T : IParentable
			=> o.Parents().OfType<T>().FirstOrDefault();

		public static IEnumerable<T> FindComponentsInParents<T>(this IParentable o) where T : ICComponent
			=> o.Parents<CObject>().ToComponents<T>();
		
		/// <summary>
		/// Takes the nearest component in the chain, and throws with the given message when no
		/// parent CObject has one.
		/// </summary>
		public static T FindComponentInParents<T>(this IParentable o) where T : ICComponent
			=> o.FindComponentsInParents<T>().FirstOrException<T>($"No component of type {typeof(T)} found in parent hierarchy.");

		public static IEnumerable<T> FindComponentsInParents<T>(this ICComponent o) where T : ICComponent
			=> o.Base<CObject>().FindComponentsInParents<T>();

		public static T FindComponentInParents<T>(this CComponent o) where T : ICComponent
			=> o.Base<CObject>().FindComponentInParents<T>();
	}

	public partial class CObject
	{
		public static Misc.HandlerRegistry<Type> InjectedComponents = new();

		[Aggregate, Internal]
		public Registry<ICComponent> Components
		{
			get
			{
				// Reading Components never yields null; a missing registry is created through the
				// setter so that its subscription is set up as well.
				if (_Components is null)
					Components = new Registry<ICComponent>();

				return _Components;
			} set
			{
				// The old subscription is dropped first so the old registry stops driving
				// BaseObject updates; with true, DynamicData's OnItemRemoved also runs
				// OnComponentRemoved for items still present when that subscription is disposed.
				if (_Components != null)
					CompositeHelper.DisposeAndReset(ref RegistryConnections);

				_Components = value;
				if (_Components is not null)
					_Components.ReferenceCache = this;

				if (_Components is null) 
					return;

				_Components
					.ItemsSource
					.Connect()
					.OnItemAdded(OnComponentAdded)
					.OnItemRemoved(OnComponentRemoved, true)
					.Subscribe()
					.DisposeWith(RegistryConnections);
			}
		}
		Misc.Registry<ICComponent> _Components;

		/// <summary>
		/// A static constructor runs before the first access to Created or Disposed, so these
		/// subscriptions exist before any Setup call can publish.
		/// </summary>
		static CObject()
		{
			Created
				.Subscribe(me =>
				{
					// Distinct drops repeated handler entries before instantiation, so each
					// registered component type is created once per object.
					var components = InjectedComponents
						.GetHandlers(me.GetType(), true)
						.Distinct()
						.Instantiate<CComponent>();

					me.AddComponents(components);
					me.Initialize();
				});

			// Upon disposal, dispose the components as well
			Disposed
				.Subscribe(o =>
				{
					foreach (var component in o.Components.Values())
						component.Dispose();
				});
		}


		/// <summary>
		/// Search the entire assembly for components that are annoteted
		/// to be injected into CObjects.
		/// </summary>
		internal static void RegisterComponentInjections()
		{
			// Registers each Inject-annotated subtype under its Target; a bare [Inject] registers
			// under a null Target.
			typeof(CComponent).Subtypes()
				.Distinct()
				.Where(t => t.HasAttribute<Inject>())
				.ForEach(t => InjectedComponents.Register((t.GetAttribute<Inject>(true)).Target, t));
		}


		public void Initialize()
		{
			foreach (var c in Components.Items)
				c.InitializeComponent();
		}

		/// <summary>
		/// For injection
		/// </summary>
		/// <param name="cs"></param>
		public void AddComponents(IEnumerable<ICComponent> cs)
		{
			foreach (var c in cs)
			{
				Components.Add(c);
				c.BaseObject = this;
			}
		}

		public T AddComponent<T>() where T : class, ICComponent
		{
			var c = typeof(T).CreateInstance<T>();
			AddComponent(c);
			return c;
		}


		public T GetComponent<T>() where T : ICComponent
			=> Components.GetFirstOrDefault<T>();
		
		public ICComponent GetComponent(Type t)
			=> Components.Get(t).Items.FirstOrDefault();

		public IReadOnlyList<T> GetComponents<T>() where T : ICComponent
			=> (IReadOnlyList<T>)Components.Get<T>();
		public ISourceList<ICComponent> GetComponents(Type t)
			=> Components.Get(t);
		
		/// <summary>
		/// Adds a new T, built by CreateInstance without arguments, only when GetComponent finds
		/// none, so repeated calls return the same component.
		/// </summary>
		public T GetOrCreateComponent<T>() where T : class, ICComponent
		{
			var c = GetComponent<T>();
			if (c == null)
				c = AddComponent<T>();

			return c;
		}

		protected void OnComponentAdded(ICComponent c)
		{
			Log.Write("On component added " + c.GetType().Name + ".");

			// Keeps BaseObject pointing to this object for components put into the registry
			// directly rather than through AddComponent.
			c.BaseObject = this;
		}

		protected void OnComponentRemoved(ICComponent c)
			=> c.BaseObject = null;

		public ICComponent AddComponent(ICComponent c)
		{
			Components.Add(c);
			c.BaseObject = this;
			return c;
		}

		public void Remove(ICComponent c)
			=> Components.Remove(c);

		public void RemoveComponent<T>() where T : ICComponent
			=> RemoveComponents(Components.Get<T>().Items);

		public void RemoveComponents(IEnumerable<ICComponent> cs)
		{
			foreach (var c in cs)
				Remove(c);

		}
	}
}
