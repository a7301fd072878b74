/*
 * Wraps a value in an MVC object result that is always sent with status 200 OK.
 */
using Microsoft.AspNetCore.Http;

namespace api.Results
{
    public class ObjectResult : Microsoft.AspNetCore.Mvc.ObjectResult
    {
        public ObjectResult(object value) : base(value)
        {
            StatusCode = StatusCodes.Status200OK;
        }
    }
}
