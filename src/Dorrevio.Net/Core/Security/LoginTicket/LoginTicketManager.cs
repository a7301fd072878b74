/*
 * The ticket dictionary is shared by every request in the process. The active ticket lives in an
 * AsyncLocal, so each request's async flow sees only the ticket its middleware set.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    /// <summary>
    /// Keeps the login tickets in memory by their AuthToken, and the one the current request names.
    /// </summary>
    public static class LoginTicketManager
    {
        private static readonly ConcurrentDictionary<string, LoginTicketData> tickets = new();
        private static readonly AsyncLocal<LoginTicketData> activeTicket = new();

        public static LoginTicketData Store(LoginTicketData loginTicket)
        {
            // A ticket with an AuthToken already stored replaces the earlier one. A null AuthToken
            // makes the dictionary throw.
            tickets[loginTicket.AuthToken] = loginTicket;
            return loginTicket;
        }

        public static LoginTicketData GetActiveLoginTicket()
        {
            return activeTicket.Value;
        }

        public static LoginTicketData GetActiveLoginTicket(string authToken)
        {
            // A null or empty token, or one that was never stored, yields null.
            return !string.IsNullOrEmpty(authToken) && tickets.TryGetValue(authToken, out var loginTicket) ? loginTicket : null;
        }

        public static void SetActiveLoginTicket(string authToken)
        {
            activeTicket.Value = GetActiveLoginTicket(authToken);
        }

        public static bool Logout(string authToken)
        {
            // Returns false when no ticket was stored under the token.
            return tickets.TryRemove(authToken, out _);
        }
    }
}
