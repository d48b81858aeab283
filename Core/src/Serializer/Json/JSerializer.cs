/*
 * Serializes object graphs to and from JSON with Newtonsoft's streaming reader and writer, and
 * passes every non-atomic type to a handler chosen by type. Handlers call back into the same
 * instance through Read, ReadObject, ReadProperty, TryReadProperty and WriteObject, so they share
 * the current Reader or Writer and its position. A value is read starting on its first token and
 * leaves the reader on the token after it. Custom handlers in the Configuration take precedence
 * over built-in ones, and an optional document wrapper stores an AppVersion next to the Data.
 */
using Core;
using Core.Ext;
using Core.Misc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Core.Serializer.Json
{
    public class JSerializer : IJson, ITextSerializer
    {
        /// <summary>
        /// Static, so it is shared by all instances; the constructor fills it from
        /// BuiltinHandlerList.
        /// </summary>
        protected static HandlerRegistry<IJSerializerHandler> BuiltinHandlers = new HandlerRegistry<IJSerializerHandler>();

        protected static List<IJSerializerHandler> BuiltinHandlerList = new List<IJSerializerHandler>() {
            new ISerializeAsValueHandler(),
            new EnumHandler(),
            new VersionHandler(),
            new PropertyBagHandler(),
            new SourceListHandler(),
            new SourceCacheHandler(),
            new IListHandler(),
            new DictionaryHandler(),
            new PhysicalAddressHandler(),
            new DateTimeHandler(),
            new IPAddressHandler(),
            new IPEndPointHandler(),
            new ObjectHandler(),
            new TypeHandler(),
            new PropertyHandler()
        };

        /// <summary>
        /// Per-instance handlers that GetHandler consults before the built-in registry.
        /// </summary>
        public class Configuration
        {
            public HandlerRegistry<IJSerializerHandler> CustomHandlers = new HandlerRegistry<IJSerializerHandler>();
            
            public Configuration()
            {
            }

            public Configuration(IEnumerable<IJSerializerHandler> handlers)
            {
                Register(handlers);
            }

            public void Register(IEnumerable<IJSerializerHandler> handlers)
            {
                handlers.ForEach(h => Register(h));
            }

            public void Register(IJSerializerHandler handler)
            {
                CustomHandlers.Register(handler.HandledTypes, handler);
            }
        }

        protected Configuration _Configuration = null;
        /// <summary>
        /// Reader state for the current Read call. Each Read replaces it, so one instance should
        /// not read two documents at once.
        /// </summary>
        public TextReader TextReader;
        public JsonTextReader Reader;
        public JsonTextWriter Writer;
        /// <summary>
        /// Set only when a document is read with versioning; otherwise it keeps its earlier value.
        /// </summary>
        public Version ParsedDocumentVersion;

        public JSerializer() : this(null) { }

        public JSerializer(Configuration c = null)
        {
            if (c == null)
            {
                _Configuration = new Configuration();
            }
            else
            {
                _Configuration = c;
            }
            BuiltinHandlerList.ForEach((IJSerializerHandler h) => { BuiltinHandlers.Register(h.HandledTypes, h); });
        }

        public void RegisterHandler(IJSerializerHandler h)
        {
            _Configuration.CustomHandlers.Register(h.HandledTypes, h);
        }

        public IJSerializerHandler GetHandler<T>()
        {
             return GetHandler(typeof(T));
        }

        /// <summary>
        /// Arrays always use ArrayHandler, even when a custom handler is registered for the array
        /// type.
        /// </summary>
        public IJSerializerHandler GetHandler(Type t)
        {
            if (t.IsArray)
                return ArrayHandler.Instance;

            IJSerializerHandler user;
            if (_Configuration.CustomHandlers.TryGetHandler(t, out user))
            {
                return user;
            }
            else
            {
                return BuiltinHandlers.GetHandler(t, true);
            }
        }

        public void Write<T>(TextWriter w, T obj, Version version = null, bool circularReferences = false)
        {
            Write(w, typeof(T), obj, version, circularReferences);
        }

        /// <summary>
        /// Creates a fresh indented writer over w on each call, so Writer always refers to the
        /// latest output.
        /// </summary>
        public void Write(TextWriter w, Type declaredType, object obj, Version version = null, bool circularReferences = true)
        {
            Writer = new JsonTextWriter(w);
            Writer.Formatting = Formatting.Indented;

            if (version != null)
                WriteDocument(declaredType, obj, version);
            else
                WriteObject(declaredType, obj);
        }

        /// <summary>
        /// Produces an object with AppVersion followed by Data, the shape ReadDocument expects when
        /// useVersioning is set.
        /// </summary>
        protected void WriteDocument(Type declaredType, object obj, Version version)
        {
            Writer.WriteStartObject();

            Writer.WritePropertyName("AppVersion");
            WriteObject(typeof(Version), version);
            Writer.WritePropertyName("Data");

            WriteObject(declaredType, obj);
            Writer.WriteEndObject();
        }

        public T Read<T>(TextReader r, bool useVersioning = false)
        {
            return (T)Read(r, typeof(T), useVersioning);
        }

        public object Read(TextReader r, Type declaredType, bool useVersioning = false)
        {
            TextReader = r;
            Reader = new JsonTextReader(r);
            // Moves onto the first token, because ReadObject and the handlers start from the
            // current token.
            Read();
            return ReadDocument(declaredType, useVersioning);
        }

        public object ReadDocument(Type declaredType, bool useVersioning)
        {
            object o = null;

            if (useVersioning)
            {
                // A versioned document must be an object whose first property is AppVersion and
                // whose second is Data; any other order throws ReadException.
                ExpectToken(JsonToken.StartObject);
                Read();

                object oVersion;
                ExpectProperty(typeof(Version), "AppVersion", out oVersion);
                ParsedDocumentVersion = (Version)oVersion;

                ExpectProperty(declaredType, "Data", out o);

                // Leaves the reader on the closing brace rather than past it.
                ExpectToken(JsonToken.EndObject);
            }
            else
            {
                o = ReadObject(declaredType);
            }

            return o;
        }

        /// <summary>
        /// Maps a primitive token to a concrete type, so a value declared as object or an interface
        /// is read as the literal's natural type.
        /// </summary>
        protected Dictionary<JsonToken, Type> _TokenToType = new Dictionary<JsonToken, Type>()
        {
            { JsonToken.Integer, typeof(int) },
            { JsonToken.Float, typeof(float) },
            { JsonToken.String, typeof(string) },
            { JsonToken.Boolean, typeof(bool) },
            { JsonToken.Date, typeof(DateTime) },
            { JsonToken.Bytes, typeof(byte[]) }
        };

        public bool Read()
        {
            return Reader.Read();
        }

        /// <summary>
        /// Checks without advancing; the current token stays for the caller to consume.
        /// </summary>
        public void ExpectToken(JsonToken token, object value = null)
        {
            if (!Reader.TokenType.Equals(token))
                throw new ReadException(Reader, String.Format("Expected token type {0}. Actual token is {1}.", token, Reader.TokenType));

            if (value != null)
            {
                ExpectValue(value);
            }
        }

        /// <summary>
        /// Uses Equals on the reader's value, so the types must match as well. Newtonsoft reports
        /// integer tokens as long, for example.
        /// </summary>
        public void ExpectValue(object value)
        {
            if (!Reader.Value.Equals(value))
                throw new ReadException(Reader, String.Format("Expected token with value {0}, but value was {1}.", value, Reader.Value));
        }

        public void ExpectProperty<T>(string propertyName, out T value)
        {
            string pName;
            object pValue;
            ReadProperty(typeof(T), out pName, out pValue);

            if (!pName.Equals(propertyName))
                throw new ReadException(Reader, String.Format("Property name {0} expected. Was {1}.", propertyName, pName));

            value = (T)pValue;
        }

        public void ExpectProperty(Type t, string propertyName, out object value)
        {
            string pName;
            ReadProperty(t, out pName, out value);

            if (pName != propertyName)
                throw new ReadException(Reader, String.Format("Expected property name {0}. Found:{1}.", propertyName, pName));
        }

        public bool TryReadProperty<T>(string propertyName, out T value)
        {
            object v;
            bool result = TryReadProperty(typeof(T), propertyName, out v);
            value = v == null ? default(T) : (T)v;
            return result;
        }

        /// <summary>
        /// Returns false without moving the reader when the current token is not the named
        /// property, so optional properties can be probed in a fixed order.
        /// </summary>
        public bool TryReadProperty(Type t, string propertyName, out object value)
        {
            value = null;

            if (Reader.TokenType != JsonToken.PropertyName)
                return false;

            if (!((string)Reader.Value).Equals(propertyName))
                return false;

            Read(); // its the right property, move one token forward to read out its value.

            value = ReadObject(t);

            return true;
        }

        /// <summary>
        /// Accepts any property name and returns it; ExpectProperty checks the name afterwards.
        /// </summary>
        public void ReadProperty(Type t, out string name, out object value)
        {
            ExpectToken(JsonToken.PropertyName);
            name = (string)Reader.Value;
            Read(); // go to property value
            value = ReadObject(t);
        }

        public T ReadObject<T>()
        {
            return (T)ReadObject(typeof(T));
        }

        public object ReadObject(Type declaredType)
        {
            Type t = declaredType;

            // Narrows the declared type to the token's natural type when assignable. For example,
            // a String token with declared type object is read as string, and an Integer token
            // declared as object becomes int.
            if (_TokenToType.TryGetValue(Reader.TokenType, out Type c) && declaredType.IsAssignableFrom(c))
            {
                t = c;
            }

            // An atomic value is one token, so this branch advances past it itself; handlers
            // advance past what they read.
            if ((t.IsAtomic()))
            {
                object o = Misc.ExConvert.ChangeType(Reader.Value, t);
                Reader.Read();
                return o;
            }
            else
            {
                return GetHandler(t).Read(this, t);
            }
        }

        public void WriteObject(Type declaredType, object o)
        {
            // Dispatches on the runtime type, so a subclass gets its own handler. A null object
            // falls back to the declared type. The declared type is still passed on so handlers
            // can tell when the two differ.
            Type t = o?.GetType() ?? declaredType;

            if (t.IsAtomic())
            {
                // Atomic values are written as JSON strings; the integer 5, for instance, becomes
                // "5". ReadObject converts them back by declared type through ExConvert.
                Writer.WriteValue(Convert.ChangeType(o, typeof(string)));
            }
            else
            {
                var handler = GetHandler(t);
                if (handler != null)
                {
                    handler.Write(this, declaredType, o);
                }
                else
                {
                    throw new Exception($"WriteObject: Could not find handler for type {t}.");
                }
            }
        }

        /// <summary>
        /// The runtime type is used as the declared type, so handlers such as PropertyBagHandler
        /// see no difference and write no $type.
        /// </summary>
        public void WriteObject(object o)
        {
            WriteObject(o.GetType(), o);
        }
    }
}
