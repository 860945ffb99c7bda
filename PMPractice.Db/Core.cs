/*
 * Holds licence states, request timing records, log writers, password hashing, package decryption,
 * licence verification and the login check. DbLog and Security run their statements through a
 * DbSession. The DbLog methods use a session the caller passes in, while ValidateUser opens and
 * closes its own on the current request's area database. GetCurrentRestrict and GetExpireDate both
 * go through VerifiedData, which turns any failure into null, and then read fields from the
 * verified text with Field. ValidateUser checks hashed passwords by recomputing them with
 * GenerateHash.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace PMPractice.Db
{
    /// <summary>
    /// What the licence allows. Invalid (a missing, malformed or unverified licence) is neither
    /// the default value nor a value that any restriction check lets pass.
    /// </summary>
    public enum LicenseRestrictType
    {
        /// <summary>
        /// Enum.TryParse in GetCurrentRestrict is case-sensitive here, so a licence Type of "None"
        /// gives 0 and "none" gives 10. A numeric Type such as "2" also parses, here as NoLimits.
        /// </summary>
        None = 0,
        Valid = 1,
        NoLimits = 2,
        Expired = 3,
        /// <summary>
        /// GetCurrentRestrict returns this for a verified licence whose Expire date is earlier than
        /// today, whatever its Type says.
        /// </summary>
        Invalid = 4,
        Removed = 5,
        Found = 6,
        FICTURE = 7,
        No = 8,
        Clear = 9,
        none = 10,
        NOT_INSTALLED = 11
    }

    /// <summary>
    /// Timing of one request for a page or handler, written to the Speedtest table.
    /// </summary>
    public class SpeedtestInfo
    {
        public string Account { get; set; }
        public long AccountId { get; set; }
        public string Ip { get; set; }
        public Guid? EntityId { get; set; }
        public string ElementType { get; set; }
        public string ElementName { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// StartDateTime and FinishDateTime are written to the StartDate and FinishDate columns
        /// exactly as given, so the caller fills in both.
        /// </summary>
        public DateTime StartDateTime { get; set; }
        public DateTime FinishDateTime { get; set; }
    }

    /// <summary>
    /// Rows of the Log, Stats and Speedtest tables.
    /// </summary>
    public static class DbLog
    {
        public static void Write(DbSession session, string type, string userName, string source, string message)
        {
            // Date is the server's local time at the moment of the insert, not a value the caller
            // supplies. Every Write* method below adds exactly one Log row through this statement.
            session.ExecuteNonQuery("INSERT INTO Log (Date, Type, UserName, Source, Message) VALUES (@Date, @Type, @UserName, @Source, @Message)",
                new SqlParam("Date", DateTime.Now), new SqlParam("Type", type), new SqlParam("UserName", userName),
                new SqlParam("Source", source), new SqlParam("Message", message));
        }

        public static void WriteInformation(DbSession session, string userName, string source, string message)
        {
            Write(session, "Information", userName, source, message);
        }

        public static void WriteWarning(DbSession session, string userName, string source, string message)
        {
            Write(session, "Warning", userName, source, message);
        }

        public static void WriteDebug(DbSession session, string userName, string source, string message)
        {
            Write(session, "Debug", userName, source, message);
        }

        public static void WriteError(DbSession session, string userName, string source, string message)
        {
            Write(session, "Error", userName, source, message);
        }

        public static void WriteError(DbSession session, string userName, Exception exception)
        {
            // Exception.ToString includes the type, message, stack trace and inner exceptions, so
            // the whole chain ends up in Message. Source may be null.
            Write(session, "Error", userName, exception.Source, exception.ToString());
        }

        public static void WriteStats(DbSession session, string userName, string page, string pageTitle, string address, string type, string action, Guid? entityId, int? dataId)
        {
            // EntityId and DataId are nullable and are passed through unchanged, for requests that
            // are not about a record.
            session.ExecuteNonQuery("INSERT INTO Stats (Date, UserName, Page, PageTitle, Address, Type, Action, EntityId, DataId) VALUES (@Date, @UserName, @Page, @PageTitle, @Address, @Type, @Action, @EntityId, @DataId)",
                new SqlParam("Date", DateTime.Now), new SqlParam("UserName", userName), new SqlParam("Page", page),
                new SqlParam("PageTitle", pageTitle), new SqlParam("Address", address), new SqlParam("Type", type),
                new SqlParam("Action", action), new SqlParam("EntityId", entityId), new SqlParam("DataId", dataId));
        }

        public static void WriteSpeedtestInfo(DbSession session, SpeedtestInfo info)
        {
            session.ExecuteNonQuery("INSERT INTO Speedtest (Account, AccountId, Ip, EntityId, ElementType, ElementName, Value, StartDate, FinishDate) VALUES (@Account, @AccountId, @Ip, @EntityId, @ElementType, @ElementName, @Value, @StartDate, @FinishDate)",
                new SqlParam("Account", info.Account), new SqlParam("AccountId", info.AccountId), new SqlParam("Ip", info.Ip),
                new SqlParam("EntityId", info.EntityId), new SqlParam("ElementType", info.ElementType), new SqlParam("ElementName", info.ElementName),
                new SqlParam("Value", info.Value), new SqlParam("StartDate", info.StartDateTime), new SqlParam("FinishDate", info.FinishDateTime));
        }
    }

    /// <summary>
    /// Password hashes, the studio package cipher and the licence check.
    /// </summary>
    public static class CryptoUtility
    {
        /// <summary>Base64 of SHA-256 over the password followed by its salt.</summary>
        public static string GenerateHash(string password, string salt)
        {
            // Password and salt are joined before hashing, so "ab" with salt "c" and "a" with salt
            // "bc" give the same hash. Only the combined UTF-8 bytes count.
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password + salt)));
        }

        /// <summary>
        /// Decrypts a studio package: 16 bytes of salt, 16 bytes of IV, then AES-256-CBC text
        /// whose key is derived from the password (PBKDF2, 1000 rounds).
        /// </summary>
        public static string DecryptData(byte[] data, string password)
        {
            var salt = new byte[16];
            var iv = new byte[16];
            // The first 32 bytes form the header: bytes 0 to 15 are the salt and bytes 16 to 31
            // the IV. Input shorter than 32 bytes makes Array.Copy throw.
            Array.Copy(data, 0, salt, 0, 16);
            Array.Copy(data, 16, iv, 0, 16);
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 1000))
            using (var aes = Aes.Create())
            {
                // Taking 32 bytes from the derivation gives a 256-bit key. Aes.Create defaults to
                // CBC with PKCS7 padding, and TransformFinalBlock removes the padding.
                aes.Key = kdf.GetBytes(32);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    // Decryption starts right after the 32-byte header. A wrong password usually
                    // ends in a CryptographicException for bad padding rather than in wrong text.
                    var plain = decryptor.TransformFinalBlock(data, 32, data.Length - 32);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        /// <summary>
        /// Reads a licence &lt;License&gt;&lt;Data&gt;base64&lt;/Data&gt;&lt;Signature&gt;base64&lt;/Signature&gt;&lt;/License&gt;
        /// whose data ("Type=...;Expire=yyyy-MM-dd") is signed (RSA, SHA-1) by the key's owner.
        /// Returns the data only when the signature verifies against the public key, else null.
        /// </summary>
        private static string VerifiedData(string license, string publicKeyXml)
        {
            // Null, empty or blank input returns null without parsing, which GetCurrentRestrict
            // turns into Invalid.
            if (string.IsNullOrWhiteSpace(license))
                return null;
            // Malformed XML, a missing Data or Signature node (SelectSingleNode gives null), bad
            // base64 or an unusable key all end in the catch below and return null.
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(license);
                var data = Convert.FromBase64String(doc.SelectSingleNode("/License/Data").InnerText);
                var signature = Convert.FromBase64String(doc.SelectSingleNode("/License/Signature").InnerText);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key out of the machine's key container, so only
                    // this object holds it.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    // The signature covers the decoded Data bytes, so it is checked before those
                    // bytes are read as text.
                    if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA1"), signature))
                        return null;
                }
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Field(string data, string name)
        {
            // Pairs are split on ';' and each pair on its first '=' only; names are trimmed and
            // matched with exact case, and the first match wins. For example, "Type = NoLimits;
            // Note=a=b" gives "NoLimits" for Type, "a=b" for Note and null for any other name.
            foreach (var part in data.Split(';'))
            {
                var pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim() == name)
                    return pair[1].Trim();
            }
            return null;
        }

        public static LicenseRestrictType GetCurrentRestrict(string license, string publicKeyXml)
        {
            var data = VerifiedData(license, publicKeyXml);
            if (data == null)
                return LicenseRestrictType.Invalid;
            LicenseRestrictType type;
            // A missing Type makes Field return null, so TryParse fails. A Type that parses to
            // Invalid is rejected as well.
            if (!Enum.TryParse(Field(data, "Type"), out type) || type == LicenseRestrictType.Invalid)
                return LicenseRestrictType.Invalid;
            var expire = Field(data, "Expire");
            // A licence with no Expire field gets no expiry check, and a date equal to today still
            // passes. The date is parsed outside VerifiedData's catch, so a malformed date throws
            // FormatException from here.
            if (expire != null && DateTime.Parse(expire, System.Globalization.CultureInfo.InvariantCulture) < DateTime.Today)
                return LicenseRestrictType.Expired;
            return type;
        }

        /// <summary>The signed expiry date; a licence that does not verify has none (an exception).</summary>
        public static DateTime GetExpireDate(string license, string publicKeyXml)
        {
            var data = VerifiedData(license, publicKeyXml);
            if (data == null)
                throw new InvalidDataException("The licence does not verify");
            // Without an Expire field, Field returns null and DateTime.Parse throws
            // ArgumentNullException.
            return DateTime.Parse(Field(data, "Expire"), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The account check shared by the login page and the admin API.
    /// </summary>
    public static class Security
    {
        public static bool ValidateUser(string userName, string password, bool useHashPassword)
        {
            // The area database is chosen from the current HTTP request, so this needs
            // HttpContext.Current. The session is created here and closed in the finally block.
            var session = new DbSession(Web.AreaManager.GetAreaConnectionString(System.Web.HttpContext.Current.Request));
            try
            {
                session.Open();
                using (var table = session.ExecuteDataTable("SELECT u.Password, u.PasswordHash, u.PasswordSalt FROM [User] u INNER JOIN Account a ON u.UserId = a.AccountId WHERE a.Account = @UserName", new SqlParam("UserName", userName)))
                {
                    // Zero rows (an unknown account) and more than one row both count as a failed
                    // login.
                    if (table.Rows.Count != 1)
                        return false;
                    var row = table.Rows[0];
                    if (!useHashPassword)
                    {
                        var stored = DbUtility.DbToString(row["Password"]);
                        // An empty stored password never matches, not even an empty input.
                        return stored.Length > 0 && stored == password;
                    }
                    var hash = DbUtility.DbToString(row["PasswordHash"]);
                    var salt = DbUtility.DbToString(row["PasswordSalt"]);
                    // The hash is recomputed with the stored salt and compared as Base64 text. A
                    // row that lacks either the hash or the salt fails.
                    return hash.Length > 0 && salt.Length > 0 && hash == CryptoUtility.GenerateHash(password, salt);
                }
            }
            finally
            {
                // Close runs only for an Active session, so nothing is closed when Open itself
                // threw.
                if (session.Active)
                    session.Close();
            }
        }
    }
}
