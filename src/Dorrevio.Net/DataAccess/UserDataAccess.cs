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

        public static int GetOrInsertUser(string username, string account)
        {
            Database.Execute("INSERT OR IGNORE INTO User (Username, Account) VALUES (@username, @account)", new { username, account });
            return GetUserId(username);
        }
    }
}
