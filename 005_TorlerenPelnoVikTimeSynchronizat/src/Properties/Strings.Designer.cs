namespace Torleren.PelnoVik.TimeSynchronization.Configuration.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Torleren.PelnoVik.TimeSynchronization.Configuration.Properties.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Abort {
            get {
                return ResourceManager.GetString("Abort", resourceCulture);
            }
        }
        
        internal static string AdminRights {
            get {
                return ResourceManager.GetString("AdminRights", resourceCulture);
            }
        }
        
        internal static string AdminRightsMessage {
            get {
                return ResourceManager.GetString("AdminRightsMessage", resourceCulture);
            }
        }
        
        internal static string ApplicationTitle {
            get {
                return ResourceManager.GetString("ApplicationTitle", resourceCulture);
            }
        }
        
        internal static string Automatic {
            get {
                return ResourceManager.GetString("Automatic", resourceCulture);
            }
        }
        
        internal static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        internal static string Cancelling {
            get {
                return ResourceManager.GetString("Cancelling", resourceCulture);
            }
        }
        
        internal static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        internal static string ClosingConnections {
            get {
                return ResourceManager.GetString("ClosingConnections", resourceCulture);
            }
        }
        
        internal static string ConfigNotReRead {
            get {
                return ResourceManager.GetString("ConfigNotReRead", resourceCulture);
            }
        }
        
        internal static string ContinuePending {
            get {
                return ResourceManager.GetString("ContinuePending", resourceCulture);
            }
        }
        
        internal static string Disabled {
            get {
                return ResourceManager.GetString("Disabled", resourceCulture);
            }
        }
        
        internal static string Enquiring {
            get {
                return ResourceManager.GetString("Enquiring", resourceCulture);
            }
        }
        
        internal static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        internal static string ErrorLoadingConfig {
            get {
                return ResourceManager.GetString("ErrorLoadingConfig", resourceCulture);
            }
        }
        
        internal static string ErrorSavingConfiguration {
            get {
                return ResourceManager.GetString("ErrorSavingConfiguration", resourceCulture);
            }
        }
        
        internal static string FileNotExist {
            get {
                return ResourceManager.GetString("FileNotExist", resourceCulture);
            }
        }
        
        internal static string Ignore {
            get {
                return ResourceManager.GetString("Ignore", resourceCulture);
            }
        }
        
        internal static string IgnoringCommandMessage1 {
            get {
                return ResourceManager.GetString("IgnoringCommandMessage1", resourceCulture);
            }
        }
        
        internal static string IgnoringCommandMessage2 {
            get {
                return ResourceManager.GetString("IgnoringCommandMessage2", resourceCulture);
            }
        }
        
        internal static string IgnoringCommandMessage3 {
            get {
                return ResourceManager.GetString("IgnoringCommandMessage3", resourceCulture);
            }
        }
        
        internal static string IgnoringUnknownCommand {
            get {
                return ResourceManager.GetString("IgnoringUnknownCommand", resourceCulture);
            }
        }
        
        internal static string IncompatibleOS {
            get {
                return ResourceManager.GetString("IncompatibleOS", resourceCulture);
            }
        }
        
        internal static string IncompatibleOSMessage {
            get {
                return ResourceManager.GetString("IncompatibleOSMessage", resourceCulture);
            }
        }
        
        internal static string Information {
            get {
                return ResourceManager.GetString("Information", resourceCulture);
            }
        }
        
        internal static string Input {
            get {
                return ResourceManager.GetString("Input", resourceCulture);
            }
        }
        
        internal static string InvalidINIFile {
            get {
                return ResourceManager.GetString("InvalidINIFile", resourceCulture);
            }
        }
        
        internal static string InvalidPollTime {
            get {
                return ResourceManager.GetString("InvalidPollTime", resourceCulture);
            }
        }
        
        internal static string InvalidPollTimeMessage {
            get {
                return ResourceManager.GetString("InvalidPollTimeMessage", resourceCulture);
            }
        }
        
        internal static string InvalidServicePort {
            get {
                return ResourceManager.GetString("InvalidServicePort", resourceCulture);
            }
        }
        
        internal static string InvalidServicePortMessage {
            get {
                return ResourceManager.GetString("InvalidServicePortMessage", resourceCulture);
            }
        }
        
        internal static string InvalidTimeSource {
            get {
                return ResourceManager.GetString("InvalidTimeSource", resourceCulture);
            }
        }
        
        internal static string InvalidTimeSourceMessage {
            get {
                return ResourceManager.GetString("InvalidTimeSourceMessage", resourceCulture);
            }
        }
        
        internal static string LoadSettingsFailed {
            get {
                return ResourceManager.GetString("LoadSettingsFailed", resourceCulture);
            }
        }
        
        internal static string Manual {
            get {
                return ResourceManager.GetString("Manual", resourceCulture);
            }
        }
        
        internal static string NewTimeSource {
            get {
                return ResourceManager.GetString("NewTimeSource", resourceCulture);
            }
        }
        
        internal static string NewTimeSourceMessage {
            get {
                return ResourceManager.GetString("NewTimeSourceMessage", resourceCulture);
            }
        }
        
        internal static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        internal static string NoHelp {
            get {
                return ResourceManager.GetString("NoHelp", resourceCulture);
            }
        }
        
        internal static string NoHelpMessage {
            get {
                return ResourceManager.GetString("NoHelpMessage", resourceCulture);
            }
        }
        
        internal static string NotAvailable {
            get {
                return ResourceManager.GetString("NotAvailable", resourceCulture);
            }
        }
        
        internal static string NoTimeSources {
            get {
                return ResourceManager.GetString("NoTimeSources", resourceCulture);
            }
        }
        
        internal static string NoTimeSourcesMessage {
            get {
                return ResourceManager.GetString("NoTimeSourcesMessage", resourceCulture);
            }
        }
        
        internal static string NotInstalled {
            get {
                return ResourceManager.GetString("NotInstalled", resourceCulture);
            }
        }
        
        internal static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        internal static string Paused {
            get {
                return ResourceManager.GetString("Paused", resourceCulture);
            }
        }
        
        internal static string PausePending {
            get {
                return ResourceManager.GetString("PausePending", resourceCulture);
            }
        }
        
        internal static string PerformingSync {
            get {
                return ResourceManager.GetString("PerformingSync", resourceCulture);
            }
        }
        
        internal static string PleaseWait {
            get {
                return ResourceManager.GetString("PleaseWait", resourceCulture);
            }
        }
        
        internal static string Question {
            get {
                return ResourceManager.GetString("Question", resourceCulture);
            }
        }
        
        internal static string ReceivedCommand {
            get {
                return ResourceManager.GetString("ReceivedCommand", resourceCulture);
            }
        }
        
        internal static string ReReadingServiceConfig {
            get {
                return ResourceManager.GetString("ReReadingServiceConfig", resourceCulture);
            }
        }
        
        internal static string RestartService {
            get {
                return ResourceManager.GetString("RestartService", resourceCulture);
            }
        }
        
        internal static string RestartServiceMessage {
            get {
                return ResourceManager.GetString("RestartServiceMessage", resourceCulture);
            }
        }
        
        internal static string Retry {
            get {
                return ResourceManager.GetString("Retry", resourceCulture);
            }
        }
        
        internal static string RevertToDefault {
            get {
                return ResourceManager.GetString("RevertToDefault", resourceCulture);
            }
        }
        
        internal static string Running {
            get {
                return ResourceManager.GetString("Running", resourceCulture);
            }
        }
        
        internal static string SaveConfig {
            get {
                return ResourceManager.GetString("SaveConfig", resourceCulture);
            }
        }
        
        internal static string SaveConfigMessage {
            get {
                return ResourceManager.GetString("SaveConfigMessage", resourceCulture);
            }
        }
        
        internal static string SaveSettingsFailed {
            get {
                return ResourceManager.GetString("SaveSettingsFailed", resourceCulture);
            }
        }
        
        internal static string ServiceNotStarted {
            get {
                return ResourceManager.GetString("ServiceNotStarted", resourceCulture);
            }
        }
        
        internal static string ServiceStarted {
            get {
                return ResourceManager.GetString("ServiceStarted", resourceCulture);
            }
        }
        
        internal static string ServiceStopped {
            get {
                return ResourceManager.GetString("ServiceStopped", resourceCulture);
            }
        }
        
        internal static string StartingService {
            get {
                return ResourceManager.GetString("StartingService", resourceCulture);
            }
        }
        
        internal static string StartPending {
            get {
                return ResourceManager.GetString("StartPending", resourceCulture);
            }
        }
        
        internal static string StartService {
            get {
                return ResourceManager.GetString("StartService", resourceCulture);
            }
        }
        
        internal static string Stopped {
            get {
                return ResourceManager.GetString("Stopped", resourceCulture);
            }
        }
        
        internal static string StopPending {
            get {
                return ResourceManager.GetString("StopPending", resourceCulture);
            }
        }
        
        internal static string StoppingService {
            get {
                return ResourceManager.GetString("StoppingService", resourceCulture);
            }
        }
        
        internal static string StopService {
            get {
                return ResourceManager.GetString("StopService", resourceCulture);
            }
        }
        
        internal static string SyncFailed {
            get {
                return ResourceManager.GetString("SyncFailed", resourceCulture);
            }
        }
        
        internal static string SyncFailedMessage1 {
            get {
                return ResourceManager.GetString("SyncFailedMessage1", resourceCulture);
            }
        }
        
        internal static string SyncFailedMessage2 {
            get {
                return ResourceManager.GetString("SyncFailedMessage2", resourceCulture);
            }
        }
        
        internal static string SyncNotPerformed {
            get {
                return ResourceManager.GetString("SyncNotPerformed", resourceCulture);
            }
        }
        
        internal static string SyncSuccessful {
            get {
                return ResourceManager.GetString("SyncSuccessful", resourceCulture);
            }
        }
        
        internal static string SyncUnableToStart {
            get {
                return ResourceManager.GetString("SyncUnableToStart", resourceCulture);
            }
        }
        
        internal static string TimeSourceExistsMessage {
            get {
                return ResourceManager.GetString("TimeSourceExistsMessage", resourceCulture);
            }
        }
        
        internal static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
