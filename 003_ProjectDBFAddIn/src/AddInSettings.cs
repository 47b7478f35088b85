/*
 * Reads and writes the add-in's per-user options as DWORD values under the add-in's key in
 * HKEY_CURRENT_USER, using RegistryUtils to open keys and to read and write typed values. The
 * readers open the key read-only and fall back to a default when the key or value is absent or is
 * not a DWORD. The writer opens the key with creation enabled. Each method opens and closes its
 * own key, so no state is kept between calls.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using Microsoft.Win32;
using ProjectDBFAddIn.Resources;
using System.Windows.Forms;

namespace ProjectDBFAddIn
{
    public static class AddInSettings
    {
        private const string ReindexKey = "Reindex";

        //конвертация кодировок--------------------------------------------------
        public static bool TranslateAnsiToOem()
        {
            //переводить нужно: выбрано понижение конвертации
            bool translateAnsiToOemIsNeeded = false;

            // The key is opened read-only. If any part of the path is missing the result is null,
            // and the method returns the default, false.
            RegistryKey addInKey = RegistryUtils.RegistrySubkeyOpen(Registry.CurrentUser, Connect.GetAddInRegistryKey(), false);
            if (addInKey != null)
            {
                int? ansiToOemFlag = RegistryUtils.GetDwordValue(addInKey, "AnsiToOem");
                addInKey.Close();
                // Only a positive DWORD turns translation on. A stored 1 gives true, while 0, a
                // negative number, a missing value or a value of another kind gives false.
                if (ansiToOemFlag != null && ((int)ansiToOemFlag > 0))
                {
                    translateAnsiToOemIsNeeded = true;
                }
            }

            return translateAnsiToOemIsNeeded;
        }

        //энумератор для сохранения ---------------------------------------------------
        public enum SaveSettings
        {
            SaveAndReindex = 1,
            SaveOnly = 2
        }

        //билдер и сеттер для сохранения -------------------------------------------------------
        public static SaveSettings GetSaveDBFSettings()
        {

            // Reindexing is the default. It is kept when the key or the "Reindex" value is missing
            // or is not a DWORD.
            SaveSettings result = SaveSettings.SaveAndReindex;

            RegistryKey addInKey = RegistryUtils.RegistrySubkeyOpen(Registry.CurrentUser, Connect.GetAddInRegistryKey(), false);
            if (addInKey != null)
            {
                int? doReindex = RegistryUtils.GetDwordValue(addInKey, ReindexKey);
                addInKey.Close();
                if (doReindex != null)
                {
                    // Only a stored 0 selects SaveOnly. Any other number, such as 1 or 7, leaves
                    // SaveAndReindex.
                    if ((int)doReindex == 0 && (doReindex != null))
                    {
                        return SaveSettings.SaveOnly;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the form that GetSaveDBFSettings reads back: 1 for SaveAndReindex and 0 for
        /// SaveOnly. The enum's own numbers (1 and 2) are not what is stored. If the key cannot be
        /// opened or created, nothing is written and the caller gets no error.
        /// </summary>
        public static void SetSaveDBFSettings(SaveSettings saveSettings)
        {

            RegistryKey addInKey = RegistryUtils.RegistrySubkeyOpen(Registry.CurrentUser, Connect.GetAddInRegistryKey(), true);
            if (addInKey != null)
            {
                int settingsFlag = 1;
                switch (saveSettings)
                {
                    case SaveSettings.SaveAndReindex:
                        settingsFlag = 1;
                        break;
                    case SaveSettings.SaveOnly:
                        settingsFlag = 0;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                RegistryUtils.SetDwordValue(addInKey, ReindexKey, settingsFlag);
                addInKey.Close();
            }
        }


    }
}
