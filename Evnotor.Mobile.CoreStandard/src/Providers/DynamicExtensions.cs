/*
 * Combines two ExpandoObjects as key/value sequences using LINQ; the results are sequences, not
 * ExpandoObjects.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Evnotor.Mobile.CoreStandard.Providers
{
    public static class DynamicExtensions
    {
        public static dynamic Union(ExpandoObject first, ExpandoObject second)
        {
            return first.Union(second);
        }

        public static dynamic Concat(ExpandoObject first, ExpandoObject second)
        {
            return first.Concat(second);
        }

        public static IDictionary<string, string> UnionToDictionary(ExpandoObject first, ExpandoObject second)
        {
            // Union drops only pairs that are equal in both key and value. A key present in both
            // objects with different values reaches ToDictionary twice and throws
            // ArgumentException.
            return first.Union(second).ToDictionary(nvp => nvp.Key, nvp => nvp.Value.ToString());
        }
    }
}
