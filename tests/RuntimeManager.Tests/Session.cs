using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;
using Xunit;
using Manager = Torleren.PelnoVik.RuntimeManager.RuntimeManager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torleren.PelnoVik.RuntimeManager.Tests
{
    /// <summary>
    /// The Runtime Manager run in this process by its own Main, with an INI written for the test and
    /// the stand-in product processes beside the assemblies (their journal is ProductProcesses.log
    /// there). The manager's event log lines are captured. Each session has a UI thread of its own.
    /// </summary>
    sealed class Session : IDisposable
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Manager).Assembly.Location);
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly Capture log = new Capture();
        static readonly string[] defaults = { "CTEDIT.BIN=" + Bin, "CTEDIT.RUN=Project", "CTEDIT.LASTDATABASE=Example",
            "Debug.Menu=0", "RuntimeManager.AutoRestartTrigger=-1", "RuntimeManager.NotRespondingRetries=2",
            "Components.MultiProcess=1", "Components.Component1=Client,,Display,0" };

        public readonly string Ini;
        public readonly UserInterface Form;
        readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        static Session()
        {
            ((TraceSwitch)typeof(ManagerEventLog).GetField("traceSwitch", Private).GetValue(null)).Level = TraceLevel.Verbose;
        }

        /// <param name="settings">"Section.Key=Value" lines that replace or add to the defaults.</param>
        public Session(string[] settings, params string[] args)
        {
            File.Delete(Path.Combine(Bin, "ProductProcesses.log"));
            lock (log)
            {
                log.Lines.Clear();
            }
            if (!Trace.Listeners.Contains(log))
            {
                Trace.Listeners.Add(log);
            }
            Ini = WriteIni(settings);
            UserInterface previous = Manager.Instance.CrmGui;
            string[] arguments = new[] { "-i" + Ini }.Concat(args).ToArray();
            var thread = new Thread(() =>
            {
                try
                {
                    // Mono's WinForms posts for every thread (as the single-instance listener does) through
                    // one control, made by the first thread that needed it; here it is this session's.
                    new WindowsFormsSynchronizationContext().Dispose();
                    var control = new Control();
                    control.CreateControl();
                    typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", Private).SetValue(null, control);
                    Manager.Main(arguments);
                    // The hidden window and the single-instance pipe end with the manager, as they do with its process.
                    (typeof(WindowsFormsApplicationBase).GetField("pipe", Private).GetValue(Manager.Instance) as IDisposable)?.Dispose();
                    object communication = typeof(Manager).GetField("communication", Private).GetValue(Manager.Instance);
                    (communication == null ? null : typeof(WindowMessageCommunication).GetField("hiddenForm", Private).GetValue(communication) as Form)?.Dispose();
                }
                finally
                {
                    ended.Set();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Until(() => Manager.Instance.CrmGui != previous && Manager.Instance.CrmGui != null && Manager.Instance.CrmGui.IsHandleCreated, "the window");
            Form = Manager.Instance.CrmGui;
            Until(() => Ended || MessageBoxes().Length > 0 || Rows().Length > 0, "the list");
        }

        /// <summary>Writes the defaults with the given settings to a new INI and gives its path.</summary>
        public static string WriteIni(params string[] settings)
        {
            var values = new List<string[]>();
            foreach (string setting in defaults.Concat(settings))
            {
                string key = setting.Substring(0, setting.IndexOf('='));
                values.RemoveAll(v => v[0] == key);
                values.Add(new[] { key, setting.Substring(key.Length + 1) });
            }
            string folder = Path.Combine(Path.GetTempPath(), "RuntimeManager.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "Torleren.ini");
            File.WriteAllLines(path, values.GroupBy(v => v[0].Split('.')[0]).SelectMany(
                section => new[] { "[" + section.Key + "]" }.Concat(section.Select(v => v[0].Split('.')[1] + "=" + v[1]))));
            return path;
        }

        public bool Ended { get { return ended.IsSet; } }

        public T Ui<T>(Func<T> function)
        {
            return (T)Invoke(function);
        }

        public void Ui(Action action)
        {
            Invoke(action);
        }

        /// <summary>Control.Invoke within the wait's time limit: a UI thread that no longer pumps fails the test.</summary>
        object Invoke(Delegate method)
        {
            if (!Form.InvokeRequired)
            {
                return Form.Invoke(method);
            }
            IAsyncResult result = Form.BeginInvoke(method);
            Until(() => result.IsCompleted, "the manager's UI thread");
            return Form.EndInvoke(result);
        }

        /// <summary>Runs one of the window's event handlers as a click does, without waiting for it.</summary>
        public void Click(string handler)
        {
            MethodInfo method = typeof(UserInterface).GetMethod(handler, Private);
            Form.BeginInvoke(new Action(() => method.Invoke(Form, new object[] { null, EventArgs.Empty })));
        }

        public object Field(string name)
        {
            return typeof(UserInterface).GetField(name, Private).GetValue(Form);
        }

        public string ButtonAll { get { return Ui(() => ((Button)Field("btnAll")).Text); } }

        ListView List { get { return (ListView)Field("listView"); } }

        /// <summary>The list's rows: CPU, process ID, process, type, status, message.</summary>
        public string[][] Rows()
        {
            return Ui(() => List.Items.Cast<ListViewItem>().Select(
                item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray());
        }

        public ITorlerenProcess Process(int row)
        {
            return Ui(() => (ITorlerenProcess)List.Items[row].Tag);
        }

        public InstanceStateEnum State(int row)
        {
            return Process(row).ProcessStatus.State;
        }

        /// <summary>Opens the context menu on a row and gives its items, "(off)" after a disabled one.</summary>
        public string[] Menu(int row)
        {
            return Ui(() =>
            {
                List.SelectedItems.Clear();
                List.Items[row].Selected = true;
                var menu = (ContextMenuStrip)Field("contextMenuStripOnListView");
                var e = new CancelEventArgs();
                typeof(UserInterface).GetMethod("contextMenuStripOnListView_Opening", Private).Invoke(Form, new object[] { menu, e });
                return e.Cancel ? new string[0] : menu.Items.Cast<ToolStripItem>().Select(i => i.Text + (i.Enabled ? "" : " (off)")).ToArray();
            });
        }

        /// <summary>Gives a stand-in process a command (see stubs/ProductProcesses/ProductProcess.c).</summary>
        public static void Command(int pid, string command)
        {
            string path = Path.Combine(Bin, pid + ".cmd");
            File.WriteAllText(path + ".new", command + "\n");
            File.Move(path + ".new", path);
        }

        public static string[] Journal()
        {
            string path = Path.Combine(Bin, "ProductProcesses.log");
            if (!File.Exists(path))
            {
                return new string[0];
            }
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>Journal lines that contain the text, without their time.</summary>
        public static string[] Journal(string text)
        {
            return Journal().Where(l => l.Contains(text)).Select(l => l.Substring(l.IndexOf(' ') + 1)).ToArray();
        }

        public static bool Logged(string text)
        {
            lock (log)
            {
                return log.Lines.Any(l => l.Contains(text));
            }
        }

        /// <summary>The texts of the message boxes shown now.</summary>
        public static string[] MessageBoxes()
        {
            return Boxes().Select(f => (string)f.GetType().GetField("msgbox_text", Private).GetValue(f)).ToArray();
        }

        public static void CloseMessageBoxes()
        {
            foreach (Form box in Boxes())
            {
                box.BeginInvoke(new Action(box.Close));
            }
        }

        public static Form[] Boxes()
        {
            lock (Application.OpenForms)
            {
                return Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray();
            }
        }

        /// <summary>Waits for the condition; one that throws counts as not met yet.</summary>
        public static void Until(Func<bool> condition, string what, int seconds = 20)
        {
            Assert.True(Within(condition, seconds), "Timed out waiting for " + what);
        }

        static bool Within(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            do
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
                Thread.Sleep(50);
            }
            while (DateTime.Now < end);
            return false;
        }

        bool AllStopped()
        {
            return Ui(() => Manager.Instance.TorlerenProcesses.All(p => p.ProcessStatus.State == InstanceStateEnum.Stopped));
        }

        /// <summary>Stops what still runs (killing what doesn't stop), ends the manager and removes the INI.</summary>
        public void Dispose()
        {
            try
            {
                if (!Ended)
                {
                    CloseMessageBoxes();
                    Ui(() =>
                    {
                        typeof(UserInterface).GetField("cancellingAll", Private).SetValue(Form, true);
                        Manager.Instance.TorlerenProcesses.StopAll();
                    });
                    Within(AllStopped, 3);
                }
                foreach (string line in Journal(" started"))
                {
                    string pid = line.Split(' ')[0];
                    try
                    {
                        System.Diagnostics.Process.GetProcessById(int.Parse(pid)).Kill();
                    }
                    catch (Exception)
                    {
                    }
                    // What a killed or crashed process published goes, as Windows would remove it.
                    File.Delete("/dev/shm/Torleren.Process." + pid);
                }
                if (!Ended)
                {
                    bool stopped = Within(AllStopped, 10);
                    // Whatever is left is marked stopped, so the window may close and the next test run.
                    Ui(() => Manager.Instance.TorlerenProcesses.ToList().ForEach(p => p.ProcessStatus.State = InstanceStateEnum.Stopped));
                    Form.BeginInvoke(new Action(Application.Exit));
                    Until(() => Ended, "the manager to end", 10);
                    Assert.True(stopped, "Every process should have stopped");
                }
            }
            finally
            {
                typeof(Manager).GetField("shutdownMode", Private).SetValue(Manager.Instance, Manager.ShutdownModes.None);
                Directory.Delete(Path.GetDirectoryName(Ini), true);
            }
        }

        /// <summary>Takes the place of the manager's log file ("RuntimeManagerLog"), keeping the lines.</summary>
        sealed class Capture : TextWriterTraceListener
        {
            public readonly List<string> Lines = new List<string>();

            public Capture() : base(TextWriter.Null, "RuntimeManagerLog")
            {
            }

            public override void Write(string message)
            {
                WriteLine(message);
            }

            public override void WriteLine(string message)
            {
                lock (this)
                {
                    Lines.Add(message);
                }
            }
        }
    }
}
