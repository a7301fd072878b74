using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models.Security;
using Dorrevio.Net.Services.Errors;

namespace Dorrevio.Net.Services.Attributes
{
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
            var authorizationManager = context.HttpContext.RequestServices.GetRequiredService<IAuthorizationManager>();
            if (!authorizationManager.IsFeatureAuthorized(_feature))
            {
                context.Result = new ObjectResult(APIErrors.FORBIDDEN) { StatusCode = 403 };
            }
        }
    }
}
