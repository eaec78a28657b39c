/*
 * Turns an object into a string-keyed dictionary, nesting dictionaries and arrays as needed.
 * FromObject reads each public instance property not marked with IgnoreAttribute and passes its
 * value to ConvertValue. ConvertValue recurses back into FromObject for nested class instances and
 * into helpers for dictionaries and sequences.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SystemMigration.Data.Extensions;

namespace SystemMigration.Data.Serialization;

public static class DictionaryConverter
{
    public static Dictionary<string, object> FromObject(object obj)
    {
        // Nulls are dropped after conversion, so a null property gets no key at all, while nulls
        // inside lists or dictionaries stay as null entries.
        return obj.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m.GetCustomAttribute<IgnoreAttribute>() == null)
            .Select(m => new { m.Name, Value = GetPropertyValue(obj, m) })
            .Where(m => m.Value != null)
            .ToDictionary(m => m.Name, m => m.Value);
    }

    private static object GetPropertyValue(object obj, PropertyInfo property)
    {
        return ConvertValue(property.GetValue(obj));
    }

    private static object ConvertValue(object value)
    {
        if (value == null)
        {
            return null;
        }

        // Strings must be tested before IEnumerable, as a string would otherwise become a char
        // array; IDictionary is tested before IEnumerable so keys are kept.
        if (value is string)
        {
            return value;
        }

        if (value is DateTime)
        {
            return ConvertDateTime((DateTime)value);
        }

        if (value is IDictionary)
        {
            return ConvertDictionaryValues((IDictionary)value);
        }

        if (value is IEnumerable)
        {
            return ConvertEnumerableValues((IEnumerable)value);
        }

        Type type = value.GetType();
        // Any other reference type becomes a nested dictionary of its properties; value types such
        // as int or bool fall through unchanged.
        if (type.IsClass)
        {
            return FromObject(value);
        }

        if (type.IsEnum)
        {
            return (int)value;
        }

        return value;
    }

    private static object ConvertDictionaryValues(IDictionary value)
    {
        Dictionary<string, object> dictionary = new Dictionary<string, object>();
        foreach (object key in value.Keys)
        {
            // Keys are stringified, so two keys with the same ToString text collapse into one and
            // the later value wins.
            dictionary[key.ToString()] = ConvertValue(value[key]);
        }

        return dictionary;
    }

    private static object ConvertEnumerableValues(IEnumerable value)
    {
        return value.Cast<object>()
            .Select(ConvertValue)
            .ToArray();
    }

    private static object ConvertDateTime(DateTime value)
    {
        return value.ToIso8601String();
    }
}
