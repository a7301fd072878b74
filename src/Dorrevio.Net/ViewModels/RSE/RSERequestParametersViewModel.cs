/*
 * Request holding a single SinceId value, cast into RSERequestParameters through Copy<T>().
 */
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Services.Extensions;

namespace Dorrevio.Net.ViewModels.RSE
{
    public class RSERequestParametersViewModel
    {
        public int SinceId { get; set; }

        public static explicit operator RSERequestParameters(RSERequestParametersViewModel viewModel) => viewModel.Copy<RSERequestParameters>();
    }
}
