/*
 * Models a report definition loaded by XML serialization: data sets with their queries, report
 * parameters, custom properties and subreports. After loading, ResolveDependencies links these
 * parts in both directions. Each parameter whose valid or default values come from a data set is
 * registered on that data set. Each query parameter whose value names a report parameter is bound
 * to it, and its data set is registered on that parameter. The NeedProcess flags then order the
 * work: MarkParametersToProcess flags the parameters a data set feeds, and CanProcess holds a data
 * set back while any bound parameter still needs processing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using System.Linq;


namespace GALTARIA.Reporting
{
    [Serializable]
    public enum UsedInQueryEnum
    {
        Auto,
        False,
        True
    }

    [Serializable]
    public enum DataTypeEnum
    {
        Integer,
        Boolean,
        DateTime,
        Float,
        String
    }

    [Serializable]
    [XmlRoot("Report")]
    public class Report
    {
        [XmlArray("DataSets")]
        [XmlArrayItem("DataSet")]
        public List<DataSet> DataSets { get; set; }
        [XmlArray("ReportParameters")]
        [XmlArrayItem("ReportParameter")]
        public List<ReportParameter> Parameters { get; set; }
        [XmlArray("CustomProperties")]
        [XmlArrayItem("CustomProperty")]
        public List<CustomProperty> CustomProperties { get; set; }

        public string Name { get; set; }
	    public byte[] Definition { get; set; }
        public string Title { get; set; }

        public List<Report> Subreports { get; set; }

        /// <summary>
        /// Keeps only valid parameters with a non-empty prompt, so a valid parameter without a
        /// prompt is left out; a null Parameters list makes Where throw.
        /// </summary>
        public ReportParameter[] GetReportParameters()
        {
            return Parameters.Where(p => p.IsValid && !string.IsNullOrEmpty(p.Prompt)).ToArray();
        }


        /// <summary>
        /// Every parameter must be valid; an empty list yields true.
        /// </summary>
        public bool AreAllParametersFilled
        {
            get 
            {
                return Parameters.All(p => p.IsValid);
            }
            
        }

        // set DependentDataSets and DependentParameters
        public void ResolveDependencies()
        {
            // ToDictionary throws on duplicate data set names, and the lookups below throw
            // KeyNotFoundException when a reference names a data set that is not in the report.
            Dictionary<string, DataSet> lookup = DataSets.ToDictionary(d => d.Name);

            foreach (var p in Parameters) {
                if (p.ValidValues != null && p.ValidValues.DataSetReference != null) {
                    p.ValidValues.DataSetReference.DataSet = lookup[p.ValidValues.DataSetReference.DataSetName];
                    p.ValidValues.DataSetReference.DataSet.DependentParameters.Add(p);
                }
                // If the valid values and the default value both reference the same data set, the
                // parameter is added to its list twice.
                if (p.DefaultValue != null && p.DefaultValue.DataSetReference != null) {
                    p.DefaultValue.DataSetReference.DataSet = lookup[p.DefaultValue.DataSetReference.DataSetName];
                    p.DefaultValue.DataSetReference.DataSet.DependentParameters.Add(p);
                }
            }

            foreach (DataSet d in DataSets) {
                if (d.Query.QueryParameters != null && d.Query.QueryParameters.Any()) {
                    foreach (var qp in d.Query.QueryParameters) {
                        if (qp.Value.Contains("Parameters!")) {  // value is like ="Parameters!C1_Year.Value" or = "Parameters!PCheckForNewVersion.Value or ="Parameters!MRUUserFavoriteReports.Value"
                            // The lazy group stops at the first ".Value", so
                            // "=Parameters!C1_Year.Value" yields "C1_Year".
                            string paramName = System.Text.RegularExpressions.Regex.Match(qp.Value, @"Parameters!(.*?)\.Value").Groups[1].Value;
                            // FirstOrDefault gives null when no parameter has that name, and the
                            // Add on the next line then throws NullReferenceException.
                            qp.ReportParameter = Parameters.FirstOrDefault(pp => pp.Name == paramName);
                            qp.ReportParameter.DependentDataSets.Add(d);
                        }
                    }
                }
            }
        }
    }

    [Serializable]
    [System.Diagnostics.DebuggerDisplay("{Name}, {Table.Rows.Count} rows")]
    public class DataSet
    {
        /// <summary>
        /// NonSerialized on the field keeps the loaded table out of binary serialization, so a
        /// deserialized data set has a null Table until it is filled again.
        /// </summary>
        [NonSerialized]
        DataTable table;

        [XmlAttribute]
        public string Name { get; set; }

        public Query Query { get; set; }

        public DataTable Table { get { return table; } set { table = value; }  }

        public bool NeedProcess { get; set; }

        /// <summary>
        /// A data set can run only when it is wanted and no parameter feeding its query still waits
        /// for processing; query parameters without a report parameter, or no query parameters at
        /// all, never block it.
        /// </summary>
        public bool CanProcess { get { 
                // all dependencies must have been resolved
                return NeedProcess && (this.Query.QueryParameters == null || this.Query.QueryParameters.All(p => p.ReportParameter == null || !p.ReportParameter.NeedProcess)); 
            } 
        }

        /// <summary>
        /// Filled by ResolveDependencies with the parameters whose valid or default values come
        /// from this data set; the constructor creates the list so Add never meets null.
        /// </summary>
        public List<ReportParameter> DependentParameters { get; set; }
        public DataSet()
        {
            this.DependentParameters = new List<ReportParameter>();
        }

        // this data set is needed, so the parameters that it needs need to be updated
        public void MarkParametersToProcess()
        {
            foreach (ReportParameter p in DependentParameters) {
                p.NeedProcess = true;
            }
        }

        public bool HasNoQueryParams
        {
            get
            {
                if (this.Query.QueryParameters != null && this.Query.QueryParameters.Any()) {
                    return this.Query.QueryParameters.All(qp => !(qp.Value.StartsWith("=") && qp.Name != "@Lang") || (qp.ReportParameter != null && qp.ReportParameter.IsValid) || qp.ReportParameter == null);
                } else {
                    return true;
                }
            }
        }

        public Microsoft.Reporting.WebForms.ReportDataSource ToReportDataSource()
        {
            // The name passed here has to match the data set name used in the report definition
            // for the viewer to bind the table.
            return new Microsoft.Reporting.WebForms.ReportDataSource(Name, Table);
        }
    }

    [Serializable]
    public class Query
    {
        public string DataSourceName { get; set; }
        public CommandType CommandType { get; set; }
        public string CommandText { get; set; }
        [XmlArray("QueryParameters")]
        [XmlArrayItem("QueryParameter")]
        public List<QueryParameter> QueryParameters { get; set; }
    }

    [Serializable]
    [System.Diagnostics.DebuggerDisplay("{Name}: {Value} ({ReportParameter.GetValue()})")]
    public class QueryParameter
    {
        [XmlAttribute]
        public string Name { get; set; }
        public string Value { get; set; }

        public ReportParameter ReportParameter { get; set; }
        /// <summary>
        /// A bound report parameter supplies the value; otherwise the literal "=nothing" becomes
        /// DBNull.Value and any other text, expressions included, is passed on unchanged.
        /// </summary>
        public object GetCmdValue()
        {
            if (this.ReportParameter != null)
                return this.ReportParameter.GetCmdValue();
            else
                if (Value == "=nothing")
                    return DBNull.Value;
                else
                    return Value;
        }
    }

    [Serializable]
    public class DefaultValue
    {
        [XmlArray("Values")]
        [XmlArrayItem("Value")]
        public List<string> Values { get; set; }
        public DataSetReference DataSetReference { get; set; }
    }

    [Serializable]
    public class ValidValues
    {
        [XmlArray("ParameterValues")]
        [XmlArrayItem("ParameterValue")]
        public List<ParameterValue> ParameterValues { get; set; }
        public DataSetReference DataSetReference { get; set; }
    }

    [Serializable]
    [System.Diagnostics.DebuggerDisplay("{Label}: {Value}")]
    public class ParameterValue
    {
        /// <summary>
        /// Excluded from binary serialization, so the selection resets to false after
        /// deserialization.
        /// </summary>
        [NonSerialized]
        bool selected;
        public string Value { get; set; }
        public string Label { get; set; }
        public string Group { get; set; }

        public bool Selected { get { return selected; } set { selected = value; } }
    }

    [Serializable]
    public class CustomProperty
    {
        public string Value { get; set; }
        public string Name { get; set; }
    }
    [Serializable]
    public class ComponentMetadata
    {
        public bool HideUpdateNotifications { get; set; }
    }
}
