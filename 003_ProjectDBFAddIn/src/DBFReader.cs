using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using System;

namespace ProjectDBFAddIn
{
    /// <summary>
    /// The class for reading fields from dbf.
    /// </summary>
    /// <remarks>
    /// The query "SELECT fields FROM file" runs over the add-in's own DBF layer; as with the Jet
    /// dBASE provider, values come trimmed and blank ones read as DBNull.
    /// </remarks>
    public class DBFReader : IDisposable
    {
        // The builder for connection string.
        private ConnectionStringBuilder connectionStringBuilder;

        // Protect method Dispose from multiple invocations.
        private bool disposed;

        /// <summary>
        /// Constructor for class DBFReader.
        /// </summary>
        /// <param name="dataSource">
        /// Path to data source with reading files.
        /// </param>
        public DBFReader(string dataSource)
        {
            connectionStringBuilder = new ConnectionStringBuilder(dataSource);
        }

        /// <summary>
        /// Destructor for class DBFReader.
        /// </summary>
        ~DBFReader()
        {
            Dispose(false);
        }

        /// <summary>
        /// Search fields in dbf file using command text.
        /// </summary>
        /// <param name="queryString">
        /// Command text for search.
        /// </param>
        /// <returns>
        /// Result fields in dbf file.
        /// </returns>
        public DbDataReader CommandExecute(string queryString)
        {
            DbDataReader dataReader = null;

            try {
                Match query = Regex.Match(queryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\S+)\s*$",
                                          RegexOptions.IgnoreCase);
                if (!query.Success) {
                    string message = "Can not execute the command";
                    LogMessenger.SourceCodeRefMessage(message);
                    return null;
                }
                // As on Windows, the file is found whatever the case of its name.
                string tableName = query.Groups[2].Value;
                string tablePath = Array.Find(Directory.GetFiles(connectionStringBuilder.DataSource),
                    file => string.Equals(Path.GetFileName(file), tableName, StringComparison.OrdinalIgnoreCase));
                DataTable result = new DataTable();
                List<int> fields = new List<int>();
                using (DBFTable table = new DBFTable(tablePath ?? Path.Combine(connectionStringBuilder.DataSource, tableName),
                                                     DBFTable.OpeningMode.ModeReadOnly)) {
                    foreach (string column in query.Groups[1].Value.Split(',')) {
                        int field = table.Structure.FindIndex(
                            structure => string.Equals(structure.Name, column.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (field < 0) {
                            string message = string.Format("No field {0} in {1}", column.Trim(), tableName);
                            LogMessenger.SourceCodeRefMessage(message);
                            return null;
                        }
                        result.Columns.Add(column.Trim());
                        fields.Add(field);
                    }
                    foreach (DBFRecord record in table.FetchRecords()) {
                        object[] row = new object[fields.Count];
                        for (int i = 0; i < fields.Count; i++) {
                            string value = record.Fields[fields[i]].value.Trim();
                            row[i] = value.Length == 0 ? (object)DBNull.Value : value;
                        }
                        result.Rows.Add(row);
                    }
                }
                dataReader = result.CreateDataReader();
            } catch (Exception exp) {
                // Any other exception is only logged. The method then returns dataReader, which is
                // still null unless the query succeeded.
                string message = string.Format(
                    "The unknown exception occured: {0}",
                    exp.Message) ;
                LogMessenger.SourceCodeRefMessage(message);
            }
            return dataReader;
        }

        /// <summary>
        /// Each query opens and closes its table, so no connection stays open.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// Implementation of the Dispose pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected method which is used to release all resources.
        /// </summary>
        /// <param name="disposing">
        /// The switch for the protection of multiple invocations.
        /// </param>
        private void Dispose(bool disposing)
        {
            // The disposed flag turns repeated calls into no-ops, whether they come from Dispose
            // or the finalizer.
            disposed = true;
        }
    }
}
