/*
 * Extension methods for iterating, bulk-inserting, converting to observable collections and hash
 * sets, building dictionaries where a later key replaces an earlier one, and joining elements into
 * text. The methods share no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Evnotor.Mobile.CoreStandard.Extensions
{
    public static class CollectionsExtensionMethods
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T element in source)
                action(element);
        }

        public static void AddRange<T>(this ICollection<T> target, IEnumerable<T> source)
        {
            foreach (T elem in source)
                target.Add(elem);
        }

        public static void AddRangeToTop<T>(this IList<T> target, IEnumerable<T> source)
        {
            // A non-list source is copied into a list so Count and indexing work. Inserting at
            // increasing indexes keeps the source order at the front: target [x] plus [a,b] gives
            // [a,b,x].
            var sourceAsList = source as IList<T> ?? source.ToList();
            for (int i = 0; i < sourceAsList.Count; i++)
            {
                target.Insert(i, sourceAsList[i]);
            }
        }

        public static ObservableCollection<T> ToObservable<T>(this IEnumerable<T> source)
        {
            // A null source yields null instead of throwing.
            if (source == null)
                return null;

            return new ObservableCollection<T>(source);
        }

        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source)
        {
            if (source == null)
                return null;

            return new HashSet<T>(source);
        }

        public static Dictionary<TK, TV> ToDictionaryOverrideDuplicates<T, TK, TV>(this IEnumerable<T> source, Func<T,TK> keyExtractor, Func<T,TV> valueExtractor)
        {
            // Capacity is preset only when a list gives the count cheaply. Otherwise the
            // dictionary starts empty and grows.
            var dictionary = (source is IList<T>) 
                ? new Dictionary<TK, TV>((source as IList<T>).Count) 
                : new Dictionary<TK, TV>(0);

            foreach (var element in source)
            {
                // The indexer replaces existing keys instead of throwing: keys 1,1 with values a,b
                // give {1:b}.
                dictionary[keyExtractor(element)] = valueExtractor(element);
            }

            return dictionary;
        }

        public static Dictionary<K,T> MergeIntoDictionary<T,K>(this Dictionary<K,T> source, IEnumerable<T> items, Func<T,K> keyExtractor)
        {
            foreach (var item in items)
            {
                // The passed dictionary itself is changed and returned, so calls can be chained.
                source[keyExtractor(item)] = item;
            }

            return source;
        }

        /// <summary>
        /// Each element's ToString is called, so a null element throws.
        /// </summary>
        public static string AsString<T>(this IEnumerable<T> enumerable) => string.Join(",", enumerable.Select(elem => elem.ToString()));
        public static string AsString<T>(this IEnumerable<T> enumerable, string separator) => string.Join(separator, enumerable.Select(elem => elem.ToString()));
        
    }
}
