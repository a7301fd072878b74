/*
 * Shapes the document an agent receives: its vault URIs, its backup configuration details and a
 * logging level. ComputeETag hashes the serialized document.
 */
using System.Collections.Generic;

namespace Dorrevio.Net.Models.Configuration
{
    /// <summary>
    /// No string converter is set here, so values serialize as numbers: Fatal is 0 and Trace is 5.
    /// </summary>
    public enum LoggingLevel
    {
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Trace
    }

    public class AgentLoggingLevel
    {
        public int MachineAgentId { get; set; }
        public LoggingLevel TheLoggingLevel { get; set; }
    }

    public class VolumeConfiguration
    {
        public string Uri { get; set; }
        public string FailoverUri { get; set; }
    }

    public class ConfigurationFile
    {
        public List<VolumeConfiguration> Volumes { get; set; }
        public List<BackupConfigurationDetails> BackupConfigurations { get; set; }
        public LoggingLevel LoggingLevel { get; set; }
    }
}
