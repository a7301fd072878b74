using log4net;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Dorrevio.Net.Services.Attributes
{
    /// <summary>
    /// Logs the request's method, path, RequestGUID and status when logRequest is true.
    /// </summary>
    public class LogWebRequestAttribute : ActionFilterAttribute
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LogWebRequestAttribute));
        private readonly bool _logRequest;

        public LogWebRequestAttribute(bool logRequest)
        {
            _logRequest = logRequest;
        }

        public override void OnResultExecuted(ResultExecutedContext context)
        {
            if (_logRequest)
            {
                var http = context.HttpContext;
                log.InfoFormat("{0} {1} {2} {3}", http.Request.Method, http.Request.Path, http.Items["RequestGUID"], http.Response.StatusCode);
            }
        }
    }
}
