/*
 * Repeat lazily cycles through a sequence forever, re-enumerating it on each pass, so callers must
 * bound it, for example with Take.
 */
using System.Collections.Generic;

namespace DrasaZa
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> Repeat<T>(this IEnumerable<T> enumerable)
        {
            while (true)
            {
                foreach (T item in enumerable)
                {
                    yield return item;
                }
            }
        }
    }
}
