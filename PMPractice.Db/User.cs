/*
 * Looks up an account by name and joins it to its user record to build a plain User object.
 */
using System;
using System.Data;

namespace PMPractice.Db.Data
{
    /// <summary>
    /// An account of the application with its user record.
    /// </summary>
    public class User
    {
        public long Id { get; set; }
        public string Account { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Read from the User table, unlike the other fields, which come from Account.
        /// </summary>
        public bool IsFunctionalAdministrator { get; set; }

        /// <summary>The user of an account name, or null when there is none.</summary>
        public static User Get(DbSession session, string account)
        {
            // A null or empty name returns null without querying.
            if (string.IsNullOrEmpty(account))
                return null;
            // The inner join requires a User row whose UserId equals the AccountId; an account
            // without one is treated as no user.
            using (var table = session.ExecuteDataTable(
                "SELECT a.AccountId, a.Account, a.FullName, a.Email, a.Enabled, u.IsFunctionalAdministrator FROM Account a INNER JOIN [User] u ON u.UserId = a.AccountId WHERE a.Account = @Account",
                new SqlParam("Account", account)))
            {
                if (table.Rows.Count == 0)
                    return null;
                // Only the first row is used if more than one row matches.
                var row = table.Rows[0];
                return new User
                {
                    Id = DbUtility.DbToLong(row["AccountId"]),
                    Account = DbUtility.DbToString(row["Account"]),
                    Name = DbUtility.DbToString(row["FullName"]),
                    Email = DbUtility.DbToString(row["Email"]),
                    Enabled = DbUtility.DbToBoolean(row["Enabled"]),
                    IsFunctionalAdministrator = DbUtility.DbToBoolean(row["IsFunctionalAdministrator"])
                };
            }
        }
    }
}
