using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.Services.Extensions;

namespace Dorrevio.Net.ViewModels.Authentication
{
    public class SSOCloudAuthViewModel
    {
        [Required]
        public string Token { get; set; }

        public static explicit operator CloudAuthToken(SSOCloudAuthViewModel viewModel) => viewModel.Copy<CloudAuthToken>();
    }
}
