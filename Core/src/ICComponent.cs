using Core.Misc;

namespace Core
{
    public interface ICComponent {
        string Name { get; }
        /// <summary>
        /// The object this component is attached to.
        /// </summary>
        ICObject BaseObject { get; set; }

        /// <summary>
        /// Retrieves the base ICObject and casts it to the specified type. Use when this component
        /// should only be attached to a specific type of ICObject. 
        /// </summary>
        /// <typeparam name="T">The specific type of ICObject to retrieve.</typeparam>
        /// <returns>The base object cast to type T.</returns>
        T Base<T>() where T : ICObject;

        // Enumerates all components of a specific type
        IEnumerable<T> GetComponents<T>() where T : ICComponent;

        // Retrieves a component of a specific type
        T GetComponent<T>() where T : ICComponent;

        // Adds a new component of specified type
        T AddComponent<T>() where T : class, ICComponent;

        // Adds a collection of components
        void AddComponents(IEnumerable<ICComponent> cs);

        // Adds a single component
        void AddComponent(ICComponent c);

        // Removes all components of a specified type
        void RemoveComponent<T>() where T : ICComponent;

        // Removes a collection of components
        void RemoveComponents(IEnumerable<ICComponent> cs);

        // Removes a single component
        void RemoveComponent(ICComponent c);

        /// <summary>
        /// Called once the component is attached and ready to initialise.
        /// </summary>
        void InitializeComponent();

        void Dispose();
    }
}
