/*
 * Reads and writes property bags as JSON objects: an optional $type naming a concrete subtype, an
 * optional Name, then one JSON property per bag property. Reading constructs the bag first so its
 * predefined properties can be filled by value. Any name the bag does not know, or that belongs to
 * a dynamic property, is read as a full serialized IProperty and added. Writing mirrors this and
 * emits $type only when the runtime type differs from the declared one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Core.Extensions;
using Core.Misc.DynamicData;
using Core.Ext;

namespace Core.Serializer.Json
{
    class PropertyBagHandler : IJSerializerHandler
    {
        public List<Type> HandledTypes => new List<Type>(new Type[]
        {
            typeof(PropertyBag),
            typeof(IPropertyBag)
        });

        public object Read(JSerializer s, Type declaredType)
        {
            IPropertyBag o = null;
            Type t = null;

            try
            {
                s.ExpectToken(JsonToken.StartObject); // start of property bag
                s.Read(); // go to name property

                // customizable construction
                if (s.TryReadProperty("$type", out Type customType))
                {
                    // Rejects a named type unless it is both assignable to the declared type and a
                    // property bag.
                    if (customType == null || !declaredType.IsAssignableFrom(customType) || !typeof(IPropertyBag).IsAssignableFrom(customType))
                        throw new Exception($"Type {customType?.Name} is not a property bag of type {declaredType?.Name}.");
                    t = customType;
                }
                else
                    t = declaredType;

                if (typeof(CObject).IsAssignableFrom(t))
                    o = CObject.Create(t);
                else
                    o = TypeExt.CreateInstance<IPropertyBag>(t);

                // Name is recognized only right after $type or at the start, because
                // TryReadProperty looks at the current token alone.
                if (s.TryReadProperty<string>("Name", out string name))
                    o.Name = name;

                // Each iteration leaves the reader on the next property name or on the closing
                // brace.
                while (s.Reader.TokenType != Newtonsoft.Json.JsonToken.EndObject)
                {
                    string propertyName = string.Empty;
                    try
                    { 
                        s.ExpectToken(JsonToken.PropertyName);
                        propertyName = (string)s.Reader.Value;

                        var p = o.GetProperty(propertyName);

                        s.Read(); // skip propertyname token
                        // A known static property keeps its object and only receives a value read
                        // by its ValueType. Unknown or dynamic names get a property read in the
                        // serialized IProperty form, which carries its own ValueType and
                        // attributes.
                        if (p != null && !p.IsDynamic)
                        {
                            p.Value = s.ReadObject(p.ValueType);
                        }
                        else
                        {
                            p = s.ReadObject(typeof(IProperty)) as IProperty;
                            p.Name = propertyName;
                            o.AddProperty(p);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Inner errors carry the property name, and the outer catch adds the bag's
                        // name and type.
                        throw new Exception("Error while parsing property " + propertyName + ".", ex);
                    }
                }
                s.Read(); // consume EndObject
                return o;
            } catch (Exception ex)
            {
                throw new Exception($"Error reading property bag {o?.Name.ToStringSafe()} of type {t?.Name}.", ex);
            }
        }

        public void Write(JSerializer s, Type declaredType, object o)
        {
            IPropertyBag p = o as IPropertyBag;
            Type t = o.GetType();

            s.Writer.WriteStartObject();

            // customizable construction
            if (!t.SafeEquals(declaredType))
            {
                s.Writer.WritePropertyName("$type");
                s.WriteObject(t, t);
            }

            // name
            if (!p.Name.IsNullOrDefault())
            {
                s.Writer.WritePropertyName("Name");
                s.WriteObject(typeof(string), p.Name);
            }

            // properties
            foreach (var pr in p.Properties.Items.Where(p => !p.Attributes.HasAttribute<SerializerIgnore>() && !p.Attributes.HasAttribute<Internal>()))
            {
                // After properties marked SerializerIgnore or Internal are filtered out, dynamic
                // properties are always written in full so Read can recreate them. Static ones are
                // written only when defined, and as a bare value, since the bag supplies their
                // type on reading.
                if (pr.IsDynamic || !pr.IsUndefined)
                {
                    s.Writer.WritePropertyName(pr.Name);
                    if (pr.IsDynamic)
                        s.WriteObject(pr.GetType(), pr);
                    else
                        s.WriteObject(pr.ValueType, pr.Value);
                }
            }

            s.Writer.WriteEndObject();
        }
    }
}
