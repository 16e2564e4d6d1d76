// Stand-in for Xamarin.Android (Java.Lang.Class): the Java class behind a bound .NET type, by name.
using System;

namespace Java.Lang
{
    public sealed class Class
    {
        private Class(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static Class FromType(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            var ns = type.Namespace ?? string.Empty;
            return new Class(ns.Length == 0 ? type.Name : ns.ToLowerInvariant() + "." + type.Name);
        }

        public override string ToString()
        {
            return "class " + Name;
        }
    }
}
