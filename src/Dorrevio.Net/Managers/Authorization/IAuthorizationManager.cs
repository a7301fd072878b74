using Dorrevio.Net.Models.Security;

namespace Dorrevio.Net.Managers.Authorization
{
    public interface IAuthorizationManager
    {
        bool IsFeatureAuthorized(FEATURE feature);

        string GetAuthorizedAccount();
    }
}
