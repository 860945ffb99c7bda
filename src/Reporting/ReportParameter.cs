/*
 * Holds an XML-serializable report parameter declaration together with its working state: the
 * valid values, the selected values and the dependent data sets. That state is marked
 * NonSerialized, so binary serialization carries only the declaration. Values arrive through
 * SetValues and selections through either SetSelectedValues overload. Invalidate then trims the
 * selections to the valid values, and GetCmdValue or ToRuntimeParameter hands them to a query or
 * the viewer. ParameterEvaluator reduces "=..." expressions to values and reads other parameters
 * through GetCmdValue. DataSetReference ties a data set to a parameter, and
 * ParameterValidationResult collects messages by parameter name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using PMPractice.Db;
using Viewer = Microsoft.Reporting.WebForms;

namespace GALTARIA.Reporting
{
    /// <summary>
    /// A parameter of a report definition: its declaration (read from the definition) and, while
    /// the page works, its valid values, selected values and the data sets that wait for it.
    /// </summary>
    [Serializable]
    public class ReportParameter
    {
        [NonSerialized]
        private List<ParameterValue> values;
        [NonSerialized]
        private string[] selectedValues;
        [NonSerialized]
        private List<DataSet> dependentDataSets = new List<DataSet>();

        [XmlAttribute]
        public string Name { get; set; }
        public DataTypeEnum DataType { get; set; }
        public bool Nullable { get; set; }
        public bool AllowBlank { get; set; }
        public bool MultiValue { get; set; }
        public bool Hidden { get; set; }
        public string Prompt { get; set; }
        public UsedInQueryEnum UsedInQuery { get; set; }
        public ValidValues ValidValues { get; set; }
        public DefaultValue DefaultValue { get; set; }

        /// <summary>The values to choose from (null while there are none yet).</summary>
        [XmlIgnore]
        public List<ParameterValue> Values { get { return values; } }

        [XmlIgnore]
        public string[] SelectedValues { get { return selectedValues; } }

        /// <summary>
        /// Binary deserialization skips the field initializer of a NonSerialized field, so the list
        /// is recreated here when it comes back null.
        /// </summary>
        [XmlIgnore]
        public List<DataSet> DependentDataSets { get { return dependentDataSets ?? (dependentDataSets = new List<DataSet>()); } }

        /// <summary>Set while the parameter's values wait for a data set.</summary>
        [XmlIgnore]
        public bool NeedProcess { get; set; }

        /// <summary>A parameter is filled when it has a value, or may be left empty.</summary>
        [XmlIgnore]
        public bool IsValid
        {
            get
            {
                // A lone empty selection counts as a value only when AllowBlank or Nullable is
                // set. For example, [""] with both false skips this branch and reaches the
                // fallback below, which returns false.
                if (selectedValues != null && selectedValues.Length > 0 && !(selectedValues.Length == 1 && string.IsNullOrEmpty(selectedValues[0]) && !AllowBlank && !Nullable))
                    return true;
                // With no usable selection, the parameter is still valid if it is Nullable, or if
                // it is a String that allows blanks.
                return Nullable || (AllowBlank && DataType == DataTypeEnum.String);
            }
        }

        /// <summary>The single value (the first selected one), or null.</summary>
        [XmlIgnore]
        public object Value { get { return selectedValues == null || selectedValues.Length == 0 ? null : selectedValues[0]; } }

        /// <summary>
        /// The fixed valid-value list, the fixed default list, and a data-set default whose DataSet
        /// and Table are already loaded.
        /// </summary>
        public bool IsFixedListValue { get { return ValidValues != null && ValidValues.ParameterValues != null && ValidValues.ParameterValues.Count > 0; } }
        public bool IsFixedDefListValue { get { return DefaultValue != null && DefaultValue.Values != null && DefaultValue.Values.Count > 0; } }
        public bool IsDataSetDefListValue { get { return DefaultValue != null && DefaultValue.DataSetReference != null && DefaultValue.DataSetReference.DataSet != null && DefaultValue.DataSetReference.DataSet.Table != null; } }

        public void SetValues(List<ParameterValue> parameterValues)
        {
            values = parameterValues;
        }

        /// <summary>Selects values; one text with commas selects several for a multi-value parameter.</summary>
        public void SetSelectedValues(params string[] selected)
        {
            // Only a single element is split. For example, "1,2,3" on a multi-value parameter
            // becomes ["1","2","3"], while a single-value parameter keeps "1,2,3" as one value.
            if (selected != null && selected.Length == 1 && MultiValue && selected[0] != null && selected[0].Contains(","))
                selected = selected[0].Split(',');
            selectedValues = selected;
        }

        /// <summary>Selects an evaluated value: several values, one value, or none for null.</summary>
        public void SetSelectedValues(object value)
        {
            // Null and DBNull clear the selection. A DateTime is written as dd.MM.yyyy so that
            // GetCmdValue can parse it back. Other values use the invariant culture, so 1.5
            // becomes "1.5". A string argument goes to the params overload.
            if (value == null || value is DBNull)
                SetSelectedValues(new string[0]);
            else if (value is string[])
                SetSelectedValues((string[])value);
            else
                SetSelectedValues(value is DateTime ? ((DateTime)value).ToString("dd.MM.yyyy") : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>Keeps only the selected values that are among the valid ones, and marks the choice in them.</summary>
        public void Invalidate()
        {
            if (values == null)
                return;
            // Filtering comes before marking, so Selected reflects only the surviving selections.
            // Matching is exact and case-sensitive.
            if (selectedValues != null)
                selectedValues = selectedValues.Where(s => values.Any(v => v.Value == s)).ToArray();
            foreach (var value in values)
                value.Selected = selectedValues != null && selectedValues.Contains(value.Value);
        }

        /// <summary>
        /// Sets NeedProcess on each data set registered in DependentDataSets.
        /// </summary>
        public void MarkDataSetsToProcess()
        {
            foreach (var dataSet in DependentDataSets)
                dataSet.NeedProcess = true;
        }

        public IEnumerable<ParameterValue> ToListItems()
        {
            // Unlike Invalidate, this marks Selected without dropping unknown selections. It
            // returns the same list instance, or a new empty one when there are no values.
            foreach (var value in values ?? new List<ParameterValue>())
                value.Selected = selectedValues != null && selectedValues.Contains(value.Value);
            return values ?? new List<ParameterValue>();
        }

        public bool GetIsChecked()
        {
            bool result;
            // True only when the first selected value parses as a boolean true; null or any other
            // text gives false.
            return bool.TryParse(Convert.ToString(Value), out result) && result;
        }

        public object GetValue()
        {
            // A multi-value parameter returns the whole array, which may be null; otherwise the
            // first value.
            return MultiValue ? (object)selectedValues : Value;
        }

        /// <summary>The value for a query: a date parsed from dd.MM.yyyy, several values joined by commas.</summary>
        public object GetCmdValue()
        {
            // A multi-value selection of ["1","2"] becomes "1,2". An empty selection, or an empty
            // first value, becomes DBNull.
            if (selectedValues == null || selectedValues.Length == 0)
                return DBNull.Value;
            if (MultiValue)
                return string.Join(",", selectedValues);
            if (DataType == DataTypeEnum.DateTime)
            {
                DateTime date;
                // The accepted formats are the ones produced by SetSelectedValues(DateTime) and by
                // the Today()/Now() expressions. If parsing fails, the raw text is returned below.
                if (DateTime.TryParseExact(selectedValues[0], new[] { "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss" }, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out date))
                    return date;
            }
            return string.IsNullOrEmpty(selectedValues[0]) ? (object)DBNull.Value : selectedValues[0];
        }

        public Viewer.ReportParameter ToRuntimeParameter()
        {
            // A null selection becomes an empty array.
            return new Viewer.ReportParameter(Name, selectedValues ?? new string[0]);
        }

        /// <summary>
        /// Only Name, MultiValue and the values are copied; every other declaration field keeps its
        /// default.
        /// </summary>
        public static explicit operator ReportParameter(Viewer.ReportParameterInfo info)
        {
            if (info == null)
                return null;
            var parameter = new ReportParameter { Name = info.Name, MultiValue = info.MultiValue };
            // For a multi-value parameter, a single value that contains commas is split by
            // SetSelectedValues.
            parameter.SetSelectedValues(info.Values.ToArray());
            return parameter;
        }
    }

    /// <summary>A data set whose rows give a parameter's valid or default values.</summary>
    [Serializable]
    public class DataSetReference
    {
        [NonSerialized]
        private DataSet dataSet;

        public string DataSetName { get; set; }
        public string ValueField { get; set; }
        public string LabelField { get; set; }

        [XmlIgnore]
        public DataSet DataSet { get { return dataSet; } set { dataSet = value; } }
    }

    /// <summary>The messages of the parameters whose values are not accepted.</summary>
    public class ParameterValidationResult
    {
        public ParameterValidationResult()
        {
            Errors = new Dictionary<string, string>();
        }

        public Dictionary<string, string> Errors { get; private set; }

        public bool HasErrors { get { return Errors.Count > 0; } }

        public void AddError(string parameterName, string message)
        {
            // A second message for the same parameter replaces the first.
            Errors[parameterName] = message;
        }
    }

    /// <summary>
    /// Works out a "=..." value of a query or default: =Parameters!Name.Value (the parameter's
    /// value), =User!UserID (the user), =Today() and =Now(), ="text", and a plain text.
    /// </summary>
    public class ParameterEvaluator
    {
        private readonly string _expression;

        private ParameterEvaluator(string expression)
        {
            // A null expression becomes empty, and surrounding spaces are trimmed before any
            // matching.
            _expression = (expression ?? string.Empty).Trim();
        }

        public string Name { get; private set; }

        public static ParameterEvaluator GetEvaluator(string name, string expression)
        {
            return new ParameterEvaluator(expression) { Name = name };
        }

        public object Evaluate(IEnumerable<Viewer.ReportParameterInfo> parameters, string userId, DbSession session)
        {
            // Each viewer parameter is converted through the explicit operator, so references read
            // the viewer's current values.
            return Evaluate(parameters.Select(p => (ReportParameter)p), userId, session);
        }

        public object Evaluate(IEnumerable<ReportParameter> parameters, string userId, DbSession session)
        {
            // The leading "=" is optional, so "Today()" and "=Today()" evaluate alike.
            var text = _expression.StartsWith("=") ? _expression.Substring(1).Trim() : _expression;
            // The lazy capture is anchored by $, so "Parameters!Region.Value" captures "Region".
            var match = Regex.Match(text, @"^Parameters!(.*?)\.Value$");
            if (match.Success)
            {
                var parameter = parameters.FirstOrDefault(p => p.Name == match.Groups[1].Value);
                // The name lookup is case-sensitive. An unknown parameter gives null, while a
                // known one with no value gives DBNull.
                return parameter == null ? null : parameter.GetCmdValue();
            }
            if (string.Equals(text, "User!UserID", StringComparison.OrdinalIgnoreCase))
                return userId;
            if (string.Equals(text, "Today()", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "Today", StringComparison.OrdinalIgnoreCase))
                return DateTime.Today.ToString("dd.MM.yyyy");
            if (string.Equals(text, "Now()", StringComparison.OrdinalIgnoreCase))
                return DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            if (string.Equals(text, "nothing", StringComparison.OrdinalIgnoreCase))
                return null;
            // ="abc" yields abc. A lone quote is too short to strip and falls through as text.
            if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
                return text.Substring(1, text.Length - 2);
            // Any other text is returned as is, so "=42" gives "42".
            return text;
        }
    }
}
