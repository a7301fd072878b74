/*
 * MVC filters and a marker for controllers and actions. The login-ticket filter runs in the
 * authorization stage, before action filters, so its 401 comes before any feature check. The
 * feature filter resolves the authorization manager per request and answers 403. The logging
 * filter writes one line after the result has run. Setting context.Result in either check
 * short-circuits the pipeline, so the action does not run.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using log4net;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Services.Errors;

namespace Dorrevio.Net.Services.Attributes
{
    /// <summary>
    /// Answers 401 when the request names no active login ticket, unless the ticket is not required.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class RequiresValidLoginTicketAttribute : Attribute, IAuthorizationFilter
    {
        /// <summary>
        /// False turns the ticket check off for that method or class.
        /// </summary>
        private readonly bool _required;

        public RequiresValidLoginTicketAttribute(bool required = true)
        {
            _required = required;
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            // Leaving Result unset lets the request continue.
            if (_required && LoginTicketManager.GetActiveLoginTicket() == null)
            {
                context.Result = new UnauthorizedResult();
            }
        }
    }

    /// <summary>
    /// Answers 403 when the active login ticket is not granted the feature.
    /// </summary>
    public class RequiresAuthorizedFeatureAttribute : ActionFilterAttribute
    {
        private readonly FEATURE _feature;

        public RequiresAuthorizedFeatureAttribute(FEATURE feature)
        {
            _feature = feature;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // Attributes are built without dependency injection, so the manager comes from the
            // request's services. GetRequiredService throws if none is registered.
            var authorizationManager = context.HttpContext.RequestServices.GetRequiredService<IAuthorizationManager>();
            if (!authorizationManager.IsFeatureAuthorized(_feature))
            {
                // The body is the string "FORBIDDEN".
                context.Result = new ObjectResult(APIErrors.FORBIDDEN) { StatusCode = 403 };
            }
        }
    }

    public class LogWebRequestAttribute : ActionFilterAttribute
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LogWebRequestAttribute));
        /// <summary>
        /// When false, the filter does nothing.
        /// </summary>
        private readonly bool _logRequest;

        public LogWebRequestAttribute(bool logRequest)
        {
            _logRequest = logRequest;
        }

        /// <summary>
        /// Runs after the result has executed, so the logged status code is the one sent.
        /// </summary>
        public override void OnResultExecuted(ResultExecutedContext context)
        {
            if (_logRequest)
            {
                var http = context.HttpContext;
                // Logs method, path, the "RequestGUID" request item and status.
                log.InfoFormat("{0} {1} {2} {3}", http.Request.Method, http.Request.Path, http.Items["RequestGUID"], http.Response.StatusCode);
            }
        }
    }

    public enum APIScope
    {
        Public,
        Internal
    }

    /// <summary>
    /// Carries only its Scope and applies no filtering by itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class VisibilityAttribute : Attribute
    {
        public APIScope Scope { get; }

        public VisibilityAttribute(APIScope scope)
        {
            Scope = scope;
        }
    }
}
