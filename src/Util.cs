/*
 * Provides extension helpers over sequences and types. map, interleave and the zipWith pair are
 * lazy iterators, while exists, reduce, each and combine consume their input eagerly. concat is
 * built on reduce, and prettify chains map, interleave and concat to print generic type names.
 * waitEvent blocks the caller until a registered callback fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Concat
{
    // general sequence helpers, somewhat specific to Concat
    internal static class Util
    {
        /// <summary>
        /// Deferred: convert runs only as the result is enumerated, and again on each new
        /// enumeration.
        /// </summary>
        public static IEnumerable<U> map<T, U>(this IEnumerable<T> values, Func<T, U> convert)
        {
            foreach (var v in values)
            {
                yield return convert(v);
            }
        }
        public static bool exists<T>(this IEnumerable<T> values, Predicate<T> find)
        {
            foreach (var v in values) { if (find(v)) { return true; } }
            return false;
        }
        /// <summary>
        /// The first element goes through begin and the rest through fold, so ["a","b","c"] under
        /// concat gives ("a"+"b")+"c". An empty sequence returns default(U), so concat of no
        /// strings gives null.
        /// </summary>
        public static U reduce<T, U>(this IEnumerable<T> values, Func<T, U> begin, Func<U, T, U> fold)
        {
            bool first = true;
            U ret = default(U);
            foreach (var v in values)
            {
                if (first)
                {
                    ret = begin(v);
                    first = false;
                } else ret = fold(ret, v);
            }
            return ret;
        }
        public static T reduce<T>(this IEnumerable<T> values, Func<T, T, T> fold) { return values.reduce(x => x, fold); }
        // specifically for concatenating sequences of strings
        public static string concat(this IEnumerable<string> values) { return values.reduce ((l, r) => l + r); }

        public static void each<T>(this IEnumerable<T> values, Action<T> action)
        {
            foreach (var v in values) { action(v); }
        }
        /// <summary>
        /// For [A, B, C] and ", " this yields A, ", ", B, ", ", C. Empty input yields nothing.
        /// </summary>
        public static IEnumerable<T> interleave<T>(this IEnumerable<T> values, T between)
        {
            // The separator goes before every element but the first.
            bool pastFirst = false;
            foreach (var v in values)
            {
                if (!pastFirst) { pastFirst = true; }
                else yield return between;
                yield return v;
            }
        }

        /// <summary>
        /// Stops when either sequence runs out, so extra items in the longer one are dropped.
        /// </summary>
        public static IEnumerable<Z> zipWith<T, U, Z>(this IEnumerable<T> ts, IEnumerable<U> us, Func<T, U, Z> zip) {
            var tor = ts.GetEnumerator(); var uor = us.GetEnumerator();
                while (tor.MoveNext() && uor.MoveNext())
                    yield return zip (tor.Current, uor.Current);
        }
        public static IEnumerable<Tuple<T, U>> zipWith<T, U>(this IEnumerable<T> ts, IEnumerable<U> us) { return ts.zipWith(us, (T t, U u) => Tuple.Create(t, u)); }

        /// <summary>
        /// Duplicates across sets collapse into one entry. The result is a new set, and the inputs
        /// are left unchanged.
        /// </summary>
        public static HashSet<T> combine<T>(this IEnumerable<HashSet<T>> sets)
        {
            var ret = new HashSet<T>();
            foreach (var set in sets)
            {
                foreach (var v in set) { ret.Add(v); }
            }
            return ret;
        }

        public static string prettify(this Type type) { return type.prettify(new Dictionary<string, string>()); }
        // "pretty-prints" type names, writing generic arguments in brackets and renaming through the given dictionary
        public static string prettify(this Type type, Dictionary<string, string> renaming) {
            string name = type.Name;
            // Generic names carry a backtick and arity, as in List`1. The suffix is cut and the
            // arguments are printed recursively, so Dictionary<string, List<int>> with no renaming
            // gives "Dictionary[String, List[Int32]]".
            if (name.Contains('`'))
            {
                name = name.Remove(name.IndexOf('`'));
                name = rename(name, renaming) + "[" + type.GetGenericArguments().map(gtype => gtype.prettify(renaming)).interleave(", ").concat() + "]";
            }
            else name = rename(name, renaming);
            return name;
        }
        /// <summary>
        /// Names absent from the dictionary pass through unchanged.
        /// </summary>
        private static string rename(string name, Dictionary<string, string> renaming) { return renaming.ContainsKey(name) ? renaming[name] : name; }

        // waits until the event's callback fires
        // this just linearizes stuff over a ManualResetEvent
        public static void waitEvent(this IHasEvent ihe, Action beforeWait)
        {
            // The event starts unsignalled, and the callback is registered before beforeWait runs.
            // A callback that fires during beforeWait still sets it, so WaitOne returns at once.
            // The using declaration disposes the event when the method returns.
            using var mre = new System.Threading.ManualResetEvent(false);
            ihe.addCallback(() => mre.Set());
            beforeWait();
            mre.WaitOne();
        }
    }
}
