/*
 * Reflection helpers for Type: default values, type classification, attribute lookup, walks up
 * through base classes and interfaces, walks down through subtypes, instance creation and byte
 * sizes. Default depends on CreateInstance, which in turn uses GetDefaultConstructor, so a value
 * type with a public constructor whose parameters all have defaults gets a constructed instance
 * rather than a zeroed one. The upward walks use breadth-first queues, and Parents removes
 * interfaces reached along more than one path. The downward walks get each level from
 * Reflection.TypeUtils through DirectSubtypes and traverse it with stacks. SizeOf recurses through
 * class members, skipping Internal ones and honouring LengthHint.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Core.Misc;
using Core.Reflection;
using DynamicData;

namespace Core.Ext {
    public static class TypeExt {
        #region GetDefaultValue Methods
        // Dictionary caches pre-created default values for known value types
        static readonly Dictionary<Type, object> m_defaultValues;

        /// <summary>
        /// Boxed defaults for the listed primitives, filled once before first use. Other value
        /// types are built on demand in Default and are not added to this dictionary.
        /// </summary>
        static TypeExt() {
            m_defaultValues = new Dictionary<Type, object>();
            RegisterDefault<bool>();
            RegisterDefault<byte>();
            RegisterDefault<short>();
            RegisterDefault<ushort>();
            RegisterDefault<int>();
            RegisterDefault<uint>();
            RegisterDefault<long>();
            RegisterDefault<ulong>();
            RegisterDefault<float>();
            RegisterDefault<double>();
            //more types can be registered if required
        }
        static void RegisterDefault<T>() {
            // Dictionary.Add throws on a repeated key, so each type can be registered only once.
            m_defaultValues.Add(typeof(T), default(T));
        }

        /// <summary>
        /// True for classes, interfaces and Nullable&lt;T&gt;: int? is true through
        /// GetUnderlyingType, while int is false.
        /// </summary>
        public static bool IsNullable(this Type type)
            => IsReferenceType(type) || Nullable.GetUnderlyingType(type) != null;
        public static bool IsReferenceType(this Type type) {
            return !type.IsValueType;
        }

        /// <summary>
        /// Enums and primitives such as int are excluded, so DateTime, decimal and
        /// Nullable&lt;int&gt; all count as structs.
        /// </summary>
        public static bool IsStruct(this Type type) {
            return type.IsValueType && !type.IsPrimitive && !type.IsEnum;
        }


        /// <summary>
        /// Takes an instance rather than a Type. Null passes only for nullable types, and any other
        /// value goes through an instance check.
        /// </summary>
        public static bool IsAssignableFrom(this Type type, object? value) {
            if (value == null) {
                return type.IsNullable();
            }

            return type.IsInstanceOfType(value);
        }

        public static object Default(this Type type) {
            ArgumentNullException.ThrowIfNull(type, nameof(type));

            // Classes, interfaces and arrays stop here with null. Only value types continue below.
            if (IsReferenceType(type)) return null;

            //choose the explicitly stored default value
            //otherwise create a default one on-demand.

            if (type.IsEnum) {
                // Built from the zero of the underlying type, so an enum over byte gives the value
                // 0 even when no member is named 0.
                var underlyingType = Enum.GetUnderlyingType(type);
                return Enum.ToObject(type, Activator.CreateInstance(underlyingType));
            }
            // A parameterless constructor also passes the All test, because it has no parameters.
            // A struct declaring Point(int x = 1, int y = 2) therefore yields an instance built
            // with 1 and 2, not with zeroes.
            if (!m_defaultValues.TryGetValue(type, out var value)) {
                // CreateInstance goes through GetDefaultConstructor when the type has a suitable
                // public constructor; otherwise Activator yields the zeroed value or null.
                value = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public).Any(c => c.GetParameters().All(p => p.HasDefaultValue))
                    ? CreateInstance<object>(type)
                    : Activator.CreateInstance(type);
            }
            return value;
        }
        #endregion
        #region IsOther

        /// <summary>
        /// Strings count as atomic alongside primitives. Decimal, enums and DateTime do not.
        /// </summary>
        public static bool IsAtomic(this Type t) {
            return t == typeof(string) || t.IsPrimitive;
        }

        /// <summary>
        /// A type counts as a collection when it implements the non-generic ICollection, is
        /// ICollection&lt;T&gt; itself, or implements ICollection&lt;T&gt;.
        /// </summary>
        public static bool IsCollection(this Type type) {
            // List<int> passes the first check. HashSet<int> passes only the third, because it
            // implements ICollection<int> but not the non-generic ICollection.
            return typeof(ICollection).IsAssignableFrom(type)
                   || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ICollection<>))
                   || type.FindGenericInterface(typeof(ICollection<>)) != null;
        }

        /// <summary>
        /// Compares only the open definition, so List&lt;int&gt; matches typeof(List&lt;&gt;) but
        /// not IList&lt;&gt;, which it merely implements.
        /// </summary>
        public static bool IsGenericType(this Type t, Type baseType) {
            if (!t.IsGenericType) {
                return false;
            }

            return t.GetGenericTypeDefinition() == baseType;
        }

        /// <summary>
        /// Inherited attributes are searched too, and the first one found is returned. With
        /// throwOnFail false, a missing attribute yields null.
        /// </summary>
        public static T GetAttribute<T>(this Type t, bool throwOnFail = true) {
            T res = (T)t.GetCustomAttributes(typeof(T), true).FirstOrDefault();
            if (res == null && throwOnFail) {
                throw new Exception($"Attribute of type {typeof(T)} not found on type {t.Name}.");
            }

            return res;
        }
        #endregion
        #region Subtype Finding
        /// <summary>
        /// Asks whether a variable of type T can hold this type, which is the same test as
        /// IsSubtypeOf&lt;T&gt;.
        /// </summary>
        public static bool IsInstanceOfType<T>(this Type type) where T : class {
            return typeof(T).IsAssignableFrom(type);
        }

        public static bool IsSubtypeOf<T>(this Type type) where T : class {
            return type.IsSubtypeOf(typeof(T));
        }
        /// <summary>
        /// True for the type itself and for any interface it implements, so
        /// typeof(List&lt;int&gt;).IsSubtypeOf(typeof(IEnumerable)) is true.
        /// </summary>
        public static bool IsSubtypeOf(this Type type, Type baseType) {
            return baseType.IsAssignableFrom(type);
        }

        /// <summary>
        /// Matches by name suffix, so searching Reader also finds FileReader. The first match in
        /// Subtypes order wins, and null means there is no match.
        /// </summary>
        public static Type FindSubtype(this Type t, string name) {
            return t.Subtypes()
                    .Where(x => {
                                       return x.Name.EndsWith(name);
                               })
                    .FirstOrDefault();
        }

        /// <summary>
        /// Walks the type, its bases and its interfaces until one is exactly IEnumerable&lt;T&gt;,
        /// then returns T. List&lt;string&gt; yields string through its IEnumerable&lt;string&gt;,
        /// while a non-generic ArrayList yields null.
        /// </summary>
        public static Type GetEnumerableType(this Type type) {
            foreach (var intType in type.TypeHierarchy()) {
                var innerType = intType.InnerType();
                if (innerType != null) {
                    return innerType;
                }
            }
            return null;
        }


        /// <summary>
        /// Only a type that is exactly IEnumerable&lt;T&gt; qualifies, so List&lt;T&gt; itself
        /// returns null and callers must walk the hierarchy.
        /// </summary>
        public static Type InnerType(this Type t) {
            if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(IEnumerable<>)) {
                return null;
            }

            return t.GetGenericArguments().Single();
        }

        #endregion
        #region Parents and BaseTypes ... )

        /// <summary>
        /// A class has one base, so the queue never holds more than one type and the walk is a
        /// straight chain up to object.
        /// </summary>
        static IEnumerable<Type> EnumerateParentClasses(this Type t, bool includeThis = false) {
            var queue = new Queue<Type>();

            if (includeThis)
                queue.Enqueue(t);
            else if (t.BaseType != null)
                queue.Enqueue(t.BaseType);

            while (queue.Count > 0) {
                var cur = queue.Dequeue();
                if (cur.BaseType != null)
                    queue.Enqueue(cur.BaseType);

                yield return cur;
            }
        }

        /// <summary>
        /// Breadth-first: the type, then its base and interfaces, then theirs. An interface
        /// reachable from several types is yielded once for each route.
        /// </summary>
        public static IEnumerable<Type> TypeHierarchy(this Type baseType) {
            var q = new Queue<Type>();
            q.Enqueue(baseType);
            while (q.Count > 0) {
                var cur = q.Dequeue();
                if (cur.BaseType != null)
                    q.Enqueue(cur.BaseType);
                q.EnqueueAll(cur.GetInterfaces());
                yield return cur;
            }
        }

        /// <summary>
        /// Distinct keeps the first visit of each type in breadth-first order.
        /// </summary>
        public static IEnumerable<Type> Parents(this Type type, bool includeThis = false) {
            return EnumerateParents(type, includeThis).Distinct();
        }

        public static IEnumerable<Type> ParentClasses(this Type type, bool includeThis = false) {
            return EnumerateParentClasses(type, includeThis).Distinct();
        }

        /// <summary>
        /// Only the interfaces that each class adds beyond its base are queued, and interfaces are
        /// not expanded. A class's GetInterfaces already includes the inherited interfaces, so none
        /// is lost.
        /// </summary>
        static IEnumerable<Type> EnumerateParents(this Type t, bool includeThis = false) {
            var queue = new Queue<Type>();

            // Without includeThis, a type that has no base class, such as an interface or object,
            // yields nothing at all, not even its own interfaces.
            if (includeThis) {
                queue.Enqueue(t);
            }
            else if (t.BaseType != null) {
                if (t.BaseType != null)
                    queue.Enqueue(t.BaseType);

                if (!t.IsInterface)
                    queue.EnqueueAll(GetDirectInterfaces(t));
            }

            while (queue.Count > 0) {
                var cur = queue.Dequeue();
                if (cur.BaseType != null)
                    queue.Enqueue(cur.BaseType);
                if (!cur.IsInterface) {
                    queue.EnqueueAll(GetDirectInterfaces(cur));
                }

                yield return cur;
            }
        }



        /// <summary>
        /// A straight chain of base classes with no interfaces, so there are no duplicates to
        /// remove.
        /// </summary>
        public static IEnumerable<Type> BaseEnumerator(this Type t, bool includeThis = false) {
            for (var cur = includeThis ? t : t.BaseType; cur != null; cur = cur.BaseType)
                yield return cur;
        }

        public static IEnumerable<Type> DirectParents(this Type t) {
            foreach (var iFace in GetDirectInterfaces(t)) {
                yield return iFace;
            }
            if (t.BaseType != null) {
                yield return t.BaseType;
            }
        }

        /// <summary>
        /// A class deriving from List&lt;int&gt; that also implements IDisposable gets just
        /// IDisposable. A type with no base, such as an interface, gets all of its interfaces.
        /// </summary>
        public static IEnumerable<Type> GetDirectInterfaces(this Type t) {
            return t.BaseType == null ? t.GetInterfaces() : t.GetInterfaces().Except(t.BaseType.GetInterfaces());
        }

        #endregion
        #region Persistence Methods
        /// <summary>
        /// Takes the first public constructor, in reflection order, whose parameters are all absent
        /// or defaulted. The returned factory passes each parameter's default, so C(int n = 5) is
        /// called with 5.
        /// </summary>
        public static Func<object> GetDefaultConstructor(this Type type) {
            if (type == null) {
                throw new ArgumentNullException(nameof(type));
            }

            var constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public);

            var constructor = constructors.FirstOrDefault(c => {
                                                                   var parameters = c.GetParameters();
                                                                   return parameters.Length == 0 || parameters.All(p => p.HasDefaultValue);
                                                           });

            if (constructor == null) {
                throw new InvalidOperationException("No parameterless or default-argument constructor found for type " + type.Name + ".");
            }

            // The constructor is looked up once. Each call of the returned delegate creates a new
            // instance.
            return () => {
                       var constructorParams = constructor.GetParameters();

                       if (constructorParams.Length == 0) {
                           return constructor.Invoke(null);
                       }

                       var args = constructorParams.Select(p => p.DefaultValue).ToArray();
                       return constructor.Invoke(args);
                   };
        }

        /// <summary>
        /// Matches only DynamicData's open SourceList&lt;&gt;, not classes derived from it.
        /// </summary>
        public static bool IsSourceList(this Type type) {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(SourceList<>);
        }

        /// <summary>
        /// Scans only the implemented interfaces, not the type itself, so ICollection&lt;int&gt;
        /// given directly is not found here. IsCollection checks that case separately.
        /// </summary>
        public static Type FindGenericInterface(this Type t, Type gen) {
            foreach (var i in t.GetInterfaces()) {
                if (i.IsGenericType && i.GetGenericTypeDefinition() == gen)
                    return i;
            }

            return null;
        }

        /// <summary>
        /// Tests ancestors in Parents order, excluding the type itself, and returns the first match
        /// or null.
        /// </summary>
        public static Type FindParent(this Type t, Predicate<Type> p) {
            return t.Parents()
                    .Where(x => {
                                       return p.Invoke(x);
                               })
                    .FirstOrDefault();
        }


        /// <summary>
        /// Returns all Types that are distant subtypes
        /// of this type
        /// </summary>
        public static IEnumerable<Type> Subtypes(this Type t) {
            // Each type popped pushes its direct subtypes onto both stacks. The result stack is
            // drained afterwards, so output comes in reverse discovery order and never includes t
            // itself.
            var remaining = new Stack<Type>();
            var resultStack = new Stack<Type>();
            remaining.Push(t);
            while (remaining.Count > 0) {
                var subtypes = DirectSubtypes(remaining.Pop());
                remaining.PushAll(subtypes);
                resultStack.PushAll(subtypes);

            }
            while (resultStack.Count > 0) {
                yield return resultStack.Pop();
            }
        }

        public static IEnumerable<Type> Subtypes<T>() {
            return typeof(T).Subtypes();
        }

        public static List<Type> DirectSubtypes<T>() {
            return DirectSubtypes(typeof(T));
        }
        /// <summary>
        /// An unknown type yields a fresh empty list rather than null, so callers can count or
        /// iterate without a check.
        /// </summary>
        public static List<Type> DirectSubtypes(this Type t) {
            if (Reflection.TypeUtils.TryGetSubTypes(t, out List<Type> result))
                return result;

            return new List<Type>();
        }

        /// <summary>
        /// returns all non-abstract end nodes in the
        /// tree of subtypes below this class.
        /// </summary>
        public static IEnumerable<Type> LeafTypes(this Type t) {
            // Depth-first from the direct subtypes. The type t is never yielded, even when it has
            // no subtypes, and an abstract type without subtypes is dropped.
            Stack<Type> stack = new();
            stack.PushAll(t.DirectSubtypes());

            while (stack.Count > 0) {
                Type cur = stack.Pop();
                var subTypes = cur.DirectSubtypes();
                if (subTypes.Count == 0 && !cur.IsAbstract) {
                    yield return cur;

                }
                else
                    stack.PushAll(subTypes);
            }
        }

        /// <summary>
        /// Checks the interfaces before the type itself and takes the first match. IList&lt;int&gt;
        /// yields int, and Dictionary&lt;K,V&gt; yields KeyValuePair&lt;K,V&gt;.
        /// </summary>
        public static Type GetGenericElementType(this Type type) {
            return type.GetInterfaces().Append(type).Where(t => t.IsGenericType
                                                                && (t.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                                                                    || t.GetGenericTypeDefinition() == typeof(ICollection<>)
                                                                    || t.GetGenericTypeDefinition() == typeof(IList<>)))
                                                  .Select(t => t.GetGenericArguments()[0])
                                                  .FirstOrDefault();
        }

        /// <summary>
        /// For a class T returns a parent class such that : Type.BaseType == typeof(T)
        /// or null if T isnt in the parental chain of the Type.
        /// </summary>
        public static Type LeastSpecializedSubtypeOf<T>(this Type me) {
            // The loop starts with me itself, so a type deriving directly from T returns itself.
            // For C : B : A, calling LeastSpecializedSubtypeOf<A> on C returns B.
            for (var cur = me; cur != null; cur = cur.BaseType) {
                if (cur.BaseType == typeof(T))
                    return cur;
            }

            return null;
        }

        /// <summary>
        /// With arguments, Activator picks a matching constructor. Without arguments, the
        /// defaulted-constructor factory is built and called once, and it throws when no such
        /// constructor exists.
        /// </summary>
        public static T CreateInstance<T>(this Type t, params object[] args) where T : class {
            if (args.Length > 0) {
                return (T)Activator.CreateInstance(t, args);
            }
            else {
                return (T)GetDefaultConstructor(t).Invoke();
            }
        }

        /// <summary>
        /// The arguments go straight to Activator, so an empty call on a class needs a public
        /// parameterless constructor.
        /// </summary>
        public static T Instantiate<T>(params object[] args) {
            return (T)Activator.CreateInstance(typeof(T), args);
        }

        /// <summary>
        /// Deferred: instances are created anew on each enumeration, all with the same arguments.
        /// </summary>
        public static IEnumerable<T> Instantiate<T>(this IEnumerable<Type> l, params object[] args) where T : class {
            return l.Select(x => x.CreateInstance<T>(args));
        }
        #endregion

        /// <summary>
        /// Enums use the size of their underlying type, classes add up their non-Internal members
        /// recursively, and every other type goes to Marshal.SizeOf.
        /// </summary>
        public static int SizeOf(this Type t) {
            if (t.IsEnum) {
                return Marshal.SizeOf(t.GetEnumUnderlyingType());
            }

            if (t.IsClass) {
                int size = 0;

                foreach (var imem in t.GetIMembers().Where(i => !i.HasAttribute<Internal>())) {
                    try {
                        // A LengthHint replaces the computed size, so a class with an int member
                        // and a member hinted with length 8 totals 4 + 8 = 12.
                        var lengthHint = imem.GetAttribute<LengthHint>();
                        if (lengthHint != null) {
                            size += lengthHint.Length;
                            continue;
                        }

                        size += imem.ValueType.SizeOf();
                    }
                    catch (Exception ex) {
                        // Nested classes wrap again at each level, so the innermost inner
                        // exception holds the original cause.
                        throw new Exception($"Failed to calculate size of member {imem.Name} in type {t.Name} with value type: {imem.ValueType}.", ex);
                    }
                }

                return size;
            }

            // This is the marshalled size, which can differ from the managed size; bool counts as
            // 4 bytes here.
            return Marshal.SizeOf(t);
        }
    }
}
