/*
 * Reads, writes and copies members of objects whose types are only known at run time, matching
 * public instance properties by name without regard to case. Writes pass through a converter that
 * adapts the given value to the property's type: strings become enums, and sequences become
 * arrays, string hash sets, generic collections or a generic type whose name starts with ListOrT.
 * Anything else goes to Convert.ChangeType. Nested writes walk a dot-separated path by reading
 * each intermediate property and then set the last one. List copies pick a concrete List<T> for
 * generic interfaces and an ArrayList when nothing else can be built. Dictionary-like objects can
 * be flattened into key/value pairs.
 */
using System.Collections;
using System.Reflection;

namespace BetterSpawnsPlus.Server
{
    public static class BSPReflection
    {
        /// <summary>
        /// Tries each name in order and returns the first matching property's value. A later name
        /// is only tried when no property by an earlier name exists, so a property that exists but
        /// holds null still ends the search with null.
        /// </summary>
        public static object? GetPropertyValue(object? target, params string[] names)
        {
            if (target is null) return null;
            var type = target.GetType();
            foreach (string name in names)
            {
                var p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p is not null) return p.GetValue(target);
            }
            return null;
        }

        /// <summary>
        /// Returns false when the property is missing or read-only, or when conversion could not
        /// adapt the value. A null value is written as null for reference types or as the type's
        /// default for value types, so setting an int property to null stores 0.
        /// </summary>
        public static bool TrySetPropertyValue(object target, string name, object? value)
        {
            var p = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p is null || !p.CanWrite) return false;
            object? converted = ConvertValue(value, p.PropertyType);
            // ConvertValue reports failure by returning null, so a null result for a non-null
            // input means the value could not be adapted.
            if (converted is null && value is not null) return false;
            p.SetValue(target, converted);
            return true;
        }

        public static bool TrySetNestedPropertyValue(object target, string path, object? value)
        {
            // Empty and blank segments are dropped, so "a..b" and " a . b " both resolve to the
            // segments a and b.
            string[] segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (segments.Length == 0) return false;
            object? current = target;
            // Every segment but the last is read as an intermediate object, so
            // "Bots.Difficulty.Level" reads Bots, then Difficulty, and writes Level on that
            // object. A null along the way fails the whole write; nothing is created.
            for (int i = 0; i < segments.Length - 1; i++)
            {
                current = GetPropertyValue(current, segments[i]);
                if (current is null) return false;
            }
            return TrySetPropertyValue(current, segments[^1], value);
        }

        public static IList? GetListProperty(object target, params string[] names)
        {
            var value = GetPropertyValue(target, names);
            // A value that exists but is not an IList gives null, the same as a missing property.
            // Arrays pass this check; a bare IEnumerable does not.
            return value as IList;
        }

        /// <summary>
        /// The copy is shallow and by default has the source's own concrete type. An array source
        /// has no parameterless constructor, so it comes back as an ArrayList.
        /// </summary>
        public static IList CloneList(IList source, Type? targetType = null)
        {
            var resolvedType = targetType ?? source.GetType();
            return CreateListInstance(resolvedType, source);
        }

        public static IList CreateListInstance(Type listType, IEnumerable? seed = null)
        {
            IList? instance = null;
            // A generic interface such as IList<T> cannot be instantiated, so a List of its first
            // type argument is made instead.
            if (listType.IsInterface && listType.IsGenericType)
            {
                var elementType = listType.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                var closed = typeof(List<>).MakeGenericType(elementType);
                instance = (IList)Activator.CreateInstance(closed);
            }
            else if (typeof(IList).IsAssignableFrom(listType) && listType.GetConstructor(Type.EmptyTypes) is not null)
            {
                instance = Activator.CreateInstance(listType) as IList;
            }
            // Any other case, such as a type without a parameterless constructor or one that is
            // not an IList, falls back to an untyped ArrayList. Callers cannot count on getting
            // the requested type.
            if (instance is null)
            {
                instance = new ArrayList();
            }

            if (seed is not null)
            {
                foreach (var item in seed)
                {
                    instance.Add(item);
                }
            }

            return instance;
        }

        /// <summary>
        /// Yields name/value pairs from three shapes of source, tried in order: a non-generic
        /// IDictionary, a sequence of elements with Key and Value properties, and finally the
        /// public non-indexed properties of the object itself.
        /// </summary>
        public static IEnumerable<(string key, object? value)> EnumerateDictionary(object? source)
        {
            if (source is null) yield break;

            if (source is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    // Entries with a null key are skipped, and a key whose ToString gives null
                    // becomes an empty string.
                    if (entry.Key is null) continue;
                    yield return (entry.Key.ToString() ?? string.Empty, entry.Value);
                }
                yield break;
            }

            // Strings are excluded so they are not walked as characters. Elements without a usable
            // Key, whether it is missing, null or empty, are skipped, so a List<int> yields
            // nothing here.
            if (source is IEnumerable enumerable && source.GetType() != typeof(string))
            {
                var found = false;
                foreach (var entry in enumerable)
                {
                    var key = GetPropertyValue(entry, "Key")?.ToString();
                    var value = GetPropertyValue(entry, "Value");
                    if (string.IsNullOrEmpty(key)) continue;
                    found = true;
                    yield return (key, value);
                }
                // Returns only when at least one pair came out. An empty or keyless sequence falls
                // through, and its own properties, such as Count for a list, are listed instead.
                if (found) yield break;
            }

            var type = source.GetType();
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in properties)
            {
                // An indexer needs arguments and GetValue without them would throw, so indexers
                // are skipped.
                if (prop.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                object? value = prop.GetValue(source);
                // Null-valued properties are left out, unlike the two branches above, which keep
                // null values.
                if (value is null) continue;
                yield return (prop.Name, value);
            }
        }

        /// <summary>
        /// Null means failure, except for a null input, which gives null or the default of a value
        /// type. Checks run from narrowest to broadest: direct assignment, string, enum name,
        /// string arrays and hash sets, element-wise rebuilds of other sequences, then
        /// Convert.ChangeType.
        /// </summary>
        private static object? ConvertValue(object? value, Type targetType)
        {
            if (value is null) return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            if (targetType.IsAssignableFrom(value.GetType())) return value;
            if (targetType == typeof(string)) return value.ToString();

            // Enum names match without regard to case. A string that does not parse falls through
            // to Convert.ChangeType.
            if (targetType.IsEnum && value is string e && Enum.TryParse(targetType, e, true, out var parsedEnum))
                return parsedEnum;

            if (targetType.IsArray && targetType.GetElementType() == typeof(string) && value is IEnumerable<string> strArray)
                return strArray.ToArray();

            if (targetType.IsGenericType
                && targetType.GetGenericTypeDefinition() == typeof(HashSet<>)
                && targetType.GetGenericArguments()[0] == typeof(string)
                && value is IEnumerable<string> hs)
                return new HashSet<string>(hs);

            if (value is IEnumerable enumerable && value is not string)
            {
                if (targetType.IsArray)
                {
                    var elementType = targetType.GetElementType();
                    if (elementType != null)
                    {
                        var converted = new List<object?>();
                        foreach (var item in enumerable)
                        {
                            // Elements that fail to convert, and null results, are dropped, so the
                            // array can be shorter than the source: ["1","x","3"] into int[] gives
                            // [1,3].
                            if (TryConvertElement(elementType, item, out var convertedItem) && convertedItem != null)
                                converted.Add(convertedItem);
                        }
                        // The array is created with the real element type so it can be assigned to
                        // the property; a List<object?> could not be.
                        var array = Array.CreateInstance(elementType, converted.Count);
                        for (int i = 0; i < converted.Count; i++)
                            array.SetValue(converted[i], i);
                        return array;
                    }
                }

                // The first generic argument serves as element type, and the result is built
                // through a constructor taking a List of it plus a default element. Failed
                // elements are skipped here, but null ones are kept for reference types.
                if (targetType.IsGenericType && targetType.Name.StartsWith("ListOrT"))
                {
                    var elementType = targetType.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                    var list = CreateListInstance(typeof(List<>).MakeGenericType(elementType));
                    foreach (var item in enumerable)
                    {
                        if (TryConvertElement(elementType, item, out var convertedItem))
                            list.Add(convertedItem);
                    }
                    // Without a matching (List<T>, T) constructor the conversion fails with null,
                    // and the generic path below is not tried.
                    var constructor = targetType.GetConstructor([list.GetType(), elementType]);
                    if (constructor is not null)
                    {
                        var defaultValue = elementType.IsValueType ? Activator.CreateInstance(elementType) : null;
                        return constructor.Invoke([list, defaultValue]);
                    }
                    return null;
                }

                // Interfaces get a List of their first type argument, while concrete generic types
                // are created as they are. The result is filled through its public Add method one
                // converted element at a time, and failed elements are skipped.
                if (targetType.IsGenericType)
                {
                    var elementType = targetType.GetGenericArguments().FirstOrDefault();
                    if (elementType != null)
                    {
                        var closedType = targetType.IsInterface
                            ? typeof(List<>).MakeGenericType(elementType)
                            : targetType;
                        var instance = Activator.CreateInstance(closedType);
                        if (instance != null)
                        {
                            var addMethod = instance.GetType().GetMethod("Add");
                            if (addMethod != null)
                            {
                                foreach (var item in enumerable)
                                {
                                    if (TryConvertElement(elementType, item, out var convertedItem))
                                        addMethod.Invoke(instance, [convertedItem]);
                                }
                                return instance;
                            }
                        }
                    }
                }
            }

            // Last resort for scalars and for sequences that matched no branch above. A long 5
            // into an int property gives 5; any exception gives null.
            try
            {
                return Convert.ChangeType(value, targetType);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts one element and reports success separately, so a null element counts as
        /// converted only when the element type is a reference type. A number becomes the enum
        /// value with that underlying value, so 2 gives the value 2 whether or not a member has it.
        /// </summary>
        private static bool TryConvertElement(Type elementType, object? value, out object? converted)
        {
            if (value is null)
            {
                converted = null;
                return !elementType.IsValueType;
            }

            if (elementType.IsAssignableFrom(value.GetType()))
            {
                converted = value;
                return true;
            }

            if (elementType == typeof(string))
            {
                converted = value.ToString();
                return true;
            }

            if (elementType.IsEnum && value is string enumString && Enum.TryParse(elementType, enumString, true, out var enumValue))
            {
                converted = enumValue;
                return true;
            }

            try
            {
                if (elementType.IsEnum)
                {
                    converted = Enum.ToObject(elementType, value);
                    return true;
                }
                converted = Convert.ChangeType(value, elementType);
                return true;
            }
            catch
            {
                converted = null;
                return false;
            }
        }
    }
}
