/*
 * Response shape for a login ticket, carrying its auth token, username, account and
 * privileged-user flag. It is filled from LoginTicketData by an explicit cast through Copy<T>().
 */
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Services.Extensions;

namespace Dorrevio.Net.ViewModels
{
    public class LoginTicketDataViewModel
    {
        public string AuthToken { get; set; }
        public string Username { get; set; }
        public string Account { get; set; }
        public bool IsPrivilegedUser { get; set; }

        public static explicit operator LoginTicketDataViewModel(LoginTicketData loginTicket) => loginTicket.Copy<LoginTicketDataViewModel>();
    }
}
