using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using aldenoCore.Data;

namespace aldenoServerDataAccess
{
    /// <summary>
    /// Creates the data access objects of the server database.
    /// </summary>
    public static class AldenoServerDataMaster
    {
        public static void InitializeDAOInstances()
        {
            UserDAO.Instance = new UserDAO();
        }
    }

    /// <summary>
    /// Reads the server's users from the Users table.
    /// </summary>
    public class UserDAO
    {
        private readonly Dictionary<int, User> _users = new Dictionary<int, User>();

        public static UserDAO Instance { get; internal set; }

        /// <summary>
        /// The user with that id, or null; with useCache the user read before, if any.
        /// </summary>
        public User RetrieveUser(int userId, bool useCache)
        {
            User user;
            if (useCache && _users.TryGetValue(userId, out user))
                return user;

            var row = AldenoDatabase.LoadTable("Users").Rows.Cast<DataRow>()
                .FirstOrDefault(r => Convert.ToInt32(r["UserId"]) == userId);
            if (row == null)
                return null;

            user = new User { UserId = userId, PasswordHash = row["PasswordHash"] as string };
            _users[userId] = user;
            return user;
        }
    }

    public class User
    {
        public int UserId { get; set; }
        public string PasswordHash { get; set; }
    }
}
