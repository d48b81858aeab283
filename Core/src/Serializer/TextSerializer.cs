/*
 * Finds every ITextSerializer implementation when the type is first used and creates a fresh
 * instance of the requested kind on each call; helpers wrap strings in StringReader or
 * StringWriter.
 */
using Core.Ext;
using Core.Misc;
using Core.Misc.DynamicData;
using Core.Reflection;
using Core.Serializer.Json;

namespace Core.Serializer
{
    public static class TextSerializer
    {
        static Registry<ITextSerializer> Registry;

        static TextSerializer()
        {
            Registry = new();
            // The registered instances are only used to look up a type; callers never get them.
            Registry.AddRange(typeof(ITextSerializer).LeafTypes().Distinct().Instantiate<ITextSerializer>());
        }

        public static T Get<T>() where T : class, ITextSerializer
        {
            // Throws the message when nothing is registered for T, and otherwise builds a new
            // object of the first match's type.
            return Registry.Get<T>().Items.FirstOrException($"No serializer implementation found for interface {typeof(T)}.")
                .GetType().CreateInstance<T>();
        }

        public static void Write<T>(
            TextWriter w, object o) where T : class, ITextSerializer
        {
            var s = Get<T>();
            // Passes the runtime type of o as the declared type.
            s.Write(w, o.GetType(), o);
        }

        public static string WriteToString<SerType, ObjType>(ObjType o)
            where SerType : class, ITextSerializer
        {
            using (var w = new StringWriter())
            {
                var s = Get<SerType>();
                s.Write(w, o);
                return w.ToString();
            }
        }

        public static ObjType Read<SerType, ObjType>(string s)
            where SerType : class, ITextSerializer
        {
            using var r = new StringReader(s);
            var ser = Get<SerType>();
            return ser.Read<ObjType>(r);
        }

        public static object? Read<SerType>(TextReader r, Type declType) where SerType : class, ITextSerializer =>
            Get<SerType>()
                .Read(r, declType, false);

        public static DeclType Read<SerType, DeclType>(TextReader r) where SerType : class, ITextSerializer =>
            Get<SerType>().Read<DeclType>(r);
    }
}
