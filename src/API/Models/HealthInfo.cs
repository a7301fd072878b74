/*
 * Carries a health report: overall status, one HealthStatus per subsystem, the machine name, and
 * the build version, commit and date.
 */
using System.Collections.Generic;

namespace api.Models
{
    public class HealthInfo
    {
        public List<HealthStatus> SystemStatus { get; set; }

        public string Status { get; set; }

        public string MachineName { get; set; }

        public string BuildVersion { get; set; }

        public string BuildCommit { get; set; }

        public string BuildDate { get; set; }
    }
}
