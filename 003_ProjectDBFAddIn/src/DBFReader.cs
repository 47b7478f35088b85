using System.Data.OleDb;
using System;

namespace ProjectDBFAddIn
{
    /// <summary>
    /// The class for reading fields from dbf.
    /// </summary>
    /// <remarks>
    /// For reading dbf files class uses Oledb DataReader.
    /// </remarks>
    public class DBFReader : IDisposable
    {
        // The connection to dbase.
        private OleDbConnection connection;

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
            connection = new OleDbConnection();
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
        public OleDbDataReader CommandExecute(string queryString)
        {
            OleDbDataReader dataReader = null;

            try {
                // The connection is opened on first use and kept open across calls until Close or
                // Dispose.
                if (connection.State == System.Data.ConnectionState.Closed) {
                    try {
                        // Each failure is logged and returns null, so callers must check the
                        // result for null.
                        connection.ConnectionString =
                            connectionStringBuilder.ConnectionString;
                    } catch (ArgumentException) {
                        string message =
                            "An Invalid connection string argument has been "
                                + "supplied or required connection string "
                                + "argument has not been supplied" ;
                        LogMessenger.SourceCodeRefMessage(message);
                        return null;
                    }
                    try {
                        connection.Open();
                    } catch (OleDbException) {
                        string message =
                            "A connection-level error occured while opening "
                                + "the connection" ;
                        LogMessenger.SourceCodeRefMessage(message);
                        return null;
                    }
                }

                OleDbCommand command =
                    new OleDbCommand(queryString, connection);

                try {
                    // The returned reader is open and owned by the caller, and it uses the shared
                    // connection.
                    dataReader = command.ExecuteReader();
                } catch (InvalidOperationException) {
                    string message = "Can not execute the command";
                    LogMessenger.SourceCodeRefMessage(message);
                    return null;
                }
            } catch (Exception exp) {
                // Any other exception is only logged. The method then returns dataReader, which is
                // still null unless ExecuteReader succeeded.
                string message = string.Format(
                    "The unknown exception occured: {0}",
                    exp.Message) ;
                LogMessenger.SourceCodeRefMessage(message);
            }
            return dataReader;
        }

        /// <summary>
        /// To close the current connection.
        /// </summary>
        public void Close()
        {
            connection.Close();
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
            if (!disposed) {
                connection.Dispose();
            }

            disposed = true;
        }
    }
}
