/*
 * Reads each setting from the appSettings section of the configuration once, when the single
 * shared instance behind Default is built, and falls back to the default given for each key. Text
 * gives the raw string, Number parses an invariant-culture integer and Flag parses True or False.
 * The setters let code replace a value on Default afterwards; later readers of Default see it, and
 * nothing is written back to the configuration.
 */
using System;
using System.Configuration;
using System.Globalization;

namespace GALTARIA.Properties
{
    /// <summary>
    /// The application's settings, read from the appSettings of Web.config (the defaults below
    /// stand where a key is absent).
    /// </summary>
    public sealed class Settings
    {
        /// <summary>
        /// Created once, together with the type, so each key is read only at that moment; a value
        /// the configuration gets later does not reach this instance.
        /// </summary>
        public static Settings Default { get; } = new Settings();

        private static string Text(string key, string defaultValue = "")
        {
            // A key present with an empty value gives the empty string, not the default.
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        private static int Number(string key, int defaultValue)
        {
            var text = ConfigurationManager.AppSettings[key];
            // A present value that is not an integer, an empty one included, throws
            // FormatException; "25" gives 25 whatever the server's culture.
            return text == null ? defaultValue : int.Parse(text, CultureInfo.InvariantCulture);
        }

        private static bool Flag(string key, bool defaultValue)
        {
            var text = ConfigurationManager.AppSettings[key];
            // Only True or False, in any letter case, parse; anything else, an empty value
            // included, throws FormatException.
            return text == null ? defaultValue : bool.Parse(text);
        }

        public string AreaBackupFilePath { get; set; } = Text("AreaBackupFilePath");
        public string AreaBackupPath { get; set; } = Text("AreaBackupPath");
        public string AreaHost { get; set; } = Text("AreaHost");
        public string AsystToken { get; set; } = Text("AsystToken", ".ASPXAUTH");
        public string FilestreamDomain { get; set; } = Text("FilestreamDomain");
        public string FilestreamName { get; set; } = Text("FilestreamName");
        public string FilestreamPassword { get; set; } = Text("FilestreamPassword");
        public string LinkHost { get; set; } = Text("LinkHost");
        public int MailRetryLimit { get; set; } = Number("MailRetryLimit", 3);
        public bool ReportHardApply { get; set; } = Flag("ReportHardApply", false);
        public int ReportingQueryTimeout { get; set; } = Number("ReportingQueryTimeout", 30);
        public bool RequestTrace { get; set; } = Flag("RequestTrace", false);
        public string RouteConfig { get; set; } = Text("RouteConfig");
        public string SPDocumentsFolder { get; set; } = Text("SPDocumentsFolder");
        public string SPDocumentsSiteUrl { get; set; } = Text("SPDocumentsSiteUrl");
        public string SendFileMode { get; set; } = Text("SendFileMode", "Classic");
        public bool SharedModelMode { get; set; } = Flag("SharedModelMode", false);
        public string SmtpEmail { get; set; } = Text("SmtpEmail");
        public string SmtpPassword { get; set; } = Text("SmtpPassword");
        public int SmtpPort { get; set; } = Number("SmtpPort", 25);
        public string SmtpServer { get; set; } = Text("SmtpServer", "127.0.0.1");
        public bool UseHashPassword { get; set; } = Flag("UseHashPassword", false);
    }
}
