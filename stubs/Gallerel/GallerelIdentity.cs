// Stand-in for the Gallerel identity service: signs users and rackers in, issues and validates tokens,
// and hands out each user's Cloud Files storage URLs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.ExternalAPIs.Gallerel.Credentials;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth
{
    public class CloudAuthToken
    {
        public string Token { get; set; }
    }

    public class CloudFilesStorageUrl
    {
        public string Region { get; set; }
        public string PublicUrl { get; set; }
        public string ServiceNetUrl { get; set; }
    }

    public static class GallerelIdentity
    {
        private static readonly ConcurrentDictionary<string, string> tokens = new();

        /// <summary>
        /// A new token for an enabled user whose API key or password matches, else null.
        /// </summary>
        public static string Authenticate(string username, string apiKeyOrPassword)
        {
            var user = GetUser(username);
            if (user == null || !user.Enabled || string.IsNullOrEmpty(apiKeyOrPassword) || (apiKeyOrPassword != user.ApiKey && apiKeyOrPassword != user.Password))
            {
                return null;
            }
            return Issue(user);
        }

        /// <summary>
        /// A new token for the user a racker acts for, when the racker's password matches, else null.
        /// </summary>
        public static string Impersonate(RackerImpersonationRequest request)
        {
            var user = GetUser(request.Username);
            bool rackerValid = GallerelData.Current.Rackers.Any(r => r.Name == request.RackerName && r.Password == request.RackerPassword);
            return rackerValid && user != null && user.Enabled ? Issue(user) : null;
        }

        public static GallerelUser ValidateToken(string token)
        {
            var user = token != null && tokens.TryGetValue(token, out var username) ? GetUser(username) : null;
            return user != null && user.Enabled ? user : null;
        }

        public static GallerelUser GetUser(string username)
        {
            return GallerelData.Current.Users.FirstOrDefault(u => u.Username == username);
        }

        public static List<CloudFilesStorageUrl> GetStorageUrls(GallerelUser user)
        {
            return GallerelData.Current.StorageUrls.Where(s => user.Regions.Contains(s.Region)).Select(s => new CloudFilesStorageUrl
            {
                Region = s.Region,
                PublicUrl = s.PublicUrl.Replace("{account}", user.Account),
                ServiceNetUrl = s.ServiceNetUrl.Replace("{account}", user.Account)
            }).ToList();
        }

        private static string Issue(GallerelUser user)
        {
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = user.Username;
            return token;
        }
    }
}

namespace Dorrevio.Net.ExternalAPIs.Gallerel.Credentials
{
    public class RackerImpersonationRequest
    {
        public string RackerName { get; set; }
        public string RackerPassword { get; set; }
        public string Username { get; set; }
    }
}
