/*
 * Decides features and the account from the request's active login ticket, read from
 * LoginTicketManager's AsyncLocal. It holds no state of its own.
 */
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Models.Security;

namespace Dorrevio.Net.Managers.Authorization
{
    public interface IAuthorizationManager
    {
        bool IsFeatureAuthorized(FEATURE feature);

        string GetAuthorizedAccount();
    }

    /// <summary>
    /// Answers for the active login ticket: user tickets manage settings, agent tickets report missed backups.
    /// </summary>
    public class AuthorizationManager : IAuthorizationManager
    {
        public bool IsFeatureAuthorized(FEATURE feature)
        {
            var loginTicket = LoginTicketManager.GetActiveLoginTicket();
            if (loginTicket == null)
            {
                return false;
            }
            // A ticket with a null or empty AgentKey gets only BACKUP_MANAGE_SETTINGS, and an
            // agent ticket gets only AGENT_INSERT_MISSED_BACKUP. Every other feature is false for
            // both.
            return string.IsNullOrEmpty(loginTicket.AgentKey) ? feature == FEATURE.BACKUP_MANAGE_SETTINGS : feature == FEATURE.AGENT_INSERT_MISSED_BACKUP;
        }

        public string GetAuthorizedAccount()
        {
            // Null when the request has no active ticket.
            return LoginTicketManager.GetActiveLoginTicket()?.Account;
        }
    }
}
