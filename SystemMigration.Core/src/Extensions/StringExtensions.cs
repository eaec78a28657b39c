/*
 * Uppercases a string's first character with the current culture and keeps the rest; an empty
 * string comes back unchanged.
 */
using System.Linq;

namespace SystemMigration.Core.Extensions
{
    public static class StringExtensions
    {
        public static string CapitalizeFirst(this string value)
        {
            if (!value.Any())
            {
                return value;
            }
            return value.First().ToString().ToUpper() + value[1..];
        }
    }
}
