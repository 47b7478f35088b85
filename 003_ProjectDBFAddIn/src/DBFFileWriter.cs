/*
 * Builds a new DBF table in several steps through the native DBFAccess library. It copies the
 * source table to a temporary file, empties it, appends records and sets their fields by column
 * name, then moves the temporary file onto the target path. Calls must run in order:
 * InitTransaction, then AppendRecord and UpdateField for each row, then Commit. The shared hFile
 * handle is -1 whenever no table is open, and the record and field calls throw DBFException in
 * that state. Commit can also rebuild an index on the new table, depending on the add-in's save
 * setting, using the key field read from the source table's .ndx index.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ProjectDBFAddIn
{
    public class DBFFileWriter : IDisposable
    {
        /// <summary>
        /// Each import returns an Int16 status; the methods below treat any nonzero status as
        /// failure, log it and throw.
        /// </summary>
        [DllImport("DBFAccess.dll")]
        private static extern Int16 dbaOpen(string name, ref Int16 hFile, Int16 mode);

        [DllImport("DBFAccess.dll")]
        private static extern Int16 _dbaOpenIndex(Int16 handle, Int16 mode);

		[DllImport("DBFAccess.dll")]
        private static extern Int16 dbaGetKeyField(Int16 hFile, ref IntPtr keyFieldPtr);

        [DllImport("DBFAccess.dll")]
        private static extern Int16 dbaReindex(string name, string key, Int16 mode);

        [DllImport("DBFAccess.dll")]
        private static extern Int16 dbaClose(Int16 hFile);

        [DllImport("DBFAccess.dll")]
        private static extern Int16 dbaPack(string name);

        [DllImport("DBFAccess.dll")]
        private static extern Int16 dbaZap(Int16 hFile);

        [DllImport("DBFAccess.dll")]
        private static extern Int16 dbaAppendRec(Int16 hFile);

        [DllImport("DBFAccess.dll")]
        private static extern Int16 dbaFldNameSetData(Int16 hFile, string sField, string data);

        /// <summary>
        /// originalPath is the template copied into the temporary file and, in Reindex, the table
        /// whose index supplies the key field.
        /// </summary>
        private string originalPath = null;
        private string temporaryPath = null;
        private string newPath = null;
        /// <summary>
        /// -1 means no table is open; Close restores this value after each dbaClose.
        /// </summary>
        private Int16 hFile = -1;
        private bool disposed = false;

        public DBFFileWriter( string originalPath, string newPath )
        {
            this.originalPath = originalPath;
            this.newPath = newPath;
        }

        ~DBFFileWriter()
        {
            Dispose(false);
        }

        public void InitTransaction()
        {
            // For example, newPath "C:\Out\T.DBF" gives "C:\Out\T.DBF.tmp", in the same folder as
            // the target that Commit later moves it to.
            temporaryPath = newPath + ".tmp";

            // Closes a handle left by an earlier transaction before the copy overwrites its file
            // and dbaOpen overwrites hFile.
            Close();

            // Passing true replaces any existing .tmp file instead of throwing.
            File.Copy( originalPath, temporaryPath, true );

            // Init runs before every dbaOpen, here and in Reindex.
            ProjectDBFAddIn.InitDBFSingleton.Init();

            if ( dbaOpen( temporaryPath, ref hFile, 0 ) != 0 )
            {
                string message = string.Format( "Can not open DBF file {0}", temporaryPath );
                LogMessenger.SourceCodeRefMessage( message );
                throw new DBFException( message );
            }

            // Zapping clears all records from the copy, keeping the source's field layout for the
            // records appended next.
            if ( dbaZap( hFile ) != 0 )
            {
                string message = string.Format( "Can not zap DBF file {0}", temporaryPath );
                LogMessenger.SourceCodeRefMessage( message );
                throw new DBFException( message );
            }
        }

        public void AppendRecord()
        {
            if ( hFile == -1 )
            {
                throw new DBFException( "DBF file was not opened" );
            }

		    if ( dbaAppendRec( hFile) != 0 )
            {
                string message = string.Format( "Can not add record to DBF file {0}", temporaryPath );
                LogMessenger.SourceCodeRefMessage( message );
                throw new DBFException( message );
            }
        }

        public void UpdateField( string columnName, string data )
        {
            if ( hFile == -1 )
            {
                throw new DBFException( "DBF file was not opened" );
            }

		    // The field is chosen by its column name, not by position.
		    if ( dbaFldNameSetData( hFile, columnName, data ) != 0 )
            {
			    string message = string.Format( "Can not update filed {0} to DBF file {1}", columnName, data );
                LogMessenger.SourceCodeRefMessage(  message );
                throw new DBFException( message );
		    }
        }

        public void Commit()
        {
            // Without an open handle Commit does nothing, so calling it before InitTransaction or
            // a second time leaves the files untouched.
            if ( hFile != -1 )
            {
                // Closing first means the temporary file is no longer open through hFile when it
                // is moved.
                Close();

                // File.Move throws if the destination exists, so any earlier output is deleted
                // first.
                if ( System.IO.File.Exists( newPath ) )
                    System.IO.File.Delete( newPath );

                System.IO.File.Move( temporaryPath, newPath );

                // With any other setting the new table is moved into place without building an
                // index.
                if (AddInSettings.GetSaveDBFSettings() == AddInSettings.SaveSettings.SaveAndReindex )
                    Reindex( originalPath, newPath );
            }
        }

        private string GetKeyFieldName( Int16 handle, string tableName )
        {
            IntPtr ptr = new IntPtr();
		    if ( dbaGetKeyField( hFile, ref ptr ) != 0 ) 
            {
                string message = string.Format( "Can not get key field for index for table {0}", tableName );
                LogMessenger.SourceCodeRefMessage( message );
                throw new DBFNDXException( message );
            }

            // The pointer filled by dbaGetKeyField is read as a null-terminated ANSI string.
            return Marshal.PtrToStringAnsi( ptr );
	    }

        /// <summary>
        /// Does nothing when no index sits beside the old table: its name with the extension
        /// .ndx, so "C:\Data\T.DBF" gives "C:\Data\T.ndx".
        /// </summary>
        private void Reindex( string oldPath, string newPath )
        {
            //close prev tables
            Close();

            //check looks like index is exists
            if ( System.IO.File.Exists( System.IO.Path.ChangeExtension( oldPath, ".ndx" ) ) )
            {
                ProjectDBFAddIn.InitDBFSingleton.Init();

                //open default table for check index of table
                if ( dbaOpen( oldPath, ref hFile, 3) != 0 )
                {
                    string message = string.Format( "Can not open DBF file {0}", oldPath );
                    LogMessenger.SourceCodeRefMessage( message );
                    throw new DBFException( message );
                }
	
                // The old table is closed before throwing, so hFile is not left open on it.
                if ( _dbaOpenIndex( hFile, 3 ) != 0 )
                {
                    Close();

                    string message = string.Format( "Unable to open index file for table {0}", oldPath );
                    LogMessenger.SourceCodeRefMessage( message );
                    throw new DBFNDXException( message );
                }

                //get key field of index
                string keyName = GetKeyFieldName( hFile, oldPath );

                //close it for reindexing of new table 
                Close();

                // The key field taken from the old table's index is used to build the index for
                // the new table.
                if ( dbaReindex( newPath, keyName, 0 ) != 0 )
                {
                    string message = string.Format( "Can not reindex table {0}", newPath );
                    LogMessenger.SourceCodeRefMessage( message );
                    throw new DBFNDXException( message );
                }
            }
        }

        private void Close()
        {
            // Because of this guard, repeated calls are harmless, which InitTransaction, Commit,
            // Reindex and Dispose all rely on.
            if ( hFile != -1 )
            {
                dbaClose( hFile );
                hFile = -1;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Both the explicit and the finalizer paths only close the native handle; after the first
        /// call, disposed stops Close from running again.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if ( !disposed )
            {
                Close();
            }

            disposed = true;
        } 
    }
}
