/*
 * Gives controllers a way to answer 400 with a plain string body. The parameterless form joins
 * every model-state error message with commas, so errors "A" and "B" give "A,B".
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public abstract class DorrevioControllerBase : Controller
    {
        protected ActionResult Return400WithValidationMessages()
        {
            return Return400WithValidationMessages(string.Join(",", ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage)));
        }

        protected ActionResult Return400WithValidationMessages(string message)
        {
            return StatusCode(400, message);
        }
    }
}
