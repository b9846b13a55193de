/*
 * Property bags that describe one driver's health: identity and version, run state, start time and
 * uptime, a licence part, a dependency part, warnings and a free-form Extra map. Times are held as
 * strings.
 */
using System;
using System.Collections.Generic;

namespace Sellevan.Selvilin.Health
{
    /// <summary>
    /// Instance-state report for a driver: state, licence, dependency and warnings.
    /// </summary>
    public class HealthReport
    {
        public string Sku { get; set; }
        public string Model { get; set; }
        public string Version { get; set; }
        public string InstanceId { get; set; }
        public string State { get; set; }
        public string StartedUtc { get; set; }
        public long UptimeSeconds { get; set; }

        public LicenceHealth Licence { get; set; }
        public DependencyHealth Dependency { get; set; }
        public List<string> Warnings { get; set; }

        /// <summary>
        /// Loose, per-driver additions. Always emitted, even empty.
        /// </summary>
        public Dictionary<string, object> Extra { get; set; }

        /// <summary>
        /// Warnings and Extra start empty, so they serialize as empty collections rather than null.
        /// Licence and Dependency stay null until a caller sets them.
        /// </summary>
        public HealthReport()
        {
            Warnings = new List<string>();
            Extra = new Dictionary<string, object>();
        }
    }

    public class LicenceHealth
    {
        public string State { get; set; }
        public string Detail { get; set; }
    }

    public class DependencyHealth
    {
        public string Name { get; set; }
        public bool Reachable { get; set; }
        public string LastContactUtc { get; set; }
        public string LastError { get; set; }
    }
}
