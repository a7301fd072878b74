using Microsoft.AspNetCore.Mvc;
using API.Controllers;
using api.Results;
using ObjectResult = api.Results.ObjectResult;
using Dorrevio.Net.Managers.Authentication;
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
        [HttpPost("racker")]
        [Visibility(Dorrevio.Net.Services.Attributes.APIScope.Internal)]
        public ActionResult AuthenticateRacker(RackerAuthViewModel auth)
        {
            using (new ScopeLog())
            {
                if (ModelState.IsValid)
                {
                    Dorrevio.Net.Core.Security.LoginTicket.LoginTicketData loginTicket = AuthenticationManager.Authenticate((Dorrevio.Net.ExternalAPIs.Gallerel.Credentials.RackerImpersonationRequest)auth);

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
                    Dorrevio.Net.Core.Security.LoginTicket.LoginTicketData loginTicket = new AuthenticationManager().Authenticate((Dorrevio.Net.Models.Security.Authentication.AppUserCredentials)auth);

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
                string loginTicketString = (string)HttpContext.Request.Headers[CustomCookies.AuthTokenHeader];
                Dorrevio.Net.Core.Security.LoginTicket.LoginTicketData loginTicket = Dorrevio.Net.Core.Security.LoginTicket.LoginTicketManager.GetActiveLoginTicket(loginTicketString);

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
                    Dorrevio.Net.Core.Security.LoginTicket.LoginTicketData loginTicket = AuthenticationManager.Authenticate((Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.CloudAuthToken)auth);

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
                Dorrevio.Net.Core.Security.LoginTicket.LoginTicketData loginTicket = Dorrevio.Net.Core.Security.LoginTicket.LoginTicketManager.GetActiveLoginTicket();
                bool success = Dorrevio.Net.Core.Security.LoginTicket.LoginTicketManager.Logout(loginTicket.AuthToken);
                return new ObjectResult(success);
            }
        }
    }
}
