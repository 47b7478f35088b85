/*
 * Maps a table file name to a localized display name by looking up a resource string. When no
 * resource exists, it returns the given name unchanged, extension included.
 */
using System;
using System.Text;
using ProjectDBFAddIn.Resources;

namespace ProjectDBFAddIn
{
    public static class TableNameTranslator
    {
        public static string GetFriendlyName(string tableName)
        {
            //получить имя файла без расширения
            string[] sa = tableName.Split('.');
            if (sa == null || sa.Length == 0 || sa[0] == null)
            {
                string message = string.Format("Can not extract file Name without extension: {tableName}", tableName);
                LogMessenger.SourceCodeRefMessage(message);
                return tableName;
            }
            //искать его в локализованных ресурсах
            string resKey = System.IO.Path.GetFileNameWithoutExtension(tableName).ToLower() + "_dbf";
            // ResourceManager.GetString returns null for an unknown key, which selects the
            // fallback below.
            string friendlyName = AddInResources.ResourceManager.GetString(resKey, AddInResources.Culture);
            if (friendlyName != null)
                return friendlyName;
            else
                return tableName;
        }
    }
}
