/*
 * Marks a property that DictionaryConverter.FromObject leaves out of its output.
 */
using System;

namespace SystemMigration.Data.Serialization;

public class IgnoreAttribute : Attribute
{
}
