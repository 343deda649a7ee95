using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;

namespace SoundLevel
{
    /// <summary>
    /// Reads and writes readings as Excel 8.0 (.xls) sheets through the Jet 4.0 OLE DB provider.
    /// </summary>
    public class Excel
    {
        /// <summary>
        /// Jet opens the file named by each call on this computer, so neither name is needed here.
        /// </summary>
        public Excel(string serverName, string fileName)
        {
        }

        private static OleDbConnection Open(string fileName, string properties)
        {
            OleDbConnection connection = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source="
                + fileName + ";Extended Properties='Excel 8.0;" + properties + "'");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Reads the first sheet. Each column is named after the first row's cell, and that row
        /// stays in the table.
        /// </summary>
        public DataTable Import(string fileName)
        {
            DataTable table = new DataTable();
            using (OleDbConnection connection = Open(fileName, "HDR=NO;IMEX=1"))
            {
                DataTable sheets = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                string sheet = sheets.Rows[0]["TABLE_NAME"].ToString();
                new OleDbDataAdapter("SELECT * FROM [" + sheet + "]", connection).Fill(table);
            }
            if (table.Rows.Count > 0)
            {
                foreach (DataColumn column in table.Columns)
                    column.ColumnName = table.Rows[0][column].ToString();
            }
            return table;
        }

        /// <summary>
        /// Writes the table as the only sheet of a new file: a header row of the column names,
        /// then every row, a Double column as numbers and the rest as text.
        /// </summary>
        public void Export(DataTable table, string serverName, string fileName)
        {
            if (File.Exists(fileName))
                File.Delete(fileName);

            using (OleDbConnection connection = Open(fileName, "HDR=YES"))
            {
                DataColumn[] columns = table.Columns.Cast<DataColumn>().ToArray();
                string names = string.Join(", ", columns.Select(c => "[" + c.ColumnName + "]"));
                new OleDbCommand("CREATE TABLE [Sheet1] (" + string.Join(", ", columns.Select(c => "[" + c.ColumnName + "] "
                    + (c.DataType == typeof(double) ? "Double" : "Char(255)"))) + ")", connection).ExecuteNonQuery();

                OleDbCommand insert = new OleDbCommand("INSERT INTO [Sheet1] (" + names + ") VALUES ("
                    + string.Join(", ", columns.Select(c => "?")) + ")", connection);
                foreach (DataRow row in table.Rows)
                {
                    insert.Parameters.Clear();
                    foreach (DataColumn column in columns)
                        insert.Parameters.AddWithValue(column.ColumnName, row[column]);
                    insert.ExecuteNonQuery();
                }
            }
        }
    }
}
