using System.Text;

namespace GALTARIA.Properties
{
    /// <summary>
    /// Resources of the site.
    /// </summary>
    public static class Resources
    {
        /// <summary>An empty report definition, shown before a report's own is loaded.</summary>
        public static byte[] Blank
        {
            get
            {
                return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><Report><DataSets /><ReportParameters /><CustomProperties /></Report>");
            }
        }
    }
}
