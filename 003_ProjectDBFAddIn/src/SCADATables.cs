/*
 * Builds a catalogue of the .dbf files found directly in a project folder. Entries are keyed by a
 * display name from TableNameTranslator, and each holds the file name, the full path and the
 * display name. RetrieveTableList must be called before Tables holds anything, and each call
 * replaces the previous contents.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProjectDBFAddIn
{
    public class SCADATables
    {
        private string fullPath;
        private Dictionary<string, SCADATable> tables = new Dictionary<string, SCADATable>();

        public SCADATables(string pathToProjectDbfs)
        {
            fullPath = pathToProjectDbfs;
        }

        public string Path
        {
            get
            {
                return fullPath;
            }
        }

        public Dictionary<string, SCADATable> Tables
        {
            get
            {
                return this.tables;
            }
        }

        public void RetrieveTableList()
        {
            this.tables.Clear();
            //получить список dbf-файлов
            string[] tableFiles = Array.FindAll(Directory.GetFiles(fullPath), f => f.EndsWith(".dbf", StringComparison.OrdinalIgnoreCase));
            if (tableFiles != null)
            {
                //запихнуть в Dictionary
                foreach (string tableFile in tableFiles)
                {
                    FileInfo fi = new FileInfo(tableFile);
                    string friendlyName = TableNameTranslator.GetFriendlyName(fi.Name);
                    // If the translator gives a blank name, the file name with its extension
                    // becomes the key.
                    if (friendlyName == null || friendlyName.Trim() == string.Empty)
                    {
                        friendlyName = fi.Name;
                    }
                    // Dictionary.Add throws ArgumentException when two files produce the same
                    // display name.
                    this.tables.Add(friendlyName, new SCADATable(fi.Name, tableFile, friendlyName));
                }
            }
        }

        public class SCADATable
        {
            public string tableName;
            public string tablePath;
            public string tableFriendlyName;

            public SCADATable(string name, string path, string friendlyName)
            {
                tableName = name;
                tablePath = path;
                tableFriendlyName = friendlyName;
            }
        }
    }
}
