using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Dorrevio.Net.Core.Security.LoginTicket;

namespace Dorrevio.Net.Services.Attributes
{
    /// <summary>
    /// Answers 401 when the request names no active login ticket, unless the ticket is not required.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class RequiresValidLoginTicketAttribute : Attribute, IAuthorizationFilter
    {
        private readonly bool _required;

        public RequiresValidLoginTicketAttribute(bool required = true)
        {
            _required = required;
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (_required && LoginTicketManager.GetActiveLoginTicket() == null)
            {
                context.Result = new UnauthorizedResult();
            }
        }
    }
}
