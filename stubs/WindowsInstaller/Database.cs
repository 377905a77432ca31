// Stand-in for Windows Installer's session API: the installer database, read from a folder of
// .idt files (the database's own text export: line 1 the column names, line 2 the column types,
// line 3 the table name and its keys, then one row a line, fields separated by tabs).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class ColumnInfo
    {
        public string Name { get; set; }
    }

    public class TableInfo
    {
        public string Name { get; set; }

        public IList<ColumnInfo> Columns { get; set; }

        public string SqlSelectString
        {
            get { return string.Format("SELECT {0} FROM `{1}`", string.Join(", ", Columns.Select(c => "`" + c.Name + "`")), Name); }
        }
    }

    /// <summary>
    /// Indexed by table name; a table the database does not hold throws KeyNotFoundException.
    /// </summary>
    public class TableCollection : KeyedCollection<string, TableInfo>
    {
        protected override string GetKeyForItem(TableInfo table)
        {
            return table.Name;
        }
    }

    public class Database
    {
        private readonly Dictionary<string, List<string[]>> rows = new Dictionary<string, List<string[]>>();

        public Database(string folder)
        {
            foreach (string file in Directory.GetFiles(folder, "*.idt").OrderBy(f => f))
            {
                string[] lines = File.ReadAllLines(file);
                var table = new TableInfo
                {
                    Name = lines[2].Split('\t')[0],
                    Columns = lines[0].Split('\t').Select(name => new ColumnInfo { Name = name }).ToList()
                };
                Tables.Add(table);
                rows[table.Name] = lines.Skip(3).Select(line => line.Split('\t')).ToList();
            }
        }

        public TableCollection Tables { get; } = new TableCollection();

        /// <summary>
        /// Answers "SELECT `A`, `B` FROM `T`" with every field of every row, row after row, in the
        /// order the query names the columns.
        /// </summary>
        public IList<string> ExecuteStringQuery(string sql)
        {
            Match query = Regex.Match(sql, @"^SELECT (.+) FROM `([^`]+)`$");
            TableInfo table = Tables[query.Groups[2].Value];
            var columnIndexes = Regex.Matches(query.Groups[1].Value, "`([^`]+)`").Cast<Match>()
                .Select(column => table.Columns.IndexOf(table.Columns.First(c => c.Name == column.Groups[1].Value)))
                .ToList();
            return rows[table.Name].SelectMany(row => columnIndexes.Select(i => row[i])).ToList();
        }
    }
}
