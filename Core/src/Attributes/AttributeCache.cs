/*
 * Stores attributes keyed by runtime type, optionally seeded from a reflected member's attributes;
 * Add refuses a second attribute of the same type, and GetOrCreate builds one when it is missing.
 */
using Core.Misc;

namespace Core.Attributes {
    public class AttributeCache : Registry<Attribute> {
        public AttributeCache() : this(null) { }
        public AttributeCache(Reflection.IMember m = null) {
            ReferenceCache = this;

            if (m != null) {
                AddRange(m.Attributes);
            }
        }

        /// <summary>
        /// This hides rather than overrides the base Add, so the one-per-type check runs only when
        /// called through an AttributeCache reference.
        /// </summary>
        public new int Add(Attribute a)
        {
            if (base.Get(a.GetType()).Any())
            {
                return -1; // Attribute already exists
            }

            return base.Add(a);
        }

        public bool HasAttribute<T>() where T : Attribute {
            return this.ContainsKey(typeof(T));
        }

        public T Get<T>() where T : Attribute {
            return GetFirstOrDefault<T>();
        }

        public T GetOrCreate<T>() where T : Attribute, new() {
            var attr = Get<T>();
            if (attr == null) {
                attr = new T();
                this.Add(attr);
            }
            return attr;
        }
    }
}
