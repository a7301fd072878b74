/*
 * Turns four kinds of credentials into login tickets stored in LoginTicketManager. The three user
 * paths end in Login, which validates a Gallerel token, uses that token as the ticket key, and
 * looks up the user's row. The agent path checks the agent key and username against the database,
 * then issues a fresh random token. A null result means no ticket was stored.
 */
using System;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Agents;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;
using Dorrevio.Net.Models.Security.Authentication;

namespace Dorrevio.Net.Managers.Authentication
{
    public class AuthenticationManager
    {
        public LoginTicketData Authenticate(AppUserCredentials credentials)
        {
            // The token that GallerelIdentity.Authenticate returns goes through the same
            // validation as a client-supplied one.
            return Login(GallerelIdentity.Authenticate(credentials.Username, credentials.ApiKey), false);
        }

        public static LoginTicketData Authenticate(CloudAuthToken cloudAuthToken)
        {
            return Login(cloudAuthToken.Token, false);
        }

        public static LoginTicketData Authenticate(RackerImpersonationRequest request)
        {
            // The only path that marks the ticket privileged.
            return Login(GallerelIdentity.Impersonate(request), true);
        }

        public static LoginTicketData Authenticate(AgentCredentials credentials)
        {
            var machineAgent = AgentDataAccess.GetMachineAgent(credentials.AgentKey);
            // Both checks must pass. The username comparison is exact and case-sensitive, and
            // deleted agents are still found by their key.
            if (machineAgent == null || machineAgent.Username != credentials.Username)
            {
                return null;
            }
            var user = GallerelIdentity.GetUser(machineAgent.Username);
            // The GUID in "N" form, 32 hex digits without hyphens, becomes the token the client
            // sends back in its auth header. With no Gallerel user, UserIsInCloud is false and the
            // storage URLs are null.
            return LoginTicketManager.Store(new LoginTicketData
            {
                AuthToken = Guid.NewGuid().ToString("N"),
                Username = machineAgent.Username,
                Account = machineAgent.Account,
                UserDomainID = machineAgent.UserId,
                AgentKey = machineAgent.AgentKey,
                IsAuthenticated = true,
                UserIsInDatabase = true,
                UserIsInCloud = user != null && user.Enabled,
                CloudFilesStorageUrls = user == null ? null : GallerelIdentity.GetStorageUrls(user)
            });
        }

        private static LoginTicketData Login(string token, bool isPrivilegedUser)
        {
            // An invalid token returns null, and nothing is stored.
            var user = GallerelIdentity.ValidateToken(token);
            if (user == null)
            {
                return null;
            }
            // GetUserId gives 0 for a user without a row, so a first-time user gets UserDomainID 0
            // and UserIsInDatabase false. Reusing a token replaces that token's earlier ticket.
            int userId = UserDataAccess.GetUserId(user.Username);
            return LoginTicketManager.Store(new LoginTicketData
            {
                AuthToken = token,
                Username = user.Username,
                Account = user.Account,
                UserDomainID = userId,
                IsAuthenticated = true,
                UserIsInCloud = true,
                UserIsInDatabase = userId != 0,
                IsPrivilegedUser = isPrivilegedUser,
                CloudFilesStorageUrls = GallerelIdentity.GetStorageUrls(user)
            });
        }
    }
}
