namespace Dorrevio.Net.Utility
{
    public static class DorrevioUtil
    {
        /// <summary>
        /// The datacenter this API runs in (setting Dorrevio:Datacenter).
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
}
