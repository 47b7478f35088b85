/*
 * Loads a list of table names to exclude from an XML file in the add-in's install directory and
 * answers whether a given table is on it. CreateList must run before IsExcludedTable gives useful
 * answers. Until then, or when the directory or file is missing, the list is empty and every
 * lookup returns false. Names are stored and compared in upper case, so matching ignores case.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;

namespace ProjectDBFAddIn
{
    public class ExcludeList
    {
        private const string tableToExcludeList = "ExcludedProjectTables.xml";
        private string homeDirectory;
        private List<string> tableList = new List<string>();

        public ExcludeList(string homeDir)
        {
            this.homeDirectory = homeDir;
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call. Problems with the directory or the file are
        /// logged and leave an empty list. XML parse errors still propagate, after the finally
        /// block has closed the reader.
        /// </summary>
        public void CreateList()
        {
            XmlTextReader reader = null;

            try
            {
                tableList.Clear();
                //если не найден каталог установки продукта
                if (homeDirectory == null)
                {
                    string message = "Could not find the install dir for the AddIn: could be either not enough permissions or wrong algorithm for searching the install dir";
                    LogMessenger.SourceCodeRefMessage(message);
                    return;
                }
                string pathToTablesList;
                // An empty directory string means the bare file name is used, resolved against the
                // process's current directory.
                if (homeDirectory == string.Empty)
                {
                    pathToTablesList = tableToExcludeList;
                }
                else
                {
                    pathToTablesList = Path.Combine(homeDirectory, "ExcludedProjectTables.xml");
                }
                //пользователь перенес или удалил и список
                if (File.Exists(pathToTablesList) == false)
                {
                    string message = String.Format("Path to ExcludedProjectTables.xml is incorrect or ExcludedProjectTables.xml has been deleted by user: {0}", pathToTablesList);
                    LogMessenger.SourceCodeRefMessage(message);
                    return;
                }

                reader = new XmlTextReader(pathToTablesList);
                // With no resolver set, external resources such as DTDs are not fetched while
                // reading.
                reader.XmlResolver = null;
                //блокировки на чтение файла не будет: окно опций ограничено в доступе к файлу
                reader.WhitespaceHandling = WhitespaceHandling.None;
                //выбираем, какое место для вставки
                int depth = 0;
                while (reader.Read())
                {
                    //если элемент, ставим флаг
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == "table")
                            {
                                depth++;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (reader.Name == "table")
                            {
                                depth--;
                            }
                            break;
                        case XmlNodeType.Text:
                            if (depth > 0)
                            {
                                tableList.Add(reader.Value.ToUpper());
                            }
                            break;
                        case XmlNodeType.Attribute:
                            break;

                    }
                }
            }
            finally
            {
                //закрыть ридер
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
        }

        /// <summary>
        /// tableName must not be null, because it is upper-cased before the lookup.
        /// </summary>
        public bool IsExcludedTable(string tableName)
        {
            return tableList.Contains(tableName.ToUpper());
        }
    }
}
