/*
 * Exposes HTTP endpoints under v1.0/auth that exchange three kinds of credentials for a login
 * ticket: an internal impersonation request, app-user credentials and a cloud SSO token. Other
 * endpoints check whether a token still maps to an active ticket and end a session. Each login
 * action first checks the bound model and answers 400 with validation messages if it is invalid.
 * Otherwise it casts the view model to its credential type and hands it to AuthenticationManager,
 * answering 401 when no authenticated ticket comes back and the ticket cast to
 * LoginTicketDataViewModel otherwise. Every action runs inside a ScopeLog using block.
 */
using Microsoft.AspNetCore.Mvc;
using API.Controllers;
using api.Results;
using ObjectResult = api.Results.ObjectResult;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.ViewModels.Authentication;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.Utility;

namespace api.Controllers
{
    [Route("v1.0/auth")]
    [ApiController]
    public class AuthenticationController : DorrevioControllerBase
    {
        /// <summary>
        /// Marked internal-only through the Visibility attribute; casting the view model to
        /// RackerImpersonationRequest selects that Authenticate overload.
        /// </summary>
        [HttpPost("racker")]
        [Visibility(APIScope.Internal)]
        public ActionResult AuthenticateRacker(RackerAuthViewModel auth)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    LoginTicketData loginTicket = AuthenticationManager.Authenticate((RackerImpersonationRequest)auth);

                    // A null ticket and an unauthenticated ticket are treated alike: both give
                    // 401, so callers cannot tell a missing account from rejected credentials.
                    if (loginTicket == null || !loginTicket.IsAuthenticated)
                    {
                        return Unauthorized();
                    }

                    return new ObjectResult((LoginTicketDataViewModel)loginTicket);
                }
                else
                {
                    return Return400WithValidationMessages();
                }
            }
        }

        [HttpPost("appuser")]
        [RequiresValidLoginTicket(false)]
        public ActionResult AuthenticateAppUser(AppUserAuthViewModel auth)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    // Here Authenticate is called on a new AuthenticationManager instance rather
                    // than through the type, as in the other two login actions.
                    LoginTicketData loginTicket = new AuthenticationManager().Authenticate((AppUserCredentials)auth);

                    if (loginTicket == null || !loginTicket.IsAuthenticated)
                    {
                        return Unauthorized();
                    }

                    return new ObjectResult((LoginTicketDataViewModel)loginTicket);
                }
                else
                {
                    return Return400WithValidationMessages();
                }
            }
        }

        [HttpGet("isauthenticated")]
        [LogWebRequest(false)]
        [RequiresValidLoginTicket(false)]
        public ActionResult IsAuthenticated()
        {
            using (new ScopeLog())
            {
                // The token comes from the request header named by CustomCookies.AuthTokenHeader,
                // not from a cookie.
                string loginTicketString = HttpContext.Request.Headers[CustomCookies.AuthTokenHeader];
                LoginTicketData loginTicket = LoginTicketManager.GetActiveLoginTicket(loginTicketString);

                // A found ticket answers 200 with its IsAuthenticated flag, which may be false;
                // only a missing ticket gives 401.
                if (loginTicket != null)
                {
                    return new ObjectResult(loginTicket.IsAuthenticated);
                }

                return Unauthorized();
            }
        }

        [HttpPost("sso")]
        [RequiresValidLoginTicket(false)]
        public ActionResult AuthenticateCloudToken(SSOCloudAuthViewModel auth)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    LoginTicketData loginTicket = AuthenticationManager.Authenticate((CloudAuthToken)auth);

                    if (loginTicket == null || !loginTicket.IsAuthenticated)
                    {
                        return Unauthorized();
                    }

                    return new ObjectResult((LoginTicketDataViewModel)loginTicket);
                }
                else
                {
                    return Return400WithValidationMessages();
                }
            }
        }

        [HttpPost("logout")]
        [RequiresValidLoginTicket(true)]
        public ActionResult Logout()
        {
            using (new ScopeLog())
            {
                // The active ticket is looked up with no token argument and its AuthToken is
                // handed straight to Logout; the response body is Logout's bool result.
                LoginTicketData loginTicket = LoginTicketManager.GetActiveLoginTicket();
                bool success = LoginTicketManager.Logout(loginTicket.AuthToken);
                return new ObjectResult(success);
            }
        }
    }
}
