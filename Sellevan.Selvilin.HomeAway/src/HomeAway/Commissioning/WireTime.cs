using System;
using System.Globalization;

namespace Sellevan.Selvilin.HomeAway.Commissioning
{
    /// <summary>
    /// Formats a timestamp for the commissioning UI as UTC ISO-8601.
    /// </summary>
    public static class WireTime
    {
        /// <summary>
        /// Null stays null. Local values are converted, e.g. 14:00 local at UTC+2 becomes
        /// "...T12:00:00Z". UTC values pass through unchanged.
        /// </summary>
        public static string Iso(DateTime? value)
        {
            if (!value.HasValue)
            {
                return null;
            }
            var d = value.Value;
            // A Kind-less value is taken as the processor's local time.
            if (d.Kind == DateTimeKind.Unspecified)
            {
                d = DateTime.SpecifyKind(d, DateTimeKind.Local);
            }
            return d.ToUniversalTime()
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
