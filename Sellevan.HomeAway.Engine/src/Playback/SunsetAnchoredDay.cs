using System;

namespace Sellevan.HomeAway.Engine.Playback
{
    /// <summary>A simulated day: the evening is lit from the local sunset until a fixed bedtime.</summary>
    public sealed class SunsetAnchoredDay
    {
        public static readonly TimeSpan Bedtime = TimeSpan.FromHours(23);

        private SunsetAnchoredDay(TimeSpan sunset)
        {
            Sunset = sunset;
        }

        /// <summary>Local time of sunset.</summary>
        public TimeSpan Sunset { get; private set; }

        /// <summary>Whether the lights are on at a local time of day; never when sunset is at or after bedtime.</summary>
        public bool IsLit(TimeSpan timeOfDay) => timeOfDay >= Sunset && timeOfDay < Bedtime;

        /// <summary>
        /// The local sunset of <paramref name="date"/> by the NOAA solar formula (zenith 90.833°).
        /// Where the sun never sets the hour angle is clamped, putting sunset at midnight (no
        /// evening); where it never rises, at solar noon.
        /// </summary>
        public static SunsetAnchoredDay For(DateTime date, double latitude, double longitude, TimeSpan utcOffset)
        {
            const double rad = Math.PI / 180;
            int daysInYear = DateTime.IsLeapYear(date.Year) ? 366 : 365;
            double g = 2 * Math.PI / daysInYear * (date.DayOfYear - 1);
            double eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g)
                                      - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
            double decl = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g)
                          - 0.006758 * Math.Cos(2 * g) + 0.000907 * Math.Sin(2 * g)
                          - 0.002697 * Math.Cos(3 * g) + 0.00148 * Math.Sin(3 * g);
            double lat = latitude * rad;
            double cosHa = Math.Cos(90.833 * rad) / (Math.Cos(lat) * Math.Cos(decl)) - Math.Tan(lat) * Math.Tan(decl);
            double ha = Math.Acos(Math.Max(-1, Math.Min(1, cosHa))) / rad;
            double utcMinutes = 720 - 4 * (longitude - ha) - eqTime;
            return new SunsetAnchoredDay(TimeSpan.FromMinutes(utcMinutes) + utcOffset);
        }
    }
}
