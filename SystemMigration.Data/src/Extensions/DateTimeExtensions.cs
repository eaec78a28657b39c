using System.Globalization;

namespace SystemMigration.Data.Extensions
{
    public static class DateTimeExtensions
    {
        public static DateTime ToUniversalDateTime(this DateTimeOffset value) => value.UtcDateTime;

        /// <summary>
        /// UTC, e.g. "2024-05-06T07:00:00Z"; a time of unspecified kind is taken as local time.
        /// </summary>
        public static string ToIso8601String(this DateTime value)
            => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// The IANA id of a zone found by its Windows id, or the id as it is when no IANA id is known.
        /// </summary>
        public static string GetIanaTimeZoneId(this TimeZoneInfo timeZone)
            => timeZone.HasIanaId || !TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZone.Id, out var ianaId) ? timeZone.Id : ianaId;
    }
}
