/*
 * Supplies extension methods that stand in for the usual query operators on generic and
 * non-generic sequences. Methods written with yield return are lazy: they do no work until the
 * result is enumerated, and they work again on each new enumeration. ToList, ToArray, OrderBy and
 * the methods that return a single value walk the source at once. GroupBy and ToLookup only hand
 * the items, key selector and comparer to the Groups type.
 */
namespace System.Linq {
    internal static class Enumerable {
        public static System.Collections.Generic.IEnumerable<T> AsEnumerable<T>(this System.Collections.Generic.IEnumerable<T> s) {
            return s;
        }

        /// <summary>
        /// The count is compared before it is decremented, so Repeat(x, 3) yields x three times,
        /// and a zero or negative count yields nothing.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> Repeat<T>(T value, int count) {
            while (count-- > 0)
                yield return value;
        }

        /// <summary>
        /// Yields start through start + count - 1, so Range(5, 3) gives 5, 6, 7; a count of zero or
        /// less yields nothing.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<int> Range(int start, int count) {
            for (int i = 0; i < count; i++)
                yield return start + i;
        }

        public static System.Collections.Generic.List<T> ToList<T>(this System.Collections.Generic.IEnumerable<T> items) {
            return new System.Collections.Generic.List<T>(items);
        }

        /// <summary>
        /// Copies through a List first, so the source is enumerated only once.
        /// </summary>
        public static T[] ToArray<T>(this System.Collections.Generic.IEnumerable<T> items) {
            return new System.Collections.Generic.List<T>(items).ToArray();
        }

        /// <summary>
        /// Each element gets an explicit cast when it is reached, so a wrong element type throws
        /// InvalidCastException during enumeration, not when Cast is called.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> Cast<T>(this System.Collections.IEnumerable items) {
            foreach (var v in items)
                yield return (T)v;
        }

        public static System.Collections.Generic.IEnumerable<T> Where<T>(this System.Collections.Generic.IEnumerable<T> items, Func<T, bool> test) {
            foreach (var v in items)
                if (test(v)) yield return v;
        }

        /// <summary>
        /// The index goes up for every element, rejected ones included, so it always matches the
        /// element's position in the source.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> Where<T>(this System.Collections.Generic.IEnumerable<T> items, Func<T, int, bool> test) {
            int i = 0;
            foreach (var v in items)
                if (test(v, i++)) yield return v;
        }

        public static System.Collections.Generic.IEnumerable<U> Select<T, U>(this System.Collections.Generic.IEnumerable<T> items, Func<T, U> transform) {
            foreach (var v in items)
                yield return transform(v);
        }

        public static System.Collections.Generic.IEnumerable<U> SelectMany<T, U>(this System.Collections.Generic.IEnumerable<T> items, Func<T, System.Collections.Generic.IEnumerable<U>> get) {
            foreach (var v in items)
                foreach (var u in get(v))
                    yield return u;
        }

        public static System.Collections.Generic.IEnumerable<T> Concat<T>(this System.Collections.Generic.IEnumerable<T> items, System.Collections.Generic.IEnumerable<T> more) {
            foreach (var v in items) yield return v;
            foreach (var v in more) yield return v;
        }

        /// <summary>
        /// With no test, this returns true for any non-empty sequence. It stops at the first match,
        /// so the rest of the source is never read.
        /// </summary>
        public static bool Any<T>(this System.Collections.Generic.IEnumerable<T> items, Func<T, bool> test = null) {
            foreach (var a in items)
                if (test == null || test(a))
                    return true;
            return false;
        }

        /// <summary>
        /// An empty sequence returns true because no element can fail the test.
        /// </summary>
        public static bool All<T>(this System.Collections.Generic.IEnumerable<T> items, Func<T, bool> test) {
            foreach (var a in items)
                if (!test(a))
                    return false;
            return true;
        }

        /// <summary>
        /// Walks the whole sequence on every call, even when the source could report its own size.
        /// </summary>
        public static int Count<T>(this System.Collections.Generic.IEnumerable<T> items, Func<T, bool> test = null) {
            int c = 0;
            foreach (var a in items)
                if (test == null || test(a))
                    c++;
            return c;
        }

        /// <summary>
        /// Returns default(T), which is null for reference types and zero for numbers, when nothing
        /// matches, where First throws instead.
        /// </summary>
        public static T FirstOrDefault<T>(this System.Collections.Generic.IEnumerable<T> items, Func<T, bool> test) {
            foreach (var a in items)
                if (test(a)) return a;
            return default(T);
        }

        public static T First<T>(this System.Collections.Generic.IEnumerable<T> items, Func<T, bool> test) {
            foreach (var a in items)
                if (test(a)) return a;
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Takes an IList so it can index the last slot directly; an empty list makes the index -1
        /// and the indexer throws.
        /// </summary>
        public static T Last<T>(this System.Collections.Generic.IList<T> items) {
            return items[items.Count - 1];
        }

        public static bool Contains<T>(this System.Collections.Generic.IEnumerable<T> items, T value, System.Collections.Generic.IEqualityComparer<T> c = null) {
            if (c == null) c = System.Collections.Generic.EqualityComparer<T>.Default;
            foreach (var a in items)
                if (c.Equals(a, value))
                    return true;
            return false;
        }

        /// <summary>
        /// The set is created on the first MoveNext, so each enumeration starts empty. The first of
        /// any equal items wins, and source order is kept.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> Distinct<T>(this System.Collections.Generic.IEnumerable<T> items, System.Collections.Generic.IEqualityComparer<T> c = null) {
            var cache = new System.Collections.Generic.HashSet<T>(c);
            foreach (var v in items)
                if (cache.Add(v))
                    yield return v;
        }

        /// <summary>
        /// Each key is computed once and kept in step with an index array. Only the indices are
        /// sorted, and the items are then copied out in that order.
        /// </summary>
        public static System.Collections.Generic.List<T> OrderBy<T, K>(this System.Collections.Generic.IEnumerable<T> items, Func<T, K> key, System.Collections.Generic.IComparer<K> c = null) {
            if (c == null) c = System.Collections.Generic.Comparer<K>.Default;
            var list = new System.Collections.Generic.List<T>(items);
            var keys = new K[list.Count];
            var idx = new int[list.Count];
            for (int i = 0; i < list.Count; i++) {
                keys[i] = key(list[i]);
                idx[i] = i;
            }
            // Array.Sort is not stable, so ties fall back to the original index. For keys [2, 1,
            // 2], the indices sort to [1, 0, 2], and the two equal keys keep their source order.
            Array.Sort(idx, (l, r) => {
                var x = c.Compare(keys[l], keys[r]);
                return x != 0 ? x : l.CompareTo(r);
            });
            var result = new System.Collections.Generic.List<T>(list.Count);
            foreach (var i in idx)
                result.Add(list[i]);
            return result;
        }

        /// <summary>
        /// Passes no comparer, so key equality is decided by whatever default Groups applies to
        /// null.
        /// </summary>
        public static Groups<K, T> ToLookup<T, K>(this System.Collections.Generic.IEnumerable<T> items, Func<T, K> key) {
            return new Groups<K, T>(items, key, null);
        }

        public static Groups<K, T> GroupBy<T, K>(this System.Collections.Generic.IEnumerable<T> items, Func<T, K> key, System.Collections.Generic.IEqualityComparer<K> c = null) {
            return new Groups<K, T>(items, key, c);
        }

        /// <summary>
        /// The counter goes down once per element, so Skip(2) over a, b, c, d yields c, d; an n of
        /// zero or less skips nothing.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> Skip<T>(this System.Collections.Generic.IEnumerable<T> items, int n) {
            foreach (var v in items)
                if (n-- <= 0)
                    yield return v;
        }

        /// <summary>
        /// The checked addition throws OverflowException instead of wrapping; an empty sequence
        /// sums to 0.
        /// </summary>
        public static int Sum<T>(this System.Collections.Generic.IEnumerable<T> items, Func<T, int> key) {
            int sum = 0;
            foreach (var v in items)
                sum = checked(sum + key(v));
            return sum;
        }

        /// <summary>
        /// An empty sequence returns int.MinValue instead of throwing, and Min likewise returns
        /// int.MaxValue.
        /// </summary>
        public static int Max<T>(this System.Collections.Generic.IEnumerable<T> items, Func<T, int> key) {
            int max = int.MinValue;
            foreach (var v in items)
                max = Math.Max(max, key(v));
            return max;
        }

        public static int Min<T>(this System.Collections.Generic.IEnumerable<T> items, Func<T, int> key) {
            int min = int.MaxValue;
            foreach (var v in items)
                min = Math.Min(min, key(v));
            return min;
        }

        /// <summary>
        /// An empty sequence returns double.MinValue, the most negative finite double.
        /// </summary>
        public static double Max(this System.Collections.Generic.IEnumerable<double> items) {
            var max = double.MinValue;
            foreach (var v in items)
                max = Math.Max(max, (double)v);
            return max;
        }

        /// <summary>
        /// The lengths are compared first, so arrays of different sizes never reach the element
        /// loop.
        /// </summary>
        public static bool SequenceEqual<T>(this T[] a, T[] b) {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(a[i], b[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// Take(2) over a, b, c yields a and b. It stops on reaching c, so one extra element is
        /// pulled from the source; an n of zero or less yields nothing.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> Take<T>(this System.Collections.Generic.IEnumerable<T> items, int n) {
            foreach (var v in items) {
                if (n-- <= 0)
                    yield break;
                yield return v;
            }
        }
    }
}
