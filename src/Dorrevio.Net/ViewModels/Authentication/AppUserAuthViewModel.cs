using System.ComponentModel.DataAnnotations;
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
}
