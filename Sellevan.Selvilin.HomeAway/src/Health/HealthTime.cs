using System;

namespace Sellevan.Selvilin.Health
{
    /// <summary>
    /// Formats times as plain ISO strings in UTC.
    /// </summary>
    public static class HealthTime
    {
        public static string Iso(DateTime? value)
        {
            if (!value.HasValue) return null;
            var time = value.Value;
            // A time of unspecified kind is treated as local, so ToUniversalTime shifts it. A null
            // input gives null rather than a string.
            if (time.Kind == DateTimeKind.Unspecified) time = DateTime.SpecifyKind(time, DateTimeKind.Local);
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        }
    }
}
