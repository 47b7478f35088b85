using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace ProjectDBFAddIn
{
    /// <summary>
    /// the class to keep a handle of the dbf table
    /// </summary>
    internal class DBFTable : IDisposable
    {
		// the records
        private DBFRecords records;
		// the structure of the table
		private List<DBFFieldStructure> tableStructure;
		// the pointers
		private IntPtr[] fields;

        public DBFTable()
        {
        }

        /// <summary>
        /// Open a file within the specify mode
        /// </summary>
        /// <param name="name">file name</param>
        /// <param name="mode">the mode</param>
        public DBFTable(string name, OpeningMode mode)
        {
            Open(name, mode);
        }

        /// <summary>
        /// open a dbf file
        /// </summary>
        public void Open(string name, OpeningMode mode)
        {
            // Runs before any native call, including the dbaClose inside Close.
            InitDBFSingleton.Init();

            // close an open file first, if it is open
            Close();

            short openingMode = 0;

            // Maps the enum to the native mode codes 0 and 3; any other value keeps 0, the
            // exclusive code.
            switch (mode)
            {
                case OpeningMode.ModeExclusive:
                    openingMode = 0;
                    break;

                case OpeningMode.ModeReadOnly:
                    openingMode = 3;
                    break;
            }

            // On success (return 0) the native call writes the new handle into hFile; any other
            // result leaves the table unparsed and throws.
            if (dbaOpen(name, ref hFile, openingMode) == 0)
            {
                // parse the file structure
                ParseStructure();
            }
            else
            {
                string message = string.Format("Can not open DBF file {0}", name);
                LogMessenger.SourceCodeRefMessage(message);
                throw new DBFOpeningException(message);   
            }                
        }

        /// <summary>
        /// check the state of the file
        /// </summary>
        /// <returns>true if file is opened, false elsewhere</returns>
        public bool IsOpened()
        {
            return hFile != -1;
        }

        /// <summary>
        /// close the file
        /// </summary>
        public void Close()
        {
            // -1 marks no open file; resetting it after dbaClose lets Close run again from Open,
            // Dispose and the finalizer without closing twice.
            if (hFile != -1)
            {
                dbaClose(hFile);
                hFile = -1;
            }
        }

        /// <summary>
        /// get all records
        /// </summary>
        public DBFRecords FetchRecords()
        {
            // Each call builds a new DBFRecords bound to this table and replaces the stored one.
            records = new DBFRecords(this);
            return records;
        }

        public void CheckOpened()
        {
        }

        /// <summary>
        /// parse the file structure
        /// </summary>
        internal void ParseStructure()
        {
            System.Text.StringBuilder nameOfField = new StringBuilder();

            // The native field calls write each name into this buffer, so its capacity bounds the
            // name length they can return.
            nameOfField.Capacity = 32;
            short widthOfField = 0;
            uint index = 0;

            tableStructure = new List<DBFFieldStructure>();

            // get the first field
            if (dbaFirstField(hFile, nameOfField, ref widthOfField) != 0)
            {
				// fill the structure
				tableStructure.Add(new DBFFieldStructure(nameOfField.ToString(), widthOfField, index));

                // The first field gets index 0 and each later one gets the next number (1, 2,
                // ...), so a field's index always equals its position in tableStructure and in
                // fields.
                while (dbaNextField(hFile, nameOfField, ref widthOfField) != 0)
                {
					// fill the structure
					tableStructure.Add(new DBFFieldStructure(nameOfField.ToString(), widthOfField, ++index));
                }
            }

			// Sized to the field count so dbaGetFieldPtrs fills one pointer per field; GetRecord
			// reads them by the same position as tableStructure.
			fields = new IntPtr[tableStructure.Count];
        }

        internal DBFRecord GetRecord(int recNo)
        {
            CheckOpened();
            DBFRecord record = new DBFRecord();

            if (dbaReadRec(hFile, recNo) == 0)
            {
				// fill the ptrs
				dbaGetFieldPtrs(hFile, fields, fields.Length);

				// fill the record
				for (int i = 0; i < tableStructure.Count; i++)
				{
					record.AddField(new
						DBFField(tableStructure[i], Marshal.PtrToStringAnsi(fields[i])));
				}
            }
            else
            {
                // Callers get null, not an empty record, when the record cannot be read.
                return null;
            }

            return record;
        }

        /// <summary>
        /// structure of the DBF file
        /// </summary>
		public List<DBFFieldStructure> Structure
        {
            get
            {
                return tableStructure;
            }
        }

        /// <summary>
        /// size of file
        /// return 0 if file is closed or dbf record is empty
        /// </summary>
		public long Size
        {
            get
            {
				long nRecords = 0;

				// file is opened, so read get the number of ercords
				if (hFile != -1 && dbaSize(hFile, ref nRecords) == 0)
				{
					return nRecords;
				}

				// Table is empty, there are no records
				return 0;
            }
        }

        [DllImport("DBFAccess.dll", EntryPoint = "dbaOpen")]
        static extern private short dbaOpen(string name, ref short hFile, short mode);

        [DllImport("DBFAccess.dll", EntryPoint = "dbaClose")]
        static extern private short dbaClose(short hFile);

        [DllImport("DBFAccess.dll", EntryPoint = "dbaReadRec")]
        static extern private short dbaReadRec(short hFile, Int64 recNo);

        [DllImport("DBFAccess.dll", EntryPoint = "dbaFirstField")]
        static extern private byte dbaFirstField(short hFile, System.Text.StringBuilder sName, ref short width);
        
        [DllImport("DBFAccess.dll", EntryPoint = "dbaNextField")]
        static extern private byte dbaNextField(short hFile, System.Text.StringBuilder sName, ref short width);

        [DllImport("DBFAccess.dll", EntryPoint = "dbaFldNameGetDataPtr")]
        static extern private short dbaFldNameGetDataPtr(short hFile, string sField, ref IntPtr ptr);

		[DllImport("DBFAccess.dll", EntryPoint = "dbaSize")]
        static extern private short dbaSize(short hFile, ref Int64 nRecords);

        [DllImport("DBFAccess.dll", EntryPoint = "dbaGetFieldPtrs")]
        static extern private short dbaGetFieldPtrs(short hFile, IntPtr[] fieldArray, int arrayLength);

        /// <summary>
        /// Enum for opening mode
        /// </summary>
        public enum OpeningMode
        {
            ModeExclusive,
            ModeReadOnly
        };

        /// <summary>
        /// hanlde of file
        /// </summary>
        private short hFile = -1;

        #region IDisposable Members

        /// <summary>
        /// destructor
        /// </summary>
        ~DBFTable()
        {
            Dispose(false);
        }

        /// <summary>
        /// call to destructor
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The handle is already closed, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Close();
        }

        #endregion
    }
}
