/*
 * Translates ##key## markers in texts into the reader's language, English or Russian. Init sets
 * the thread culture from the user's account and loads that language's Translation rows into a
 * per-thread table. The replace methods look each marker up there first and fall back to the
 * built-in MLResources texts, which pick their column from the same thread culture. Because the
 * table is thread-static, Init must run on the thread that later translates. A thread that never
 * ran it uses only the built-in texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace PMPractice.Db
{
    /// <summary>
    /// A text column that holds ##key## markers translated for the reader's language.
    /// </summary>
    public class MLString
    {
        /// <summary>
        /// Value is kept as given; ToString returns it with its markers untranslated.
        /// </summary>
        public MLString(string value) { Value = value; }
        public string Value { get; private set; }
        public override string ToString() { return Value; }
    }

    /// <summary>
    /// The language of the request, the interface texts and the translation table.
    /// </summary>
    public static class MultiLanguageUtils
    {
        /// <summary>Encloses a translation key: ##key##.</summary>
        public const string MagicString = "##";

        /// <summary>
        /// Each thread has its own table, which is null until Init runs there. A pooled thread
        /// keeps the table from the last Init that ran on it.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, string> _translations;

        public static string CurrentLanguage
        {
            // Any language other than English maps to "ru", so a German culture, for example,
            // still gets the Russian texts.
            get { return Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName == "en" ? "en" : "ru"; }
        }

        /// <summary>
        /// One shared instance. It holds no state of its own, because its texts are static and the
        /// language is read on each call.
        /// </summary>
        public static MLResources Resources { get; } = new MLResources();

        /// <summary>
        /// Sets the thread culture from the signed-in user's language (Account.Lang; Russian when
        /// none) and loads the translation table of that language.
        /// </summary>
        public static void Init(HttpContext context, DbSession session)
        {
            // With no context, no user or an empty user name, lang stays null and the culture
            // becomes ru-RU. Only an account Lang of exactly "en" selects en-US.
            string lang = null;
            var name = context != null && context.User != null ? context.User.Identity.Name : null;
            if (!string.IsNullOrEmpty(name))
                lang = DbUtility.DbToString(session.ExecuteScalar("SELECT Lang FROM Account WHERE Account = @Account", new SqlParam("Account", name)));
            // The culture must be set before the query below, because CurrentLanguage reads it to
            // choose which Translation rows to load.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(lang == "en" ? "en-US" : "ru-RU");
            // Keys ignore case, and a repeated Name keeps its last value. The table is filled
            // completely before it is assigned, so the thread never holds a half-filled table.
            var translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var table = session.ExecuteDataTable("SELECT Name, Value FROM Translation WHERE Lang = @Lang", new SqlParam("Lang", CurrentLanguage)))
                foreach (System.Data.DataRow row in table.Rows)
                    translations[DbUtility.DbToString(row["Name"])] = DbUtility.DbToString(row["Value"]);
            _translations = translations;
        }

        private static string Translate(string marker)
        {
            string value;
            // The lookup uses the whole marker, ## signs included. Before Init on this thread the
            // table is null, so every lookup goes to MLResources.
            if (_translations != null && _translations.TryGetValue(marker, out value))
                return value;
            // Trim('#') strips every leading and trailing #, so "##ViewFind##" becomes "ViewFind",
            // which gives "Find" under en-US. An unknown key such as "##Nope##" gives null.
            return Resources.Find(marker.Trim('#'));
        }

        /// <summary>Replaces every ##key## with its translation; unknown keys stay as they are.</summary>
        public static string ReplaceSubstring(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            // A key is the shortest run of characters other than #, <, > and quotes between two ##
            // pairs, so "##Add## and ##Error##" yields two matches, and a marker cannot span a tag
            // or an attribute quote. For an unknown key the whole match is returned, leaving
            // "##Nope##" unchanged. Null and empty text come back as given.
            return Regex.Replace(text, MagicString + @"([^#<>""']+?)" + MagicString, m => Translate(m.Value) ?? m.Value);
        }

        /// <summary>The text in the thread's language; an unknown key is shown without its markers.</summary>
        public static string ThreadCultureString(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            // Uses the same pattern as ReplaceSubstring, but an unknown key yields group 1, so
            // "##Nope##" becomes "Nope".
            return Regex.Replace(text, MagicString + @"([^#<>""']+?)" + MagicString, m => Translate(m.Value) ?? m.Groups[1].Value);
        }

        /// <summary>As ThreadCultureString, but leaves the text unchanged when a key is unknown.</summary>
        public static string TryThreadCultureString(string text)
        {
            // Delegates wholly to ReplaceSubstring, so the two return the same result for every
            // text.
            return ReplaceSubstring(text);
        }
    }

    /// <summary>
    /// Interface texts in Russian and English.
    /// </summary>
    public class MLResources
    {
        /// <summary>
        /// Each entry holds the Russian text at index 0 and the English text at index 1. Keys use
        /// the default comparer, so case matters here, unlike in the Translation table. Texts with
        /// {0} keep the placeholder, which Find does not fill.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "AMAccess", new[] { "Доступ", "Access" } },
            { "AMAddMoveRules", new[] { "Добавить правило перехода", "Add move rule" } },
            { "AMAgreement", new[] { "Согласование", "Agreement" } },
            { "AMDefaultRights", new[] { "Права по умолчанию", "Default rights" } },
            { "AMDocuments", new[] { "Документы", "Documents" } },
            { "AMElements", new[] { "Элементы формы", "Form elements" } },
            { "AMFields", new[] { "Поля", "Fields" } },
            { "AMHide", new[] { "Скрыто", "Hidden" } },
            { "AMMoveRules", new[] { "Правила перехода", "Move rules" } },
            { "AMOptional", new[] { "Необязательно", "Optional" } },
            { "AMOtherRoles", new[] { "Прочие роли", "Other roles" } },
            { "AMOtherUsers", new[] { "Прочие пользователи", "Other users" } },
            { "AMPhases", new[] { "Фазы", "Phases" } },
            { "AMPoints", new[] { "Контрольные точки", "Points" } },
            { "AMRead", new[] { "Чтение", "Read" } },
            { "AMRequired", new[] { "Обязательно", "Required" } },
            { "AMRoles", new[] { "Роли", "Roles" } },
            { "AMSelectEntity", new[] { "Выберите сущность", "Select an entity" } },
            { "AMSelectPhase", new[] { "Выберите фазу", "Select a phase" } },
            { "AMWrite", new[] { "Запись", "Write" } },
            { "ASPXLicenseExpired", new[] { "Срок действия лицензии истёк", "The licence has expired" } },
            { "ASPXLicenseInvalid", new[] { "Лицензия недействительна или отсутствует", "The licence is invalid or missing" } },
            { "ASPXPhases", new[] { "Фазы", "Phases" } },
            { "Add", new[] { "Добавить", "Add" } },
            { "Entities", new[] { "Сущности", "Entities" } },
            { "Error", new[] { "Ошибка", "Error" } },
            { "ErrorAttachDocument", new[] { "Приложите документ: {0}", "Attach the document: {0}" } },
            { "ErrorFillField", new[] { "Заполните поле: {0}", "Fill in the field: {0}" } },
            { "ErrorFillRole", new[] { "Заполните роль: {0}", "Fill in the role: {0}" } },
            { "ErrorFindReport", new[] { "Отчёт {0} не найден", "Report {0} not found" } },
            { "ErrorFirstPhase", new[] { "Это первая фаза", "This is the first phase" } },
            { "ErrorIncorrectIncomingParameters", new[] { "Некорректные входные параметры", "Incorrect incoming parameters" } },
            { "ErrorLastPhase", new[] { "Это последняя фаза", "This is the last phase" } },
            { "ErrorMovePreviousNotCompleted", new[] { "Возврат на предыдущую фазу не выполнен", "Moving back was not done" } },
            { "ErrorMoveToArchive", new[] { "Есть незакрытые контрольные точки", "There are open points" } },
            { "ErrorNotEnoughInfo", new[] { "Недостаточно информации для перехода", "Not enough information to move" } },
            { "ErrorOnCheckSave", new[] { "Ошибка проверки при сохранении", "Check failed on save" } },
            { "ErrorOnlyForFunctionalAdmin", new[] { "Только для функционального администратора", "Only for a functional administrator" } },
            { "ErrorPointMustBeCreated", new[] { "Создайте контрольную точку: {0}", "Create the point: {0}" } },
            { "ErrorPointMustBeFinished", new[] { "Завершите контрольную точку: {0}", "Finish the point: {0}" } },
            { "ErrorTooLongText", new[] { "Слишком длинный текст", "The text is too long" } },
            { "LicenseError", new[] { "Ошибка лицензии", "Licence error" } },
            { "LocalProfileHidden", new[] { "Скрыто", "Hidden" } },
            { "LocalProfileMode", new[] { "Режим", "Mode" } },
            { "LocalProfileRecommended", new[] { "Рекомендуется", "Recommended" } },
            { "LocalProfileRequired", new[] { "Обязательно", "Required" } },
            { "NotAllowedViews", new[] { "Нет доступных представлений", "No views are allowed" } },
            { "NotFoundForm", new[] { "Форма {0} не найдена", "Form {0} not found" } },
            { "NotFoundHandler", new[] { "Обработчик {0} не найден", "Handler {0} not found" } },
            { "ReportingNotFound", new[] { "Ничего не найдено", "Nothing found" } },
            { "ReportingRefresh", new[] { "Обновить", "Refresh" } },
            { "ReportingSelectAll", new[] { "Выбрать все", "Select all" } },
            { "ReportingSelectedAll", new[] { "Выбраны все", "All selected" } },
            { "ReportingSelectedCount", new[] { "Выбрано: {0}", "Selected: {0}" } },
            { "SystemEntities", new[] { "Системные сущности", "System entities" } },
            { "UserLocked", new[] { "пользователь заблокирован", "the user is locked" } },
            { "UserNotFA", new[] { "Вы не функциональный администратор", "You are not a functional administrator" } },
            { "UserNotFound", new[] { "пользователь не найден", "the user is not found" } },
            { "ViewAdd", new[] { "Добавить", "Add" } },
            { "ViewClearFilter", new[] { "Сбросить фильтр", "Clear filter" } },
            { "ViewCollapseAll", new[] { "Свернуть все", "Collapse all" } },
            { "ViewDelete", new[] { "Удалить", "Delete" } },
            { "ViewExpandAll", new[] { "Развернуть все", "Expand all" } },
            { "ViewExport", new[] { "Экспорт", "Export" } },
            { "ViewExtendFilter", new[] { "Расширенный фильтр", "Extended filter" } },
            { "ViewFind", new[] { "Поиск", "Find" } },
            { "ViewRefresh", new[] { "Обновить", "Refresh" } },
            { "ViewSample", new[] { "Шаблон", "Sample" } },
            { "ViewSampleDefault", new[] { "По умолчанию", "Default" } },
            { "ViewSampleDelete", new[] { "Удалить шаблон", "Delete sample" } },
            { "ViewSampleSaveAs", new[] { "Сохранить как", "Save as" } },
            { "План", new[] { "План", "Plan" } },
            { "Факт", new[] { "Факт", "Actual" } },
        };

        /// <summary>The text of a key in the thread's language, or null.</summary>
        public string Find(string key)
        {
            string[] texts;
            // Picks index 1 under an English culture and 0 otherwise. An unknown key gives null,
            // which ReplaceSubstring turns back into the marker and ThreadCultureString into the
            // bare key.
            return Texts.TryGetValue(key, out texts) ? texts[MultiLanguageUtils.CurrentLanguage == "en" ? 1 : 0] : null;
        }

        /// <summary>
        /// Each property below passes its own name as the key, so a property whose key were missing
        /// from Texts would read null.
        /// </summary>
        private string this[string key] { get { return Find(key); } }

        /// <summary>
        /// Several keys, for example ReportingRefresh, LicenseError and ErrorFindReport, have no
        /// property here and are reachable only through Find or a ##key## marker.
        /// </summary>
        public string AMAccess => this["AMAccess"];
        public string AMAddMoveRules => this["AMAddMoveRules"];
        public string AMAgreement => this["AMAgreement"];
        public string AMDefaultRights => this["AMDefaultRights"];
        public string AMDocuments => this["AMDocuments"];
        public string AMElements => this["AMElements"];
        public string AMFields => this["AMFields"];
        public string AMHide => this["AMHide"];
        public string AMMoveRules => this["AMMoveRules"];
        public string AMOptional => this["AMOptional"];
        public string AMOtherRoles => this["AMOtherRoles"];
        public string AMOtherUsers => this["AMOtherUsers"];
        public string AMPhases => this["AMPhases"];
        public string AMPoints => this["AMPoints"];
        public string AMRead => this["AMRead"];
        public string AMRequired => this["AMRequired"];
        public string AMRoles => this["AMRoles"];
        public string AMSelectEntity => this["AMSelectEntity"];
        public string AMSelectPhase => this["AMSelectPhase"];
        public string AMWrite => this["AMWrite"];
        public string ASPXLicenseExpired => this["ASPXLicenseExpired"];
        public string ASPXLicenseInvalid => this["ASPXLicenseInvalid"];
        public string ASPXPhases => this["ASPXPhases"];
        public string Add => this["Add"];
        public string Entities => this["Entities"];
        public string Error => this["Error"];
        public string ErrorAttachDocument => this["ErrorAttachDocument"];
        public string ErrorFillField => this["ErrorFillField"];
        public string ErrorFillRole => this["ErrorFillRole"];
        public string ErrorFirstPhase => this["ErrorFirstPhase"];
        public string ErrorIncorrectIncomingParameters => this["ErrorIncorrectIncomingParameters"];
        public string ErrorLastPhase => this["ErrorLastPhase"];
        public string ErrorMovePreviousNotCompleted => this["ErrorMovePreviousNotCompleted"];
        public string ErrorMoveToArchive => this["ErrorMoveToArchive"];
        public string ErrorNotEnoughInfo => this["ErrorNotEnoughInfo"];
        public string ErrorOnCheckSave => this["ErrorOnCheckSave"];
        public string ErrorOnlyForFunctionalAdmin => this["ErrorOnlyForFunctionalAdmin"];
        public string ErrorPointMustBeCreated => this["ErrorPointMustBeCreated"];
        public string ErrorPointMustBeFinished => this["ErrorPointMustBeFinished"];
        public string ErrorTooLongText => this["ErrorTooLongText"];
        public string LocalProfileHidden => this["LocalProfileHidden"];
        public string LocalProfileMode => this["LocalProfileMode"];
        public string LocalProfileRecommended => this["LocalProfileRecommended"];
        public string LocalProfileRequired => this["LocalProfileRequired"];
        public string NotAllowedViews => this["NotAllowedViews"];
        public string NotFoundForm => this["NotFoundForm"];
        public string NotFoundHandler => this["NotFoundHandler"];
        public string SystemEntities => this["SystemEntities"];
        public string UserLocked => this["UserLocked"];
        public string UserNotFA => this["UserNotFA"];
        public string UserNotFound => this["UserNotFound"];
        public string ViewAdd => this["ViewAdd"];
        public string ViewClearFilter => this["ViewClearFilter"];
        public string ViewCollapseAll => this["ViewCollapseAll"];
        public string ViewDelete => this["ViewDelete"];
        public string ViewExpandAll => this["ViewExpandAll"];
        public string ViewExport => this["ViewExport"];
        public string ViewExtendFilter => this["ViewExtendFilter"];
        public string ViewFind => this["ViewFind"];
        public string ViewRefresh => this["ViewRefresh"];
        public string ViewSample => this["ViewSample"];
        public string ViewSampleDefault => this["ViewSampleDefault"];
        public string ViewSampleDelete => this["ViewSampleDelete"];
        public string ViewSampleSaveAs => this["ViewSampleSaveAs"];
    }
}
