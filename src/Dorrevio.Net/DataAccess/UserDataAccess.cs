namespace Dorrevio.Net.DataAccess
{
    public static class UserDataAccess
    {
        /// <summary>
        /// The id of the user's row, 0 when the user has none.
        /// </summary>
        public static int GetUserId(string username)
        {
            return Database.QueryFirst<int>("SELECT ID FROM User WHERE Username = @username", new { username });
        }
    }
}
