using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;
using Dorrevio.Net.Services.Extensions;

namespace Dorrevio.Net.ViewModels.Authentication
{
    public class RackerAuthViewModel
    {
        [Required]
        public string RackerName { get; set; }

        [Required]
        public string RackerPassword { get; set; }

        /// <summary>
        /// The user the racker acts for.
        /// </summary>
        [Required]
        public string Username { get; set; }

        public static explicit operator RackerImpersonationRequest(RackerAuthViewModel viewModel) => viewModel.Copy<RackerImpersonationRequest>();
    }
}
