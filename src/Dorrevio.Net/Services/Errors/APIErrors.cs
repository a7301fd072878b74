/*
 * Error codes returned in response bodies. Each value equals its constant's name, so clients see
 * the same strings the code uses. Because they are const, callers in other assemblies keep the old
 * value until they are recompiled.
 */
namespace Dorrevio.Net.Services.Errors
{
    public static class APIErrors
    {
        public const string NOT_FOUND = "NOT_FOUND";
        public const string FORBIDDEN = "FORBIDDEN";
        public const string BAD_REQUEST = "BAD_REQUEST";
        public const string DUPLICATE = "DUPLICATE";
        public const string AUTHENTICATION_FAILED = "AUTHENTICATION_FAILED";
        public const string USER_NOT_IN_IDENTITY = "USER_NOT_IN_IDENTITY";
        public const string SERVER_OWNERSHIP_FAILED = "SERVER_OWNERSHIP_FAILED";
        public const string AGENT_OFFLINE = "AGENT_OFFLINE";
        public const string ENCRYPTED_AGENT = "ENCRYPTED_AGENT";
        public const string MACHINE_DELETED = "MACHINE_DELETED";
        public const string BACKUP_CANNOT_START = "BACKUP_CANNOT_START";
        public const string BACKUP_NOT_FOUND = "BACKUP_NOT_FOUND";
        public const string BACKUP_DELETED = "BACKUP_DELETED";
        public const string BACKUP_NOT_ENABLED = "BACKUP_NOT_ENABLED";
        public const string BACKUP_NOT_STARTED = "BACKUP_NOT_STARTED";
        public const string BACKUP_NOT_STARTED_SYSTEM_NOT_AVBL = "BACKUP_NOT_STARTED_SYSTEM_NOT_AVBL";
    }
}
