/*
 * Collects small helpers for dictionaries, arrays, comparables, binary readers, stacks and lists.
 * Dictionary and array lookups return a default instead of throwing, Clamp bounds a value, Dump
 * logs a memory buffer as hex, and the Pop and Push helpers let List and LinkedList act as stacks
 * or deques.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Core.Ext
{
    public static class StdExt
    {
        public static TValue? Get<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
            where TKey : notnull
        {
            // A missing key yields default, which cannot be told apart from a stored default
            // value.
            return dict.TryGetValue(key, out var value) ? value : default;
        }

        public static bool TryGetValue<T>(this T[] array, int index, out T value)
        {
            if (index >= 0 && index < array.Length)
            {
                value = array[index];
                return true;
            }

            // The out value is only meaningful when true is returned.
            value = default!;
            return false;
        }

        /// <summary>
        /// For example, 5.Clamp(0, 3) returns 3 and -2.Clamp(0, 3) returns 0; min is checked first.
        /// </summary>
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0) return min;
            if (val.CompareTo(max) > 0) return max;
            return val;
        }

        public static void Dump(this BinaryReader w)
        {
            // The stream must be a MemoryStream, and ToArray dumps its whole content regardless of
            // the reader's position.
            var bytes = (w.BaseStream as MemoryStream)!.ToArray();
            var text = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // Format "X" does not pad, so bytes 0x01 and 0x23 print as "123" with no
                // separator.
                text.Append(bytes[i].ToString("X"));
            }
            Log.Write(text.ToString());
        }

        /// <summary>
        /// Elements are pushed in enumeration order, so the last one ends up on top.
        /// </summary>
        public static void PushAll<T>(this Stack<T> stack, IEnumerable<T> t)
        {
            foreach (var element in t)
                stack.Push(element);
        }
        /// <summary>
        /// Takes from the end of the list, so Push_Back followed by Pop behaves like a stack.
        /// </summary>
        public static T Pop<T>(this List<T> list)
        {
            if (list.Count == 0)
                throw new Exception($"Attempt to pop from empty list");
            T element = list[list.Count-1];
            list.RemoveAt(list.Count-1);
            return element;
        }
        /// <summary>
        /// Inserting at index 0 shifts every existing element.
        /// </summary>
        public static void Push_Front<T>(this List<T> list, T e) => list.Insert(0, e);

        public static void Push_Back<T>(this List<T> list, T e) => list.Add(e);

        /// <summary>
        /// Mirrors the List Pop on a linked list: removes and returns the last node's value.
        /// </summary>
        public static T Pop<T>(this LinkedList<T> list)
        {
            if (list.Count == 0)
                throw new Exception($"Attempt to pop from empty list");
            T element = list.Last!.Value;
            list.RemoveLast();
            return element;
        }

        public static void Push_Front<T>(this LinkedList<T> list, T e) => list.AddFirst(e);

        public static void Push_Back<T>(this LinkedList<T> list, T e) => list.AddLast(e);
    }
}
