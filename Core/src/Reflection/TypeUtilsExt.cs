/*
 * Converts between Type objects and a readable generic notation such as Dictionary<String,
 * List<Int32>>. PrettyName writes that form recursively. TypeFromPretty splits a string into
 * tokens and parses it by recursive descent, resolving each name through TypeUtils.FromShortName
 * and turning generic names into their arity-suffixed definitions before closing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Core.Reflection
{
    public static class TypeUtilsExt
    {
        public static string PrettyName(this Type type)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(type.Name);
            if (type.IsGenericType)
            {
                // Drops the arity suffix from the reflected name before the arguments are
                // appended; for example, List`1 becomes List.
                sb.Remove(sb.Length - 2, 2);
                sb.Append('<');
                for (int i = 0; i < type.GetGenericArguments().Length; i++)
                {
                    var arg = type.GetGenericArguments()[i];
                    sb.Append(arg.PrettyName());
                    if (i < type.GetGenericArguments().Length - 1)
                        sb.Append(", ");
                }
                sb.Append('>');
            }
            return sb.ToString();
        }

        public static IEnumerator<string> Tokenize(this string prettyString)
        {
            // Tokens are angle brackets, the array marker [], commas and identifiers. Whitespace
            // and other characters match nothing and are dropped, so List< Int32 > tokenizes like
            // List<Int32>.
            var matches = Regex.Matches(prettyString, @"(<|>)|(\[\])|([a-zA-Z0-9_]+)|(,)");
            foreach (Match m in matches)
            foreach (Capture c in m.Captures)
                yield return c.Value;
        }

        /// <summary>
        /// Any failure, whether an unknown name or malformed input, yields null.
        /// </summary>
        public static Type? TypeFromPretty(this string prettyName)
        {
            try
            {
                var tokenizer = prettyName.Tokenize();
                // Puts the enumerator on the first token, which ParseType expects as Current.
                tokenizer.MoveNext();
                return ParseType(tokenizer);
            } catch 
            {
                return null;
            }
        }

        /// <summary>
        /// Expects Current on a type name and leaves Current on the token after the parsed type, so
        /// the caller can check for a comma or a closing bracket.
        /// </summary>
        static Type ParseType(IEnumerator<string> tokenizer)
        {
            string name = tokenizer.Current;

            // consume name token
            if (!tokenizer.MoveNext() || tokenizer.Current == "," || tokenizer.Current == ">")
            {
                // End of input, a comma or a closing bracket means a plain name, such as Int32
                // inside List<Int32>.
                return TypeUtils.FromShortName(name);
            }

            if (tokenizer.Current == "[]")
            {
                tokenizer.MoveNext();
                // Byte[] resolves Byte through BuiltinTypes and then makes byte[].
                return TypeUtils.FromShortName(name).MakeArrayType();
            }

            // Consume < token
            tokenizer.MoveNext();

            List<Type> genericTypes = new List<Type>();
            while (true)
            {
                Type genericType = ParseType(tokenizer);
                genericTypes.Add(genericType);

                if (tokenizer.Current == ">")
                {
                    tokenizer.MoveNext();
                    break;
                }
                else if (tokenizer.Current == ",")
                {
                    tokenizer.MoveNext();
                }
                else
                {
                    throw new Exception("Invalid token. Either < or , expected.");
                }
            }

            // Looks up the generic definition by arity; for example, List<Int32> resolves the name
            // List`1 and closes it over int.
            return TypeUtils.FromShortName(name + "`" + genericTypes.Count).MakeGenericType(genericTypes.ToArray());
        }
    }
}
