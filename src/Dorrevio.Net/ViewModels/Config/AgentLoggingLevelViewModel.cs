/*
 * Request to set one machine agent's logging level, cast into the AgentLoggingLevel model through
 * Copy<T>().
 */
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Services.Extensions;

namespace Dorrevio.Net.ViewModels.Config
{
    public class AgentLoggingLevelViewModel
    {
        public int MachineAgentId { get; set; }
        public LoggingLevel TheLoggingLevel { get; set; }

        public static explicit operator AgentLoggingLevel(AgentLoggingLevelViewModel viewModel) => viewModel.Copy<AgentLoggingLevel>();
    }
}
