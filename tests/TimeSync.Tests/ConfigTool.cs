using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ServiceControl;
using Torleren.PelnoVik.TimeSynchronization.Configuration;
using Xunit;

namespace TimeSync.Tests
{
    /// <summary>
    /// The configuration tool run in this process by its own Main, on a UI thread of its own, against the
    /// service installed in the fixture's registry (started through the stand-in service control manager).
    /// </summary>
    public sealed class ConfigTool : IDisposable
    {
        public const string ServiceName = "TimeSyncService";

        /// <summary>
        /// One UI thread runs every tool in turn: Mono's WinForms hands a BackgroundWorker's completion to the
        /// first UI thread of the process.
        /// </summary>
        private static readonly BlockingCollection<Action> _uiThreadWork = StartUiThread();
        private readonly ManualResetEventSlim _ended = new ManualResetEventSlim();
        /// <summary>The windows of earlier tools, left open by a case that failed.</summary>
        private readonly Form[] _earlierForms = Forms();
        private Exception _error;
        private Form _window;

        public ConfigTool(params string[] args)
        {
            _uiThreadWork.Add(() =>
            {
                try
                {
                    ConfigProgram.Main(args);
                }
                catch (Exception ex)
                {
                    _error = ex;
                }
                _ended.Set();
            });
        }

        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                {
                    action();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return work;
        }

        public Form Window
        {
            get
            {
                // This tool's, loaded when its Load has shown the service status.
                WaitForTool(() => (_window = Forms().FirstOrDefault(form => form.Name == "FormConfig" && !_earlierForms.Contains(form) && form.Controls.Find("lblServiceStatus", true)[0].Text.Length > 0)) != null, "the window");
                return _window;
            }
        }

        public T Ui<T>(Func<T> function)
        {
            return (T)Invoke(function);
        }

        public void Ui(Action action)
        {
            Invoke(action);
        }

        /// <summary>
        /// Control.Invoke within the wait's time limit: a UI thread that no longer runs the tool's loop
        /// fails the case instead of blocking it.
        /// </summary>
        private object Invoke(Delegate method)
        {
            Form window = Window;
            IAsyncResult result = window.BeginInvoke(method);
            WaitForTool(() => result.IsCompleted, "the tool's UI thread");
            return window.EndInvoke(result);
        }

