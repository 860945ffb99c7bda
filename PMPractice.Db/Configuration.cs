using System;
using System.Configuration;

namespace PMPractice.Db.Configuration
{
    /// <summary>
    /// The framework's part of Web.config, read once: the database's connection string, the
    /// areas database and the cloud (many areas) switch.
    /// </summary>
    public static class DbConfig
    {
        private static readonly Lazy<string> _connectionString = new Lazy<string>(() => ConfigurationManager.ConnectionStrings["AsystConnectionString"].ConnectionString);
        private static readonly Lazy<string> _areaConnectionString = new Lazy<string>(() => ConfigurationManager.ConnectionStrings["AsystAreaConnectionString"].ConnectionString);
        private static readonly Lazy<bool> _isCloud = new Lazy<bool>(() => string.Equals(ConfigurationManager.AppSettings["IsCloud"], "true", StringComparison.OrdinalIgnoreCase));

        public static string ConnectionString { get { return _connectionString.Value; } }
        public static string AreaConnectionString { get { return _areaConnectionString.Value; } }
        public static bool IsCloud { get { return _isCloud.Value; } }
    }
}

namespace PMPractice.Db.Meta.Exceptions
{
    /// <summary>The metadata could not be read: the statement that failed and why.</summary>
    public class MetadataLoadException : Exception
    {
        public MetadataLoadException(string sql, Exception inner) : base("The metadata could not be read: " + sql, inner)
        {
        }
    }
}
