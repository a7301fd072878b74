/*
 * Features that RequiresAuthorizedFeatureAttribute checks through IsFeatureAuthorized.
 */
namespace Dorrevio.Net.Models.Security
{
    public enum FEATURE
    {
        BACKUP_MANAGE_SETTINGS,
        AGENT_INSERT_MISSED_BACKUP
    }
}
