/*
 * Wraps Microsoft.Win32 registry access so callers get null, false or a silent no-op instead of
 * exceptions. Each failure is written to LogMessenger.SourceCodeRefMessage and turned into a
 * neutral result. Keys are opened along a path of subkey names one level at a time, closing
 * intermediate keys along the way. Values are read only when their registry kind matches the
 * requested type, and are written with an explicit kind. The caller owns any key returned and must
 * close it, as AddInSettings does.
 */
using System;
using Microsoft.Win32;

namespace ProjectDBFAddIn
{
    public static class RegistryUtils
    {
        //Открывает или создает необходимую ветку реестра
        public static RegistryKey RegistrySubkeyOpen(RegistryKey root, string[] registryPath, bool create)
        {
            RegistryKey resultRoot = root;
            foreach (string subkeyName in registryPath)
            {
                // A previous step returned null, and the key above it was already closed in that
                // step, so the walk ends with null.
                if (resultRoot == null)
                {
                    return null;
                }
                RegistryKey subkey = RegistrySubkeyOpen(resultRoot, subkeyName, create);
                // An intermediate key is closed once its subkey is open; the root is the caller's.
                if (resultRoot != root && subkey != resultRoot)
                {
                    resultRoot.Close();
                }
                resultRoot = subkey;
            }
            return resultRoot;
        }
        /// <summary>
        /// Opens subkeyName under root. With create false the key is opened read-only. With create
        /// true, CreateSubKey opens it writable and creates it if it is missing. A null root and
        /// each known exception give null.
        /// </summary>
        public static RegistryKey RegistrySubkeyOpen(RegistryKey root, string subkeyName, bool create)
        {
            RegistryKey resultRoot = root;
            //если путь неверный, выходим из функции
            try
            {
                if (resultRoot == null)
                {
                    return null;
                }
                // OpenSubKey returns null when the subkey does not exist, and callers treat that
                // the same as a failure.
                if (create == false)
                {
                    resultRoot = resultRoot.OpenSubKey(subkeyName, false);
                }
                else
                {
                    resultRoot = resultRoot.CreateSubKey(subkeyName);
                }
            }
            catch (ArgumentNullException)
            {
                string message = "The Path is null";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (ArgumentException)
            {
                string message = "The Path is longer then the maximum length allowed";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (ObjectDisposedException)
            {
                string message = "The registry key is closed";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (System.Security.SecurityException)
            {
                string message = "The user does not have the permissions required to read the registry key";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                string message = String.Format("Unauthorized access exception: {0}", ex.Message);
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (System.IO.IOException ex)
            {
                string message = String.Format("IOException: {0}", ex.Message);
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (Exception ex)
            {
                string message = String.Format("The unknown exception occured: {0}", ex.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
            return resultRoot;
        }

        //функции получения значений разных типов из реестра -----------------------------------------------------
        private static object GetRegistryValue(RegistryKey key, string name)
        {
            if (key == null)
            {
                return null;
            }
            //если нет такого ключа - ничего не поделаешь: ничего и возвращаем
            try
            {
                return key.GetValue(name);
            }
            catch (System.Security.SecurityException)
            {
                string message = "The user does not have the permissions required to read from the registry key";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (ObjectDisposedException)
            {
                string message = "The RegistryKey that contains the specified value is closed (closed keys cannot be accessed)";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (System.IO.IOException)
            {
                string message = "The RegistryKey that contains the specified value has been marked for deletion";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                string message = "The user does not have the necessary registry rights";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
        }

        //string
        public static string GetStringValue(RegistryKey key, string name)
        {
            object value = GetRegistryValue(key, name);
            if (value != null)
            {
                //если тип не соответствует тому, что ожидает добавка: выходим
                RegistryValueKind valueKind = key.GetValueKind(name);
                if (valueKind == RegistryValueKind.String ||
                    valueKind == RegistryValueKind.ExpandString)
                {
                    return (string)value;
                }
            }
            return null;
        }

        //dword
        //для AddInSettings
        public static int? GetDwordValue(RegistryKey key, string name)
        {
            object value = GetRegistryValue(key, name);
            if (value != null)
            {
                //если тип не соответствует тому, что ожидает добавка: выходим
                RegistryValueKind valueKind = key.GetValueKind(name);
                if (valueKind == RegistryValueKind.DWord)
                {
                    // GetValue returns a DWord as a boxed int, so this cast unboxes it directly.
                    return (int)value;
                }
            }
            return null;
        }

        //функции установки значений разных типов в реестр -----------------------------------------------
        private static void SetValue(RegistryKey key, string name, object value, RegistryValueKind valueKind)
        {
            try
            {
                key.SetValue(name, value, valueKind);
            }
            catch (ArgumentNullException ex)
            {
                string message = String.Format("ArgumentNullException: {0}", ex.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
            catch (ArgumentException ex)
            {
                string message = String.Format("ArgumentException: {0}", ex.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
            catch (ObjectDisposedException ex)
            {
                string message = String.Format("ObjectDisposedException: {0}", ex.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
            catch (UnauthorizedAccessException ex)
            {
                string message = String.Format("UnuathorizedAccessException: {0}", ex.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
            catch (System.Security.SecurityException ex)
            {
                string message = String.Format("SecurityException: {0}", ex.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
            catch (System.IO.IOException ex)
            {
                string message = String.Format("IOException: {0}", ex.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
        }

        public static void SetStringValue(RegistryKey key, string name, string value)
        {
            SetValue(key, name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Stores the value as a 32-bit DWORD, the kind GetDwordValue accepts when reading.
        /// </summary>
        public static void SetDwordValue(RegistryKey key, string name, int value)
        {
            SetValue(key, name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Follows the same flow as the other getters, written inline. A null key, a missing value
        /// or a kind other than MultiString gives null, and a MultiString value comes back as
        /// string[].
        /// </summary>
        public static string[] GetMultistringValue(RegistryKey key, string name)
        {
            if (key == null)
            {
                return null;
            }
            //если нет такого ключа - ничего не поделаешь: ничего и возвращаем
            object value;
            try
            {
                value = key.GetValue(name);
                if (value != null)
                {
                    //если тип не соответствует тому, что ожидает добавка: выходим
                    RegistryValueKind valueKind = key.GetValueKind(name);
                    if (valueKind == RegistryValueKind.MultiString)
                    {
                        return (string[])value;
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
                string message = "The user does not have the permissions required to read from the registry key";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (ObjectDisposedException)
            {
                string message = "The RegistryKey that contains the specified value is closed (closed keys cannot be accessed)";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (System.IO.IOException)
            {
                string message = "The RegistryKey that contains the specified value has been marked for deletion";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                string message = "The user does not have the necessary registry rights";
                LogMessenger.SourceCodeRefMessage(message);
                return null;
            }
            return null;
        }

        //RemoveValue-----------------------------------------------------------------------
        public static bool RemoveValue(RegistryKey key, string name)
        {


            try
            {
                key.DeleteValue(name, false);
            }
            catch (UnauthorizedAccessException ex)
            {
                LogMessenger.SourceCodeRefMessage(String.Format(("UnauthorisedAccessException: {0}"), ex.Message));
                return false;
            }
            catch (ObjectDisposedException ex)
            {
                LogMessenger.SourceCodeRefMessage(String.Format(("ObjectDisposedException: {0}"), ex.Message));
                return false;
            }
            catch (System.Security.SecurityException ex)
            {
                LogMessenger.SourceCodeRefMessage(String.Format(("Security: {0}"), ex.Message));
                return false;
            }
            catch (ArgumentException ex)
            {
                LogMessenger.SourceCodeRefMessage(String.Format(("ArgumentException: {0}"), ex.Message));
                return false;
            }
            catch (Exception ex)
            {
                LogMessenger.SourceCodeRefMessage(String.Format(("Unknown Exception: {0}"), ex.Message));
                return false;
            }
            return true;
        }

    }
}