        public Control Find(string name)
        {
            return Window.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// A check box's Checked, a control's Text otherwise.
        /// </summary>
        public object Value(string name)
        {
            return Ui(() => Find(name) is CheckBox ? ((CheckBox)Find(name)).Checked : (object)Find(name).Text);
        }

        /// <summary>
        /// Ticks a check box, picks a combo box item or types a text, as the user does.
        /// </summary>
        public void Set(string name, object value)
        {
            Ui(() =>
            {
                Control control = Find(name);
                if (control is CheckBox)
                {
                    ((CheckBox)control).Checked = (bool)value;
                }
                else if (control is ComboBox)
                {
                    ((ComboBox)control).SelectedItem = value;
                }
                else
                {
                    control.Text = (string)value;
                }
            });
        }

        /// <summary>
        /// Clicks a button without waiting for what it opens.
        /// </summary>
        public void Click(string name)
        {
            WaitForUsable();
            Button button = (Button)Find(name);
            Post(button.PerformClick);
        }

        public void ClickHelp()
        {
            WaitForUsable();
            MethodInfo handler = Window.GetType().GetMethod("helpLink_LinkClicked", BindingFlags.NonPublic | BindingFlags.Instance);
            Post(() => handler.Invoke(Window, new object[] { null, null }));
        }

        /// <summary>
        /// Runs an action on the tool's UI thread without waiting for it; what it throws is the tool's error.
        /// </summary>
        private void Post(Action action)
        {
            Window.BeginInvoke(new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    _error = ex;
                }
            }));
        }

        public void Add(string timeSource)
        {
            Click("btnAdd");
            Answer(DialogResult.OK, timeSource);
        }

        public void Select(int row)
        {
            Ui(() => ((ListView)Find("listTimeSources")).Items[row].Selected = true);
        }

        /// <summary>
        /// Each row of the time sources: name and time shown.
        /// </summary>
        public string[][] Rows()
        {
            return Ui(() => ((ListView)Find("listTimeSources")).Items.Cast<ListViewItem>().Select(item => new[] { item.Text, item.SubItems[1].Text }).ToArray());
        }

        /// <summary>
        /// Waits for a message box or the input dialog, answers it (typing the input first) and gives its
        /// caption and text.
        /// </summary>
        public string Answer(DialogResult answer, string input = null)
        {
            Form dialog = null;
            WaitForTool(() => (dialog = Forms().FirstOrDefault(form => form.Visible && form.Name != "FormConfig" && form.Name != "FormProgressBox")) != null, "a dialog");
            FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            string shown = dialog.Text + ": " + (text == null ? "" : text.GetValue(dialog));
            dialog.BeginInvoke(new Action(() =>
            {
                if (input != null)
                {
                    dialog.Controls.OfType<TextBox>().First().Text = input;
                }
                dialog.DialogResult = answer;
            }));
            // Closed when its ShowDialog has destroyed it: Mono hides a dialog after it has left OpenForms,
            // and runs the calls posted to the tool's UI thread meanwhile, before the code that showed it goes on.
            WaitForTool(() => !Forms().Contains(dialog) && !dialog.IsHandleCreated, "the dialog to close");
            return shown;
        }

        public void WaitFor(string name, object value)
        {
            WaitForTool(() => Value(name).Equals(value), name + " " + value);
        }

        /// <summary>
        /// A wait on the tool, which fails at once with what the tool threw.
        /// </summary>
        private void WaitForTool(Func<bool> condition, string what)
        {
            TimeSyncFixture.WaitFor(() =>
            {
                Assert.True(_error == null, "The tool threw " + _error);
                return condition();
            }, what);
        }

        /// <summary>
        /// Mono's WinForms enables the window again only a moment after a modal dialog closes; a user can
        /// only click an enabled window.
        /// </summary>
        private void WaitForUsable()
        {
            WaitForTool(() => Ui(() => Window.Enabled), "the window to be enabled");
        }

        public void WaitForEnd()
        {
            WaitForTool(() => _ended.IsSet, "the tool to end");
        }

        public static ServiceSettings SavedSettings()
        {
            ServiceSettings settings = new ServiceSettings();
            settings.LoadRegistrySettings();
            settings.LoadFileSettings(settings.ConfigFilePath);
            return settings;
        }

        /// <summary>
        /// Reads the saved settings until they are as expected; a read may meet the service rewriting the
        /// registry key's file (Mono's registry writes it whole) and find it empty.
        /// </summary>
        public static void WaitForSaved(Func<ServiceSettings, bool> condition, string what)
        {
            TimeSyncFixture.WaitFor(() =>
            {
                try
                {
                    return condition(SavedSettings());
                }
                catch (LoadSettingsException)
                {
                    return false;
                }
            }, what);
        }

        public static void StartService()
        {
            ServiceControlManager.Start(ServiceName);
            TimeSyncFixture.WaitFor(() => ServiceControlManager.GetStatus(ServiceName) == ServiceControlManager.Running, "the service to run");
        }

        private static Form[] Forms()
        {
            lock (Application.OpenForms)
            {
                return Application.OpenForms.Cast<Form>().ToArray();
            }
        }

        /// <summary>
        /// Closes the tool, stops the service and makes its startup type Manual again.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!_ended.IsSet)
                {
                    foreach (Form form in Forms().Where(form => form.Name != "FormConfig" && form.Name != "FormProgressBox"))
                    {
                        form.BeginInvoke(new Action(() => form.DialogResult = DialogResult.Cancel));
                    }
                    WaitForUsable();
                    Window.BeginInvoke(new Action(Window.Close));
                    WaitForEnd();
                }
            }
            finally
            {
                if (ServiceControlManager.GetStatus(ServiceName) == ServiceControlManager.Running)
                {
                    ServiceControlManager.Control(ServiceName, ServiceControlManager.ControlStop);
                    TimeSyncFixture.WaitFor(() => ServiceControlManager.GetStatus(ServiceName) == ServiceControlManager.Stopped, "the service to stop");
                }
                ServiceControlManager.SetStartType(ServiceName, (int)ServiceStartupType.Manual);
            }
            Assert.Null(_error);
        }
    }
}
