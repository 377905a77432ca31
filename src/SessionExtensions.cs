/*
 * Adds Session helpers. GetActionData reads one typed value from CustomActionData, and
 * ExtractDatabase writes installer database tables to a file as XML or HTML. Both export paths
 * query each table with its own select string and receive all fields as one flat list, which they
 * cut into rows by counting the table's columns. A table whose query fails is logged and left
 * empty, and the rest of the output is still written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;

namespace CustomActions.Common    
{
    public static class SessionExtensions
    {
        /// <summary>
        /// Returns the value for parameterName converted to T, or defaultValue when the key is
        /// absent, and logs the name and value either way. Conversion uses Convert.ChangeType, so
        /// for bool the text must read True or False in any case. A present but empty value comes
        /// back as an empty string for string, while for bool it throws FormatException to the
        /// caller.
        /// </summary>
        public static T GetActionData<T>(this Session session, string parameterName, T defaultValue)
        {
            if (string.IsNullOrEmpty(parameterName))
            {
                throw new ArgumentNullException(nameof(parameterName));
            }

            if (!session.CustomActionData.ContainsKey(parameterName))
            {
                session.Log(string.Format("{0}=(EMPTY)", parameterName));
                return defaultValue;
            }

            var value = session.CustomActionData[parameterName];
            session.Log(string.Format("{0}={1}", parameterName, value));

            return (T)Convert.ChangeType(value, typeof(T));
        }
        /// <summary>
        /// The format is matched without regard to case. Any value other than xml or html writes
        /// nothing.
        /// </summary>
        public static void ExtractDatabase(this Session session, string outputFile, string format)
        {
            if (format.ToLower() == "xml")
            {
                ExtractXml(session, outputFile);
            }
            if (format.ToLower()=="html")
            {
                ExtractHtml(session, outputFile);
            }
        }
        private static void ExtractXml(Session session, string outputFile)
        {
            XDocument xml = GetXml(session);
            xml.Save(outputFile);
        }

        private static XDocument GetXml(Session session)
        {
            XDocument xml = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"));

            try
            {
                var root = new XElement("database");
                var tables = new XElement("tables");

                // Only this table is exported, so the XML holds at most one table element.
                string[] tableNames = { "ModuleSignature" };

                foreach (string tableName in tableNames)
                {
                    TableInfo table = null;
                    try
                    {
                        table = session.Database.Tables[tableName];
                    }
                    catch (Exception ex)
                    {
                        session.Log($"GetXml failed to get table: {tableName}. {ex.Message}");
                        continue;
                    }

                    // Tables with no named column are skipped.
                    bool hasColumns = table.Columns.Any(c => !string.IsNullOrEmpty(c.Name));
                    if (!hasColumns)
                    {
                        continue;
                    }

                    var tableElement = new XElement(
                            "table",
                            new XAttribute("name", table.Name));
                    // The finally adds the table element even when the query fails, so a failed
                    // table shows up empty rather than missing.
                    try
                    {
                        try
                        {
                            var fields = session.Database.ExecuteStringQuery(table.SqlSelectString);

                            // Fields arrive row after row in one list. fieldIndex counts from 1 to
                            // the column count, starting a row at 1 and adding it at the last
                            // column. E.g. with 3 columns, 6 fields make two rows, and the counter
                            // resets after fields 3 and 6.
                            int fieldIndex = 0;
                            int numberOfFields = table.Columns.Count;

                            XElement row = null;
                            foreach (string field in fields)
                            {
                                fieldIndex++;
                                if (fieldIndex == 1)
                                {
                                    row = new XElement("row");
                                }
                                string text = null;
                                if (string.IsNullOrEmpty(field))
                                {
                                    text = "";
                                }
                                else
                                {
                                    // XAttribute escapes text when the document is saved.
                                    text = field;
                                }
                                // Each field becomes an attribute named after the column at the
                                // same position. A column name that is not a valid XML name
                                // throws, and the catch below logs it.
                                row.Add(new XAttribute(table.Columns[fieldIndex-1].Name, text));
                                if (fieldIndex == numberOfFields)
                                {
                                    tableElement.Add(row);
                                    fieldIndex = 0;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            session.Log($"GetXml failed: {ex.Message}");
                        }
                    }
                    finally
                    {
                        tables.Add(tableElement);
                    }
                }

                root.Add(tables);
                xml.Add(root);
            }
            catch (Exception ex)
            {
                session.Log("GetXml failed: " + ex.ToString());
            }
            // The document is returned even after a failure; at worst it holds only the
            // declaration.
            return xml;
        }



        /// <summary>
        /// Writes every table of the database as a heading and a bordered HTML table, starting with
        /// a header row of column names. The file is written only once the whole page is built.
        /// </summary>
        private static void ExtractHtml(Session session, string outputFile)
        {
            try
            {
                StringBuilder html = new StringBuilder();

                html.AppendLine("<html>");
                html.AppendLine("<style>");
                html.AppendLine("th { background-color:dodgerblue; color:white; }");
                html.AppendLine("</style>");
                html.AppendLine("<body>");

                foreach (TableInfo table in session.Database.Tables)
                {
                    bool hasColumns = table.Columns.Any(c => !string.IsNullOrEmpty(c.Name));
                    if (!hasColumns)
                    {
                        continue;
                    }

                    session.Log("ExtractDatabase table: " + table.Name + ". SQL: " + table.SqlSelectString);

                    html.AppendLine(string.Format("<h2>Table: {0}</h2>", table.Name));
                    html.AppendLine("<table cellpadding='0' cellspacing='0' border='1'>");

                    html.AppendLine("<tr>");
                    foreach (ColumnInfo c in table.Columns)
                    {
                        html.AppendLine(string.Format("<th>{0}</th>", c.Name));
                    }
                    html.AppendLine("</tr>");

                    try
                    {
                        try
                        {
                            var fields = session.Database.ExecuteStringQuery(table.SqlSelectString);

                            int fieldIndex = 0;
                            int numberOfFields = table.Columns.Count;

                            foreach (string field in fields)
                            {
                                fieldIndex++;
                                if (fieldIndex == 1)
                                {
                                    html.AppendLine("<tr>");
                                }
                                string text = null;
                                if (string.IsNullOrEmpty(field))
                                {
                                    // An empty field becomes a line break, so the cell is not
                                    // empty.
                                    text = "<br/>";
                                }
                                else
                                {
                                    text = Escape(field);
                                }
                                html.AppendLine(string.Format("<td>{0}</td>", text));
                                if (fieldIndex == numberOfFields)
                                {
                                    html.AppendLine("</tr>");
                                    fieldIndex = 0;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            session.Log("ExtractHtml failed: " + ex.Message);
                        }
                    }
                    finally
                    {
                        // The table is closed even when its query fails, which keeps the markup
                        // balanced before the next table starts.
                        html.AppendLine("</table>");
                        html.AppendLine("<br/><br/><br/>");
                    }
                }

                html.AppendLine("</body>");
                html.AppendLine("</html>");

                File.WriteAllText(outputFile, html.ToString());
            }
            catch (Exception ex)
            {
                session.Log("ExtractDatabase failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Replaces &amp;, &lt; and &gt; with entities. &amp; goes first: replacing it last would
        /// turn the &amp;lt; made for '&lt;' into &amp;amp;lt;. E.g. 'a&lt;b &amp; c' becomes
        /// 'a&amp;lt;b &amp;amp; c'.
        /// </summary>
        private static string Escape(string value)
        {
            if (value.Contains("&"))
            {
                value = value.Replace("&", "&amp;");
            }

            if (value.Contains("<"))
            {
                value = value.Replace("<", "&lt;");
            }

            if (value.Contains(">"))
            {
                value = value.Replace(">", "&gt;");
            }

            return value;
        }
    }
}
