/*
 * Login request shapes for three sign-in paths: a Username with an ApiKey, a single Token, and a
 * RackerName and RackerPassword plus a Username. Every property is [Required], and each class
 * converts by explicit cast, through Copy<T>(), into a credential or token type:
 * AppUserCredentials, CloudAuthToken or RackerImpersonationRequest.
 */
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Services.Extensions;

namespace Dorrevio.Net.ViewModels.Authentication
{
    public class AppUserAuthViewModel
    {
        [Required]
        public string Username { get; set; }

        [Required]
        public string ApiKey { get; set; }

        public static explicit operator AppUserCredentials(AppUserAuthViewModel viewModel) => viewModel.Copy<AppUserCredentials>();
    }

    public class SSOCloudAuthViewModel
    {
        [Required]
        public string Token { get; set; }

        public static explicit operator CloudAuthToken(SSOCloudAuthViewModel viewModel) => viewModel.Copy<CloudAuthToken>();
    }

    public class RackerAuthViewModel
    {
        [Required]
        public string RackerName { get; set; }

        [Required]
        public string RackerPassword { get; set; }

        [Required]
        public string Username { get; set; }

        public static explicit operator RackerImpersonationRequest(RackerAuthViewModel viewModel) => viewModel.Copy<RackerImpersonationRequest>();
    }
}
