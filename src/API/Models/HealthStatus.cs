/*
 * Describes one subsystem's health: status, URL, error text and database details, all as strings.
 */
namespace api.Models
{
    public class HealthStatus
    {
        public string Subsystem { get; set; }

        public string Status { get; set; }

        public string Url { get; set; }

        public string Errors { get; set; }

        public string DBHealthInfo { get; set; }
    }
}
