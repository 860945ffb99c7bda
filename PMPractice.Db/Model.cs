/*
 * Loads the application metadata once, in the constructor, from the Meta* tables through a
 * DbSession, and serves the settings read from MetaSetting. Settings load first, then entities,
 * forms, views, pages, rule types, script libraries and data sets. Each item is built from its row
 * by its constructor, which may query its own child tables through Rows. Page masters are linked
 * only after all pages exist. The CSS and script settings are wrapped into HTML tags for pages to
 * embed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PMPractice.Db.Meta;
using PMPractice.Db.Meta.Model;

namespace PMPractice.Db
{
    /// <summary>
    /// The application's metadata (entities, forms, views, pages, rules, scripts and data sets)
    /// and its settings, read from the Meta* tables of the database.
    /// </summary>
    public class Model
    {
        /// <summary>
        /// Setting names are matched ignoring case; a name repeated in MetaSetting keeps the value
        /// of the last row read.
        /// </summary>
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Model(DbSession session)
        {
            // Session is set before any query, because Rows and the child constructors read it.
            Session = session;
            using (var table = session.ExecuteDataTable("SELECT Name, Value FROM MetaSetting"))
                foreach (DataRow row in table.Rows)
                    _settings[DbUtility.DbToString(row["Name"])] = DbUtility.DbToString(row["Value"]);

            Entities = new MetaCollection<Entity>(Rows("SELECT * FROM MetaEntity").Select(r => new Entity(this, r)));
            Forms = new MetaCollection<Form>(Rows("SELECT * FROM MetaForm").Select(r => new Form(this, r)));
            Views = new ViewCollection(Rows("SELECT * FROM MetaView").Select(r => new View(this, r)));
            Pages = new MetaCollection<Page>(Rows("SELECT * FROM MetaPage").Select(r => new Page(this, r)));
            // Runs after Pages is assigned, because ResolveMaster looks masters up in model.Pages.
            foreach (var page in Pages)
                page.ResolveMaster(this);
            RuleTypes = new MetaCollection<RuleType>(Rows("SELECT * FROM MetaRuleType").Select(r => new RuleType(this, r)));
            JSLibraries = new MetaCollection<JSLibrary>(Rows("SELECT * FROM MetaJSLibrary").Select(r => new JSLibrary(this, r)));
            DataSets = new MetaCollection<Meta.Model.DataSet>(Rows("SELECT * FROM MetaDataSet").Select(r => new Meta.Model.DataSet(this, r)));
        }

        /// <summary>
        /// Copies the rows into a list inside the using block. An SqlException is turned into a
        /// MetadataLoadException that carries the failing SQL; other exceptions pass through
        /// unchanged.
        /// </summary>
        internal IEnumerable<DataRow> Rows(string sql, params SqlParam[] parameters)
        {
            try
            {
                using (var table = Session.ExecuteDataTable(sql, parameters))
                    return table.Rows.Cast<DataRow>().ToList();
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Meta.Exceptions.MetadataLoadException(sql, e);
            }
        }

        private string Setting(string name)
        {
            string value;
            // A missing setting reads as an empty string, not null.
            return _settings.TryGetValue(name, out value) ? value : string.Empty;
        }

        public DbSession Session { get; private set; }

        /// <summary>
        /// Markers in the title are translated for the current thread; unknown ones stay as
        /// written.
        /// </summary>
        public string Title { get { return MultiLanguageUtils.TryThreadCultureString(Setting("Title")); } }
        public string Version { get { return Setting("Version"); } }
        /// <summary>The signed licence text, checked by CryptoUtility.GetCurrentRestrict.</summary>
        public string License { get { return Setting("License"); } }
        public string AdminkaMaster { get { return Setting("AdminkaMaster"); } }
        public bool IsSharepointFileStorage { get { return DbUtility.DbToBoolean(Setting("IsSharepointFileStorage")); } }

        public MetaCollection<Entity> Entities { get; private set; }
        public MetaCollection<Form> Forms { get; private set; }
        public ViewCollection Views { get; private set; }
        public MetaCollection<Page> Pages { get; private set; }
        public MetaCollection<RuleType> RuleTypes { get; private set; }
        public MetaCollection<JSLibrary> JSLibraries { get; private set; }
        public MetaCollection<Meta.Model.DataSet> DataSets { get; private set; }

        /// <summary>Whether this database keeps deputies (the Deputy table).</summary>
        public bool CheckSubstitutionVersion()
        {
            // Looks the table up in SQLite's sqlite_master catalog and returns true when the count
            // is above zero.
            return DbUtility.DbToLong(Session.ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Deputy'")) > 0;
        }

        private static string Style(string css)
        {
            // A null or empty setting gives an empty string instead of an empty tag. The CSS goes
            // in as stored, without translation.
            return string.IsNullOrEmpty(css) ? string.Empty : "<style type='text/css'>" + css + "</style>";
        }

        private static string Script(string js)
        {
            // The script's ##key## markers are translated before wrapping, so a script can carry
            // interface texts in the reader's language. Unknown keys keep their markers.
            return string.IsNullOrEmpty(js) ? string.Empty : "<script type='text/javascript'>" + MultiLanguageUtils.ReplaceSubstring(js) + "</script>";
        }

        public string CardCSSAsHTML() { return Style(Setting("CardCSS")); }
        public string CardJSAsHTML() { return Script(Setting("CardJS")); }
        public string ViewCSSAsHTML() { return Style(Setting("ViewCSS")); }
        public string ViewJSAsHTML() { return Script(Setting("ViewJS")); }
    }
}
