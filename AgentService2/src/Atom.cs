/*
 * Keeps a shared reference that is replaced by compare-and-swap, along with helpers that build a
 * new array, list, dictionary or read-only collection from an old one instead of editing it. A
 * caller gives Swap a transform, often built from these helpers. Swap reads the current value,
 * computes a replacement, and installs it only if no other thread replaced the reference in the
 * meantime, retrying otherwise. Because a losing attempt's result is discarded, the transform must
 * leave its input untouched, which the copy-returning helpers respect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using AgentCommon;

namespace AgentService2
{
    public static class Atom //atomically update a reference with data in unpredictable order. The winning change should be last...
    {
        //reference to an object that is read atomically and set via change (read,transform->new read)
        public static Atom<T> Create<T>(T initial) where T : class
        {
            return new Atom<T>(initial);
        }

        /// <summary>
        /// Runs Swap with Extensions.CloneWith as the transform and fn as its argument, and returns
        /// whichever value Swap finally installs. Since Swap may retry, fn can be invoked more than
        /// once.
        /// </summary>
        public static T CloneSwap<T>(this Atom<T> atom, Action<T> fn) where T : class, ICloneable
        {
            return atom.Swap<Action<T>>(Extensions.CloneWith<T>, fn);
        }

        public static T[] ArrayAppend<T>(T[] arr, T item)
        {
            return arr.Push(item);
        }

        public static T[] ArrayRemove<T>(T[] arr, T item)
        {
            // Only the first occurrence is removed, and the original array is returned when item
            // is absent. For [a,b,c] removing b, i is 1: the first copy takes a, and the second
            // copies arr.Length-(i+1)=1 element from index 2 into index 1, giving [a,c].
            var i = Array.IndexOf(arr, item);
            if (i < 0)
                return arr;
            var trimmedArray = new T[arr.Length - 1];
            Array.Copy(arr, trimmedArray, i);
            Array.Copy(arr, i + 1, trimmedArray, i, arr.Length - (i + 1));
            return trimmedArray;
        }

        public static T[] ArrayReplaceIndex<T>(T[] arr, int idx, T newItem)
        {
            // Copies before writing so the input array, which other threads may still be reading,
            // stays unmodified. An idx outside the array throws.
            var newArr = new T[arr.Length];
            Array.Copy(arr, newArr, arr.Length);
            newArr[idx] = newItem;
            return newArr;
        }
        public static T[] ArrayReplace<T>(T[] arr, T oldItem, T newItem)
        {
            var i = Array.IndexOf(arr, oldItem);
            if (i < 0)
                return arr;

            return ArrayReplaceIndex(arr, i, newItem);
        }
        //update or append... upsert
        public static T[] ArrayReplaceOrAddBy<T>(T[] arr, Predicate<T> pred, T newItem)
        {
            // Replaces the first element matching pred. When none matches, newItem goes at the end
            // of a one-longer array. Either way a fresh array is returned.
            var i = Array.FindIndex(arr, pred);
            T[] newArr;
            if (i >= 0)
            {
                newArr = new T[arr.Length];
                Array.Copy(arr, newArr, arr.Length);
                newArr[i] = newItem;
            }
            else
            {
                newArr = new T[arr.Length + 1];
                Array.Copy(arr, newArr, arr.Length);
                newArr[arr.Length] = newItem;
            }
            return newArr;
        }
        public static T[] ArrayRemoveAll<T>(T[] arr, Predicate<T> pred)
        {
            // Returns the same array when nothing matches, which saves an allocation.
            if (!Array.Exists(arr, pred))
                return arr;
            return Array.FindAll(arr, x => !pred(x));
        }

        public static Dictionary<TKey, TValue> DictionarySet<TKey, TValue>(Dictionary<TKey, TValue> dict, TKey key, TValue val)
        {
            // Each dictionary and list helper copies first and changes only the copy.
            var newDict= new Dictionary<TKey, TValue>(dict);
            newDict[key] = val;
            return newDict;
        }
        public static Dictionary<TKey, TValue> DictionaryRemove<TKey, TValue>(Dictionary<TKey, TValue> dict, TKey key)
        {
            var newDict = new Dictionary<TKey, TValue>(dict);
            newDict.Remove(key);
            return newDict;
        }

        public static List<T> ListAppend<T>(List<T> list, T item)
        {
            return new List<T>(list) { item };
        }
        /// <summary>
        /// Removes every element matching pred, whereas the overload below removes only the first
        /// equal item.
        /// </summary>
        public static List<T> ListRemove<T>(List<T> list, Predicate<T> pred)
        {
            var newList = new List<T>(list);
            newList.RemoveAll(pred);
            return newList;
        }
        public static List<T> ListRemove<T>(List<T> list, T item)
        {
            var newList = new List<T>(list);
            newList.Remove(item);
            return newList;
        }

        public static ReadOnlyCollection<T> AddReadOnly<T>(this ReadOnlyCollection<T> coll, T item)
        {
            var list = coll.ToList();
            list.Add(item);
            return list.AsReadOnly();
        }
        public static ReadOnlyCollection<T> RemoveReadOnly<T>(this ReadOnlyCollection<T> coll, T item)
        {
            var list = coll.ToList();
            list.Remove(item);
            return list.AsReadOnly();
        }
    }

    /// <summary>
    /// Holds a reference that is replaced only by Swap, which retries until its compare-exchange
    /// wins, so fn may run more than once and must not change the value it is handed.
    /// </summary>
    public sealed class Atom<T> where T : class
    {
        private T value;

        public Atom(T initial)
        {
            value = initial;
        }

        public T Swap<TArg>(Func<T, TArg, T> fn, TArg arg)
        {
            while (true)
            {
                // Volatile.Read fetches the latest published value. CompareExchange then installs
                // next only if value still refers to current; otherwise the loop rereads and
                // recomputes.
                var current = Volatile.Read(ref value);
                var next = fn(current, arg);
                if (Interlocked.CompareExchange(ref value, next, current) == current)
                    return next;
            }
        }
    }
}
