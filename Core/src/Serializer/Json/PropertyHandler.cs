/*
 * Serializes a single IProperty as a JSON object holding its ValueType, an optional Value and one
 * entry per attribute, keyed by the attribute's type name. Reading rebuilds a Property<T> closed
 * over the stored value type, so ValueType must come first. Every later key is resolved as a type
 * name and must name an Attribute type.
 */
using Core.Ext;
using Core.Reflection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Core.Serializer.Json
{
    class PropertyHandler : IJSerializerHandler
    {
        public List<Type> HandledTypes => new List<Type>(new Type[]
        {
            typeof(IProperty),
            typeof(Property<>)
        });

        public object Read(JSerializer s, Type declaredType)
        {
            s.ExpectToken(JsonToken.StartObject); // start of property
            s.Read(); // go to valuetype property
            if (!s.TryReadProperty<Type>("ValueType", out Type valueType))
                throw new Exception("PropertyHandler::Read: ValueType not found.");

            IProperty p = TypeExt.CreateInstance<IProperty>(typeof(Property<>).MakeGenericType(valueType));

            // Value is optional, matching Write, which omits it when the property is undefined.
            if (s.TryReadProperty(valueType, "Value", out object value))
            {
                p.Value = value;
            }

            while (s.Reader.TokenType != JsonToken.EndObject)
            {
                s.ExpectToken(JsonToken.PropertyName);
                // Keys are resolved through TypeUtils, so the attribute type must be known to
                // BuiltinTypes or a module.
                var propertyType = TypeUtilsExt.TypeFromPretty(s.Reader.Value as string);
                if (propertyType == null || !typeof(Attribute).IsAssignableFrom(propertyType))
                    throw new Exception($"PropertyHandler::Read: {s.Reader.Value} is not an attribute type.");
                s.Reader.Read();
                Attribute a = s.ReadObject(propertyType) as Attribute;
                p.Attributes.Add(a);
            }
            s.ExpectToken(JsonToken.EndObject);
            s.Read(); // consume EndObject

            return p;
        }

        public void Write(JSerializer s, Type declaredType, object o)
        {
            IProperty p = (IProperty)o;
            s.Writer.WriteStartObject();

            s.Writer.WritePropertyName("ValueType");
            s.WriteObject(typeof(Type), p.ValueType);

            if (!p.IsUndefined)
            {
                s.Writer.WritePropertyName("Value");
                s.WriteObject(p.ValueType, p.Value);
            }

            if (p.Attributes.Count > 0)
            {
                // Attribute classes marked SerializerIgnore are left out, so Read never sees them.
                foreach (var a in p.Attributes.Items.Where(a => a.GetType().GetCustomAttribute<SerializerIgnore>() == null))
                {
                    // The key is the attribute's short type name, which Read turns back into a
                    // type through TypeFromPretty.
                    s.Writer.WritePropertyName(a.GetType().Name);
                    s.WriteObject(a);
                }
            }

            s.Writer.WriteEndObject();
        }
    }
}
