/*
 * Keeps the time service's settings in memory and moves them to and from values under the
 * service's Config subkey in HKEY_LOCAL_MACHINE. Load reads each value as text and converts it,
 * and Save writes each one back with a fixed value kind. LastSyncTime has no field: it goes to the
 * registry on every get and set. Both static helpers serialize on one shared lock. Reads turn
 * failures into empty strings, while writes wrap only some failures in SaveSettingsException.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
  public class ServiceRegistrySettings : IEquatable<ServiceRegistrySettings>, ICloneable
  {
    /// <summary>
    /// Static, so registry reads and writes from every instance and thread are serialized against
    /// each other.
    /// </summary>
    private static readonly object _registryAccessLock = new object();
    public const string RegServiceConfigKey = "Config";
    public const string RegServicePath = "System\\CurrentControlSet\\Services\\TimeSyncService";
    /// <summary>
    /// This is RegServicePath with RegServiceConfigKey appended; both helpers open this subkey, not
    /// the service key itself.
    /// </summary>
    public const string RegServiceConfigPath = "System\\CurrentControlSet\\Services\\TimeSyncService\\Config";
    public const string RegValueConfigFilePath = "ConfigFilePath";
    public const string RegValueLastSyncTime = "LastSyncTime";
    public const string RegValueTimeClientEnabled = "TimeClientEnabled";
    public const string RegValueLogInformation = "LogInformationEvents";
    public const string RegValueServicePort = "ServicePort";
    private string _configFilePath = "";
    private bool _timeClientEnabled;
    private bool _logInformationEvents;
    private int _servicePort;
    /// <summary>
    /// Set only by Load or copied from another instance; false for settings built with the default
    /// constructor.
    /// </summary>
    private bool _loaded;

    public ServiceRegistrySettings()
    {
    }

    public ServiceRegistrySettings(ServiceRegistrySettings fromSettings)
    {
      if (fromSettings == null)
        throw new ArgumentNullException("fromSettings");

      this.ConfigFilePath = fromSettings.ConfigFilePath;
      this.LogInformationEvents = fromSettings.LogInformationEvents;
      this.TimeClientEnabled = fromSettings.TimeClientEnabled;
      this.ServicePort = fromSettings.ServicePort;
      // The private flag is copied directly because Loaded has no setter.
      this._loaded = fromSettings._loaded;
    }

    public bool Loaded
    {
      get
      {
        return this._loaded;
      }
    }

    public bool TimeClientEnabled
    {
      get
      {
        return this._timeClientEnabled;
      }
      set
      {
        this._timeClientEnabled = value;
      }
    }

    public int ServicePort
    {
      get
      {
        return this._servicePort;
      }
      set
      {
        this._servicePort = value;
      }
    }

    public string ConfigFilePath
    {
      get
      {
        return this._configFilePath;
      }
      set
      {
        this._configFilePath = value;
      }
    }

    public bool LogInformationEvents
    {
      get
      {
        return this._logInformationEvents;
      }
      set
      {
        this._logInformationEvents = value;
      }
    }

    public DateTime LastSyncTime
    {
      get
      {
        // An empty read (value absent, subkey missing or read failed) yields DateTime.MinValue.
        DateTime dateTime = DateTime.MinValue;
        string registrySetting = ServiceRegistrySettings.GetServiceRegistrySetting(ServiceRegistrySettings.RegValueLastSyncTime);
        if (registrySetting.Length > 0)
          dateTime = DateTime.FromBinary(Convert.ToInt64(registrySetting, CultureInfo.InvariantCulture));
        return dateTime;
      }
      set
      {
        // Written to the registry immediately; Save does not write this value.
        ServiceRegistrySettings.SetServiceRegistrySetting(ServiceRegistrySettings.RegValueLastSyncTime, value.ToBinary(), RegistryValueKind.QWord);
      }
    }

    public bool Equals(ServiceRegistrySettings other)
    {
      if (other == null)
        return false;
      // Compares only the four stored settings; Loaded and LastSyncTime play no part, and the path
      // comparison is ordinal and case-sensitive.
      return this.ConfigFilePath.Equals(other.ConfigFilePath) && this.LogInformationEvents == other.LogInformationEvents && (this.TimeClientEnabled == other.TimeClientEnabled && this.ServicePort == other.ServicePort);
    }

    public object Clone()
    {
      return new ServiceRegistrySettings(this);
    }

    public void Load()
    {
      this.ConfigFilePath = ServiceRegistrySettings.GetServiceRegistrySetting(ServiceRegistrySettings.RegValueConfigFilePath);
      // Anything other than exactly "1" becomes false, including an absent value that was read as
      // empty.
      this.LogInformationEvents = ServiceRegistrySettings.GetServiceRegistrySetting(ServiceRegistrySettings.RegValueLogInformation) == "1";
      this.TimeClientEnabled = ServiceRegistrySettings.GetServiceRegistrySetting(ServiceRegistrySettings.RegValueTimeClientEnabled) == "1";
      // On missing or non-numeric text, TryParse writes 0 into the field, so the earlier port is
      // lost rather than kept.
      int.TryParse(ServiceRegistrySettings.GetServiceRegistrySetting(ServiceRegistrySettings.RegValueServicePort), out this._servicePort);
      // Set even if every read failed, because the helper reports failures only as empty strings.
      this._loaded = true;
    }

    public void Save()
    {
      ServiceRegistrySettings.SetServiceRegistrySetting(ServiceRegistrySettings.RegValueConfigFilePath, this.ConfigFilePath, RegistryValueKind.String);
      // The "1"/"0" text is stored as a DWord, so Load later reads the number back as text and
      // compares it with "1".
      ServiceRegistrySettings.SetServiceRegistrySetting(ServiceRegistrySettings.RegValueLogInformation, this.LogInformationEvents ? "1" : "0", RegistryValueKind.DWord);
      ServiceRegistrySettings.SetServiceRegistrySetting(ServiceRegistrySettings.RegValueTimeClientEnabled, this.TimeClientEnabled ? "1" : "0", RegistryValueKind.DWord);
      ServiceRegistrySettings.SetServiceRegistrySetting(ServiceRegistrySettings.RegValueServicePort, this.ServicePort, RegistryValueKind.DWord);
    }

    private static string GetServiceRegistrySetting(string settingKeyName)
    {
      string setting = string.Empty;
      lock (ServiceRegistrySettings._registryAccessLock)
      {
        try
        {
          using RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(ServiceRegistrySettings.RegServiceConfigPath);
          // OpenSubKey returns null when the subkey does not exist, which leaves the result empty.
          if (registryKey != null)
          {
            object value = registryKey.GetValue(settingKeyName);
            if (value != null)
              setting = value.ToString();
          }
        }
        catch (ArgumentNullException)
        {
        }
        catch (ArgumentException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (System.IO.IOException)
        {
        }
      }
      return setting;
    }

    private static void SetServiceRegistrySetting(string settingKeyName, object value, RegistryValueKind kind)
    {
      Exception e = null;
      lock (ServiceRegistrySettings._registryAccessLock)
      {
        try
        {
          using RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(ServiceRegistrySettings.RegServiceConfigPath, true);
          // The subkey is opened writable so SetValue is allowed; if it is absent, nothing is
          // written and no error is raised.
          if (registryKey != null)
            registryKey.SetValue(settingKeyName, value, kind);
        }
        catch (ObjectDisposedException ex)
        {
          e = ex;
        }
        catch (System.Security.SecurityException ex)
        {
          e = ex;
        }
        // Only disposal and security failures are wrapped; other exceptions propagate unchanged.
        if (e != null)
          throw new SaveSettingsException(e.Message, e);
      }
    }
  }
}
