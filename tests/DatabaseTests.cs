/*
 * Writes installer tables as .idt files into the scratch folder, then checks what ExtractDatabase
 * writes as XML and as HTML. WriteTable produces the three header lines that the Database
 * constructor reads. Database() loads the folder afresh on each call, so tables must be written
 * before it is called. The XML export is expected to hold only ModuleSignature, and the HTML
 * export every table.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CustomActions.Common.Tests
{
    public class DatabaseTests : HostTest
    {
        [Fact]
        public void ExtractDatabase_Xml_ExportsModuleSignatureUnchanged()
        {
            // Its first row has &, < and > to test escaping. The trailing tab in the second row
            // leaves its Version field empty.
            WriteModuleSignature();
            WriteTable("Property", "Property\tValue", "ProductVersion\t3.205");
            string file = Path.Combine(Scratch, "database.xml");

            Database().ExtractDatabase(file, "xml");

            // Single() fails if Property were exported too, so this also proves that only
            // ModuleSignature reaches the XML.
            XElement table = XDocument.Load(file).Root.Element("tables").Elements("table").Single();
            Assert.Equal("ModuleSignature", (string)table.Attribute("name"));
            // Attribute values are read back unescaped by XDocument, so they must equal the raw
            // field text, with the empty field as Version="".
            Assert.Equal(new[] { "ModuleID=Tools & <More>;Language=1033;Version=1.0", "ModuleID=Core;Language=0;Version=" },
                table.Elements("row").Select(row => string.Join(";", row.Attributes().Select(a => a.Name + "=" + a.Value))));
        }

        [Fact]
        public void ExtractDatabase_Xml_WithoutModuleSignature_WritesNoTable()
        {
            WriteTable("Property", "Property\tValue", "ProductVersion\t3.205");
            string file = Path.Combine(Scratch, "database.xml");

            Database().ExtractDatabase(file, "xml");

            Assert.Empty(XDocument.Load(file).Root.Element("tables").Elements());
            // The missing table is expected to be logged, not thrown, and the tables element must
            // stay empty.
            Assert.Contains("GetXml failed to get table: ModuleSignature", Log.ToString());
        }

        [Fact]
        public void ExtractDatabase_Html_ShowsEveryTable()
        {
            WriteModuleSignature();
            WriteTable("Property", "Property\tValue", "ProductVersion\t3.205");
            string file = Path.Combine(Scratch, "database.html");
            string unknown = Path.Combine(Scratch, "database.pdf");

            // The upper-case "HTML" must still be recognised. The unknown "pdf" format must write
            // no file at all.
            Database().ExtractDatabase(file, "HTML");
            Database().ExtractDatabase(unknown, "pdf");

            // Line breaks are removed so the check does not depend on where the writer breaks
            // lines.
            string html = File.ReadAllText(file).Replace("\r", "").Replace("\n", "");
            // Markup characters must be escaped as entities, and an empty cell must be rendered as
            // <br/>.
            Assert.Contains("<h2>Table: ModuleSignature</h2><table cellpadding='0' cellspacing='0' border='1'>"
                + "<tr><th>ModuleID</th><th>Language</th><th>Version</th></tr>"
                + "<tr><td>Tools &amp; &lt;More&gt;</td><td>1033</td><td>1.0</td></tr>"
                + "<tr><td>Core</td><td>0</td><td><br/></td></tr></table>", html);
            Assert.Contains("<h2>Table: Property</h2>", html);
            Assert.False(File.Exists(unknown));
        }

        private Session Database()
        {
            // The session logs to the shared Log, so log assertions see the action's messages.
            return new Session(Log, "", new Database(Scratch));
        }

        private void WriteModuleSignature()
        {
            WriteTable("ModuleSignature", "ModuleID\tLanguage\tVersion", "Tools & <More>\t1033\t1.0", "Core\t0\t");
        }

        /// <summary>
        /// Writes a table as an .idt file: column names, column types, table name and key, rows.
        /// </summary>
        private void WriteTable(string name, string columns, params string[] rows)
        {
            string types = string.Join("\t", columns.Split('\t').Select(c => "s72"));
            string key = columns.Split('\t')[0];
            // The third line is "name<TAB>key"; Database keeps only its first field as the table
            // name.
            File.WriteAllLines(Path.Combine(Scratch, name + ".idt"), new[] { columns, types, name + "\t" + key }.Concat(rows));
        }
    }
}
