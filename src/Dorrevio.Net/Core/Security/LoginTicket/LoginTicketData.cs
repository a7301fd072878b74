/*
 * Describes one logged-in user or agent. AgentKey is set only for agent logins, and
 * AuthorizationManager grants features by whether it is empty. UserDomainID holds the User row id,
 * or 0 when the user has none.
 */
using System.Collections.Generic;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    public class LoginTicketData
    {
        public string AuthToken { get; set; }
        public string Username { get; set; }
        public string Account { get; set; }
        public int UserDomainID { get; set; }
        public string AgentKey { get; set; }
        public bool IsAuthenticated { get; set; }
        public bool UserIsInDatabase { get; set; }
        public bool UserIsInCloud { get; set; }
        public bool IsPrivilegedUser { get; set; }
        public List<CloudFilesStorageUrl> CloudFilesStorageUrls { get; set; }
    }
}
