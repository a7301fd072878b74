/*
 * Shared helpers: a scope logger that records method entry and exit at debug level, a process-wide
 * location string, the auth token header name, and an exception carrying an error code.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using log4net;

namespace Dorrevio.Net.Utility
{
    /// <summary>
    /// Logs the entry and exit of the method that creates it.
    /// </summary>
    public class ScopeLog : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScopeLog));
        private readonly string _method;

        /// <summary>
        /// The compiler fills the caller's file path and member name. Created in GetBackup in
        /// BackupManager.cs, it logs "BackupManager.GetBackup".
        /// </summary>
        public ScopeLog([CallerFilePath] string file = "", [CallerMemberName] string method = "")
        {
            _method = Path.GetFileNameWithoutExtension(file) + "." + method;
            log.Debug("Entering " + _method);
        }

        /// <summary>
        /// Exit is logged only on Dispose, so create it in a using statement. The exit line is then
        /// still written when the method throws.
        /// </summary>
        public void Dispose()
        {
            log.Debug("Leaving " + _method);
        }
    }

    public static class DorrevioUtil
    {
        /// <summary>
        /// A static shared across the process, and null until something sets it.
        /// </summary>
        public static string WhereAmI { get; set; }

        public static string GetWhereAmI()
        {
            return WhereAmI;
        }
    }

    public static class CustomCookies
    {
        public const string AuthTokenHeader = "X-Auth-Token";
    }

    public enum ERROR_CODE
    {
        AUTH_FAILED,
        DATABASE_USER_NOT_FOUND
    }

    /// <summary>
    /// ConfigurationManager throws DATABASE_USER_NOT_FOUND when an agent key is missing or belongs
    /// to another account.
    /// </summary>
    public class DorrevioException : Exception
    {
        public ERROR_CODE ErrorCode { get; }

        public DorrevioException(ERROR_CODE errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
