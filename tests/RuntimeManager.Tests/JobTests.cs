/*
 * Starts the manager in a Session for each test and works it the way a user and its processes
 * would. session.Ui runs code on the form's thread, and session.Click calls a named event handler.
 * Session.Command sends a line of commands to a child process by its id. Each test waits with
 * Session.Until, then reads the grid rows, a row's context menu, the journal of starts and window
 * messages, the logged balloons and the open message boxes. A row reads as CPU, process id,
 * components, kind, state, and a last column holding the project or a message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Torleren.PelnoVik.RuntimeManager.Resources;
using Xunit;
using Manager = Torleren.PelnoVik.RuntimeManager.RuntimeManager;

namespace Torleren.PelnoVik.RuntimeManager.Tests
{
    /// <summary>
    /// The manager's jobs, each through the manager as its Main starts it, with the stand-in
    /// processes.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// A second component, so each session that uses it runs a client for Display and a
        /// connector for OPC1.
        /// </summary>
        const string Connector = "Components.Component2=Connector,Cluster1,OPC1,0";
        const string Running = "Running";

        static int RunningRows(Session session)
        {
            // Column 4 of a row holds the state text.
            return session.Rows().Count(r => r[4] == Running);
        }

        [Fact]
        public void StartsEachConfiguredProcessASecondApartAndListsIt()
        {
            using (var session = new Session(new[] { Connector }))
            {
                // Ordering by the components column puts the connector row first, whatever order
                // the processes started in.
                Session.Until(() => RunningRows(session) == 2, "both processes to run");
                string[][] rows = session.Rows().OrderBy(r => r[2]).ToArray();
                // The process id is copied from the row itself because it changes from run to run;
                // the next line only checks that it is filled.
                Assert.Equal(new[] { "0", rows[0][1], "Cluster1.OPC1", "Connector", Running, "" }, rows[0]);
                Assert.Equal(new[] { "0", rows[1][1], "Display", "Client", Running, "Example" }, rows[1]);
                Assert.All(rows, r => Assert.NotEqual("", r[1]));
                // Each started line is cut after the word started, and the shared -i INI argument
                // is removed. What is left is the process's own arguments: the client's CPU and
                // the connector's component.
                Assert.Equal(new[] { " /R[C:Display] /C:0", " /R[D:Cluster1.OPC1]" }, Session.Journal(" started")
                    .Select(l => l.Substring(l.IndexOf("started") + 7).Replace(" -i" + session.Ini, "")).ToArray());
                // The two starts must be at least 0.9 s apart, a second less some timing slack.
                TimeSpan apart = session.Process(0).StartTime - session.Process(1).StartTime;
                Assert.True(Math.Abs(apart.TotalSeconds) >= 0.9, "started " + apart + " apart");
                // Once all run after the start the window hides; a running process has no Start.
                Assert.False(session.Ui(() => session.Form.Visible));
                Assert.Equal(new[] { UIResources.strToolStripMenuItemRestart, UIResources.strToolStripMenuItemStop }, session.Menu(0));
            }
        }

        [Fact]
        public void MinusNStartsNothing()
        {
            using (var session = new Session(new string[0], "-N"))
            {
                // This is long enough for a start to have begun if -N were ignored.
                Thread.Sleep(1500);
                Assert.Equal(new[] { "0", "", "Display", "Client", "Stopped", "" }, session.Rows().Single());
                Assert.Empty(Session.Journal());
                Assert.Equal(UIResources.strBtnStartAllText, session.ButtonAll);

                // A process made for the id of one that has already ended can still be started.
                Process ended = Process.Start("true");
                ended.WaitForExit();
                var process = session.Ui(() => new TorlerenProcess(new string[0], new[] { new TorlerenComponent("C:Other") }, 0, ended.Id));
                session.Ui(process.Start);
                Session.Until(() => Session.Journal(" started").Length == 1, "the start");
            }
        }

        [Fact]
        public void SecondLaunchBringsTheWindowForwardAndStartsNoDuplicate()
        {
            using (var session = new Session(new string[0]))
            {
                Session.Until(() => session.State(0) == InstanceStateEnum.Running && !session.Ui(() => session.Form.Visible), "the window to hide");
                // A second copy of the manager with the same INI must exit by itself within 30 s.
                // It is killed in finally so that a hang cannot outlive the test.
                var second = Process.Start(new ProcessStartInfo("mono",
                    "\"" + Path.Combine(Session.Bin, "RuntimeManager.exe") + "\" -i" + session.Ini) { UseShellExecute = false });
                try
                {
                    Assert.True(second.WaitForExit(30000), "the second launch goes on running");
                }
                finally
                {
                    if (!second.HasExited)
                    {
                        second.Kill();
                    }
                }
                Session.Until(() => session.Ui(() => session.Form.Visible), "the window to come forward");
                // Still a single start: the second launch only brought the first window forward.
                Assert.Single(Session.Journal(" started"));
            }
        }

        [Fact]
        public void StartAllThenShutdownAllStopsEveryProcessAndExits()
        {
            using (var session = new Session(new[] { Connector }, "-N"))
            {
                // The one button toggles: it offers Start All while stopped and Shutdown All once
                // everything runs.
                session.Click("btnAll_Click");
                Session.Until(() => RunningRows(session) == 2, "Start All to run both processes");
                Assert.Equal(UIResources.strBtnShutdownAllText, session.ButtonAll);
                session.Click("btnAll_Click");
                Session.Until(() => session.Ended, "the manager to exit after the shutdown");
                // One stop message with code 0 goes to each process, and with all of them stopped
                // the manager exits on its own.
                Assert.Equal(2, Session.Journal("WM_CTSTOP 0").Length);
            }
        }

        [Fact]
        public void CancelAllStopsWhatIsStarting()
        {
            // The long /Starting value keeps the process in Starting long enough for the button to
            // offer Cancel All.
            using (var session = new Session(new string[0], "-N", "/Starting:5000"))
            {
                session.Click("btnAll_Click");
                Session.Until(() => session.ButtonAll == UIResources.strBtnCancelAll && session.Ui(() => ((Button)session.Field("btnAll")).Enabled), "Cancel All");
                session.Click("btnAll_Click");
                Session.Until(() => session.State(0) == InstanceStateEnum.Stopped, "the start to be cancelled");
                // A cancelled start is stopped with code 2, where a normal stop sends 0.
                Assert.Single(Session.Journal("WM_CTSTOP 2"));
                Session.Until(() => session.ButtonAll == UIResources.strBtnStartAllText, "Start All");
                // Cancelling stops the processes but not the manager.
                Assert.False(session.Ended);

                // The same processes start again once the first start run is over.
                session.Ui(() => Manager.Instance.TorlerenProcesses.StartAll());
                Session.Until(() => Session.Journal(" started").Length == 2, "the second start run");
            }
        }

        [Fact]
        public void ContextMenuStartsCancelsShowsTheKernelRestartsAndStops()
        {
            // Debug.Menu=1 adds the Kernel item to the menu of a running process.
            using (var session = new Session(new[] { "Debug.Menu=1" }, "-N", "/Starting:2500"))
            {
                Assert.Equal(new[] { UIResources.strToolStripMenuItemStart }, session.Menu(0));
                session.Click("startToolStripMenuItem_Click");
                Session.Until(() => session.State(0) == InstanceStateEnum.Starting, "Starting");
                Assert.Equal(new[] { UIResources.strToolStripMenuItemCancel }, session.Menu(0));
                session.Click("cancelToolStripMenuItem_Click");
                Session.Until(() => session.State(0) == InstanceStateEnum.Stopped, "the cancel");
                Assert.Single(Session.Journal("WM_CTSTOP 2"));

                session.Menu(0);
                session.Click("startToolStripMenuItem_Click");
                Session.Until(() => session.State(0) == InstanceStateEnum.Running, "Running");
                Assert.Equal(new[] { UIResources.strToolStripMenuItemRestart, UIResources.strToolStripMenuItemStop, UIResources.strToolStripMenuItemKernel }, session.Menu(0));
                session.Click("kernelToolStripMenuItem_Click");
                // Kernel sends WM_CTKERNEL with argument 1 to the process.
                Session.Until(() => Session.Journal("WM_CTKERNEL 1").Length == 1, "the kernel");

                int pid = session.Process(0).ProcessID;
                session.Click("restartToolStripMenuItem_Click");
                // The restart counts as done only once a new process id is running. It stops the
                // old process with code 0.
                Session.Until(() => session.State(0) == InstanceStateEnum.Running && session.Process(0).ProcessID != pid, "the restart");
                Assert.Single(Session.Journal("WM_CTSTOP 0"));

                session.Menu(0);
                session.Click("stopToolStripMenuItem_Click");
                Session.Until(() => session.State(0) == InstanceStateEnum.Stopped, "the stop");
                // The wait lets any extra start after the stop show up in the count.
                Thread.Sleep(500);
                // Three starts: the cancelled one, the second start and the restart.
                Assert.Equal(3, Session.Journal(" started").Length);
            }
        }

        [Fact]
        public void LiveStatusShowsStatesMessagesGasAndBalloons()
        {
            using (var session = new Session(new string[0], "-N", "/Starting:900"))
            {
                var seen = new List<string>();
                // The handlers are attached on the form's thread. record skips calls from other
                // threads and keeps the state and message columns joined as state|message.
                session.Ui(() =>
                {
                    ProcessStatus status = session.Process(0).ProcessStatus;
                    EventHandler record = (s, e) =>
                    {
                        if (!session.Form.InvokeRequired)
                        {
                            seen.Add(string.Join("|", session.Rows()[0].Skip(4)));
                        }
                    };
                    status.StateChanged += record;
                    status.MessageChanged += record;
                    status.GasChanged += record;
                });
                session.Menu(0);
                session.Click("startToolStripMenuItem_Click");
                Session.Until(() => session.State(0) == InstanceStateEnum.Running, "Running");
                // Both loading messages, the plain one and the one with 50%, reach the row while
                // the state is Starting, and the last change shows the project.
                Assert.Contains("Starting|Loading C:Display", seen);
                Assert.Contains("Starting|Loading C:Display 50%", seen);
                Assert.Equal("Running|Example", seen.Last());

                // An error message stays, over later messages and the stop.
                Session.Command(session.Process(0).ProcessID, "error Disk full\nmessage Later\ncrash");
                Session.Until(() => Session.Logged(string.Format(UIResources.strBalloonTipStopped, "Display")), "the balloon for the stop");
                // crash stops the process, yet the row still shows the error rather than Later.
                Session.Until(() => session.Rows()[0][5] == "Disk full", "the error message");

                session.Menu(0);
                session.Click("startToolStripMenuItem_Click");
                Session.Until(() => session.State(0) == InstanceStateEnum.Running, "Running again");
                Session.Command(session.Process(0).ProcessID, "exception");
                // exception and completed each replace the message and log a balloon of their own.
                Session.Until(() => session.Rows()[0][5] == UIResources.strExceptionInProgressMessage, "the exception");
                Assert.True(Session.Logged(string.Format(UIResources.strBalloonTipExceptionInProgress, "Display")));
                Session.Command(session.Process(0).ProcessID, "completed");
                Session.Until(() => session.Rows()[0][5] == UIResources.strExceptionCompletedMessage, "the exception's end");
                Assert.True(Session.Logged(string.Format(UIResources.strBalloonTipExceptionCompleted, "Display")));
            }
        }

        [Fact]
        public void SilentProcessIsHangingAndRestartKillsIt()
        {
            using (var session = new Session(new string[0], "-N", "/Heartbeat:100"))
            {
                var process = (TorlerenProcess)session.Process(0);
                // crashMonitor is private, so it is read and replaced by reflection; its default
                // message timeout is 30000 ms.
                FieldInfo monitor = typeof(TorlerenProcess).GetField("crashMonitor", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.Equal(30000, ((CrashMonitor)monitor.GetValue(process)).MessageTimeout);
                // The monitor's unit-testing constructor, so that 30 s take 1 s.
                monitor.SetValue(process, Activator.CreateInstance(typeof(CrashMonitor), BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new object[] { process, 1000 }, null));
                session.Menu(0);
                session.Click("startToolStripMenuItem_Click");
                Session.Until(() => session.State(0) == InstanceStateEnum.Running, "Running");
                // Four seconds is well past the 1 s timeout, so staying Running shows that a
                // process which keeps talking is not taken for hung.
                Thread.Sleep(4000);
                Assert.Equal(InstanceStateEnum.Running, session.State(0));

                int pid = process.ProcessID;
                // hang makes the process go silent.
                Session.Command(pid, "hang");
                Session.Until(() => session.State(0) == InstanceStateEnum.Hanging, "Hanging");
                // The state is the monitor's; the balloon follows on the UI thread.
                Session.Until(() => Session.Logged(string.Format(UIResources.strBalloonTipHanging, "Display")), "the balloon for the hang");
                // A hanging process offers only Restart.
                Assert.Equal(new[] { UIResources.strToolStripMenuItemRestart }, session.Menu(0));
                session.Click("restartToolStripMenuItem_Click");
                Session.Until(() => session.State(0) == InstanceStateEnum.Running && process.ProcessID != pid, "the restart");
                // No stop message went to the hung process; the restart ended it without one.
                Assert.Empty(Session.Journal(pid + " Torleren32.exe WM_CTSTOP"));
            }
        }

        /// <summary>
        /// Trigger 0 restarts the process after a crash. A negative trigger, or an INI changed
        /// after the start, leaves the crashed process down.
        /// </summary>
        [Theory]
        [InlineData("0", false, true)]
        [InlineData("-1", false, false)]
        [InlineData("0", true, false)]
        public void CrashedProcessIsRestartedWhenItRanLongEnoughAndNothingChanged(string trigger, bool configurationChanged, bool restarted)
        {
            using (var session = new Session(new[] { "RuntimeManager.AutoRestartTrigger=" + trigger, "Components.Component2=mlFAULT,Cluster1,Alarm1,0" }))
            {
                Session.Until(() => RunningRows(session) == 2, "both processes to run");
                // The Display row is looked up by its components, since the rows come in no fixed
                // order.
                int pid = session.Process(Array.FindIndex(session.Rows(), r => r[2] == "Display")).ProcessID;
                if (configurationChanged)
                {
                    File.WriteAllLines(session.Ini, File.ReadAllLines(session.Ini).Where(l => !l.StartsWith("Component2")));
                }
                Session.Command(pid, "crash");
                Session.Until(() => Session.Logged(string.Format(UIResources.strBalloonTipStopped, "Display")), "the crash");
                if (restarted)
                {
                    // A restart makes a third start and brings both processes back to Running.
                    Session.Until(() => Session.Journal(" started").Length == 3 && RunningRows(session) == 2, "the restart");
                }
                else
                {
                    // Even with a second to restart, the count of starts stays at two and only the
                    // other process runs.
                    Thread.Sleep(1000);
                    Assert.Equal(2, Session.Journal(" started").Length);
                    Assert.Equal(1, RunningRows(session));
                }
            }
        }

        [Theory]
        [InlineData(Manager.ShutdownModes.Shutdown)]
        [InlineData(Manager.ShutdownModes.Restart)]
        [InlineData(Manager.ShutdownModes.LogOff)]
        [InlineData(Manager.ShutdownModes.Reboot)]
        [InlineData(Manager.ShutdownModes.PowerOff)]
        public void ProcessAsksForAShutdown(Manager.ShutdownModes mode)
        {
            using (var session = new Session(new string[0]))
            {
                Session.Until(() => session.State(0) == InstanceStateEnum.Running, "Running");
                // The process sends the mode as its number, and the manager first stops it with
                // code 0.
                Session.Command(session.Process(0).ProcessID, "shutdown " + (int)mode);
                Session.Until(() => Session.Journal("WM_CTSTOP 0").Length == 1, "the stop");
                // Restart restarts the process and keeps the manager; every other mode ends the
                // manager.
                if (mode == Manager.ShutdownModes.Restart)
                {
                    Session.Until(() => Session.Journal(" started").Length == 2 && session.State(0) == InstanceStateEnum.Running, "the restart");
                    Assert.False(session.Ended);
                    return;
                }
                Session.Until(() => session.Ended, "the manager to exit");
                // Shutdown launches nothing more. The other modes run RsCite32 with the mode, the
                // INI and this test process's id, which is also the manager's because the manager
                // runs here.
                string[] expected = mode == Manager.ShutdownModes.Shutdown ? new string[0]
                    : new[] { "arguments -m" + (int)mode + " -I" + session.Ini + " -H" + Process.GetCurrentProcess().Id };
                Session.Until(() => Session.Journal("RsCite32").Length == expected.Length, "RsCite32");
                Assert.Equal(expected, Session.Journal("RsCite32").Select(l => l.Substring(l.IndexOf("RsCite32.exe ") + 13)));
            }
        }

        [Theory]
        [InlineData("CTEDIT.RUN=", "strNoProjectSelected")]
        [InlineData("Components.Component1=Client,,Display,99", "strInvalidCpuConfiguration")]
        [InlineData("CTEDIT.BIN=/nonexistent", "strTorlerenNotFound")]
        public void ConfigurationProblemsAreShown(string setting, string message)
        {
            // Each message is formatted with /nonexistent, so the BIN case shows that path. A
            // message without a placeholder is left unchanged by the format.
            string text = string.Format(UIResources.ResourceManager.GetString(message), "/nonexistent");
            using (var session = new Session(new[] { setting }))
            {
                Session.Until(() => Session.MessageBoxes().Contains(text), "the message " + text);
                Assert.True(Session.Logged(text));
                // The start run's box is the window's too: one shown from the start thread froze the manager.
                Assert.True(message != "strTorlerenNotFound" || session.Ui(() => Session.Boxes().All(box => box.IsHandleCreated && !box.InvokeRequired)));
                Session.CloseMessageBoxes();
                // Torleren not found is not fatal: once the box closes, the process stays Stopped
                // and the manager runs on. The other two problems end the manager.
                if (message == "strTorlerenNotFound")
                {
                    Session.Until(() => Session.MessageBoxes().Length == 0, "the message to close");
                    Assert.Equal("Stopped", session.Rows()[0][4]);
                    Assert.False(session.Ended);
                }
                else
                {
                    Session.Until(() => session.Ended, "the manager to exit");
                }
            }
        }

        [Fact]
        public void HelpWithNoHelpFileAndCloseOnlyHidesWhileRunning()
        {
            using (var session = new Session(new string[0]))
            {
                Session.Until(() => session.State(0) == InstanceStateEnum.Running && !session.Ui(() => session.Form.Visible), "the window to hide");
                session.Ui(() => session.Form.Show());
                session.Click("btnHelp_Click");
                // No help file exists beside the program, so Help shows a message naming the .chm
                // path it looked for.
                Session.Until(() => Session.MessageBoxes().Any(t => t.Contains(Path.Combine(Application.StartupPath, "RuntimeManager.chm"))), "the help message");
                Session.CloseMessageBoxes();
                session.Click("btnClose_Click");
                Session.Until(() => !session.Ui(() => session.Form.Visible), "Close to hide the window");
                session.Ui(() =>
                {
                    session.Form.Show();
                    // While a process runs, both the Close button and closing the form only hide
                    // the window.
                    session.Form.Close();
                });
                Assert.False(session.Ui(() => session.Form.Visible));

                // Once every process has stopped, closing ends the manager.
                session.Ui(() => Manager.Instance.TorlerenProcesses.StopAll());
                Session.Until(() => session.State(0) == InstanceStateEnum.Stopped, "the stop");
                // BeginInvoke is used so the test thread does not wait on a close that ends the
                // manager.
                session.Form.BeginInvoke(new Action(session.Form.Close));
                Session.Until(() => session.Ended, "the manager to end");
            }
        }
    }
}
