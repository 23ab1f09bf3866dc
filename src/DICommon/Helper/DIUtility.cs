using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace DICommon.Helper
{
    /// <summary>
    /// Turns CSV and JSON metadata files into XML, the form a generic configuration's XPaths read.
    /// </summary>
    public static class DIUtility
    {
        /// <summary>
        /// &lt;root&gt; with one &lt;row&gt; per line; each cell an element named after its header
        /// (withHeader) or column1, column2... Quoted cells may hold the separator and "" for a quote.
        /// </summary>
        /// <param name="trimValues">true: spaces around the cells are removed</param>
        public static XmlDocument ConvertCsvtoXml(string path, char separator, bool withHeader, bool trimValues)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("root");
            doc.AppendChild(root);
            string[] header = null;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Length == 0)
                {
                    continue;
                }
                List<string> cells = SplitCsvLine(line, separator, trimValues);
                if (withHeader && header == null)
                {
                    header = cells.ConvertAll(XmlConvert.EncodeLocalName).ToArray();
                    continue;
                }
                XmlElement row = doc.CreateElement("row");
                for (int i = 0; i < cells.Count; i++)
                {
                    XmlElement cell = doc.CreateElement(header != null && i < header.Length ? header[i] : "column" + (i + 1));
                    cell.InnerText = cells[i];
                    row.AppendChild(cell);
                }
                root.AppendChild(row);
            }
            return doc;
        }

        /// <summary>
        /// The JSON under a &lt;root&gt; element: properties become elements, an array repeated
        /// elements of the property's name, a top-level array repeated &lt;item&gt; elements.
        /// </summary>
        public static XmlDocument ConvertJsontoXml(string path)
        {
            string json = File.ReadAllText(path).Trim();
            if (json.StartsWith("["))
            {
                json = "{\"item\":" + json + "}";
            }
            return JsonConvert.DeserializeXmlNode(json, "root");
        }

        private static List<string> SplitCsvLine(string line, char separator, bool trimValues)
        {
            List<string> cells = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == separator && !quoted)
                {
                    cells.Add(trimValues ? cell.ToString().Trim() : cell.ToString());
                    cell.Clear();
                }
                else
                {
                    cell.Append(c);
                }
            }
            cells.Add(trimValues ? cell.ToString().Trim() : cell.ToString());
            return cells;
        }
    }
}
