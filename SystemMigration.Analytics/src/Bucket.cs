/*
 * Maps a value to a text label that names the range it falls in, so a report carries a coarse
 * bucket instead of the exact number. The public GetString wraps each (low, high) pair in a Range.
 * The private GetString checks the first range, then the first range that matches, and otherwise
 * falls back to the last range. Range.CompareTo returns -1 below, 0 inside and 1 above.
 */
using System.Linq;

namespace SystemMigration.Analytics {
    public static class Bucket<T> where T : IComparable {
        /// <summary>
        /// Needs at least one pair, because First() throws InvalidOperationException on an empty
        /// list. For example, Bucket&lt;int&gt;.GetString(7, (0, 4), (5, 9)) returns "5–9", -1
        /// returns "&lt; 0" and 12 returns "&gt; 9".
        /// </summary>
        public static string GetString(T value, params (T low, T high)[] rangeValues) {
            bool isFloatingPoint = IsFloatingPoint();
            List<Range> ranges = rangeValues.Select(m => new Range(m.low, m.high, isFloatingPoint)).ToList();

            return GetString(value, ranges);
        }

        private static string GetString(T value, IReadOnlyCollection<Range> ranges) {
            Range firstRange = ranges.First();
            if (firstRange.CompareTo(value) < 0) {
                return $"< {firstRange.Low}";
            }

            Range? matchingRange = ranges.FirstOrDefault(m => m.CompareTo(value) == 0);
            if (matchingRange != null) {
                return $"{matchingRange.Low}–{matchingRange.High}";
            }

            // Any value that is neither below the first range nor inside any range lands here, and
            // that includes a value in a gap between two ranges.
            Range lastRange = ranges.Last();
            return $"> {lastRange.High}";
        }

        private static bool IsFloatingPoint() {
            return new[] { typeof(float), typeof(double), typeof(decimal) }.Contains(typeof(T));
        }

        private class Range {
            private readonly bool _isFloatingPoint;
            public T Low { get; }
            public T High { get; }

            public Range(T low, T high, bool isFloatingPoint) {
                Low = low;
                High = high;
                _isFloatingPoint = isFloatingPoint;
            }

            public int CompareTo(T value) {
                if (value.CompareTo(Low) < 0) {
                    return -1;
                }
                
                int compareToHigh = value.CompareTo(High);
                if (_isFloatingPoint) {
                    // If we are looking at a floating point number, treat the high value as exclusive; 
                    // e.g. (0, 3.2) == [0, 3.2)
                    // This lets adjacent ranges share a boundary value

                    if (compareToHigh < 0) {
                        // This value falls in the range
                        return 0;
                    }
                }
                else {
                    // Integer-like types include High, so the range (0, 4) holds 4 and the next
                    // range would start at 5.
                    if (compareToHigh <= 0) {
                        return 0;
                    }
                }

                // Value falls above range
                return 1;
            }
        }
    }
}
