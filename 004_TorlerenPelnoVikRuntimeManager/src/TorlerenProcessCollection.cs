/*
 * Holds the manager's process objects as a list and starts or stops them as a group. StartAll runs
 * startAllInstances on its own thread. That thread walks the list and starts each process that is
 * not already attached, waiting one second before each start. It logs and shows errors for each
 * process separately, so one failure does not stop the rest. StopAll aborts a start run that is
 * still going, then stops every process. FindMatchProcess maps an operating-system process ID back
 * to a list entry, using the component string the process published in shared memory or, when
 * there is none, the saved process ID.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;

using Torleren.PelnoVik.RuntimeConfiguration;
using Torleren.PelnoVik.RuntimeManager.Resources;

namespace Torleren.PelnoVik.RuntimeManager
{
	public class TorlerenProcessCollection : IList<ITorlerenProcess>
	{
        private List<ITorlerenProcess> torlerenProcesses;
        private Thread startInstances;

        public TorlerenProcessCollection()
        {
            torlerenProcesses = new List<ITorlerenProcess>();
            // A Thread can only be started once, so StartAll makes a new one for each run; this
            // one is there for StopAll before any run.
            startInstances = new Thread(new ThreadStart(startAllInstances));
        }
        
        public void StartAll()
        {
            // While a run is alive, a second call does nothing, so no process is started twice by
            // overlapping runs.
            if (!startInstances.IsAlive)
            {
                startInstances = new Thread(new ThreadStart(startAllInstances));
                startInstances.Start();
            }
        }

        public void StopAll()
        {
            // Abort raises ThreadAbortException in the start thread. That exception is raised
            // again at the end of its catch block, so the loop ends there.
            if (startInstances.IsAlive)
            {
                startInstances.Abort();
            }
            // Stop is called on every process, including those the aborted run never reached.
            foreach (ITorlerenProcess p in torlerenProcesses)
            {
                p.Stop();
            }
        }

        /// <summary>
        /// Returns null when nothing matches. When a shared string exists but holds an invalid
        /// part, no match is returned and the saved-ID fallback is not tried.
        /// </summary>
        public ITorlerenProcess FindMatchProcess(int processId)
        {
            ITorlerenProcess match = null;
            string torlerenProcessString = InterOpUtil.GetTorlerenProcessString(processId);
            if (torlerenProcessString != null)
            {
                // Worked example: "C:Main,A:Main" splits into two component strings, giving a
                // Client and an Alarm component, both named "Main".
                string[] componentStrings = torlerenProcessString.Split(',');
                if (TorlerenComponent.IsValidComponentStrings(componentStrings))
                {
                    TorlerenComponent[] components = new TorlerenComponent[componentStrings.Length];
                    int index = 0;
                    foreach (string componentString in componentStrings)
                    {
                        components[index++] = new TorlerenComponent(componentString);
                    }

                    // The first process in list order that reports containing these components is
                    // returned.
                    foreach (ITorlerenProcess p in torlerenProcesses)
                    {
                        if (p.Contains(components))
                        {
                            match = p;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Fall back to the saved process id.
                foreach (ITorlerenProcess p in torlerenProcesses)
                {
                    if (p.SavedProcessID == processId)
                    {
                        match = p;
                        break;
                    }
                }
            }
            return match;
        }

        private void startAllInstances()
        {
            // The list is enumerated without a lock, so it must not change while a start run is in
            // progress.
            foreach (ITorlerenProcess p in torlerenProcesses)
            {
                try
                {
                    // Don't start up if the process is already running
                    if (!p.AttachedProcess)
                    {
                        // The pause comes before every start, including the first, so starting
                        // three processes takes at least three seconds.
                        Thread.Sleep(1000);
                        p.Start();
                    }
                }
                catch (InvalidOperationException)
                {
                    // More processes may start successfully.
                }
                catch (FileNotFoundException)
                {
                    // The message is built from the configured binary path, so the user sees where
                    // the executable was looked for.
                    string msg = string.Format(UIResources.strTorlerenNotFound, RuntimeManager.Instance.TorlerenConfiguration.BinPath);
                    RuntimeManager.Instance.EventLog.Error(msg);
                    RuntimeManager.Instance.EventLog.ShowError(msg);
                }
                catch (NotInitialisedException)
                {
                    RuntimeManager.Instance.EventLog.Error(UIResources.strNoProjectSelected);
                    RuntimeManager.Instance.EventLog.ShowError(UIResources.strNoProjectSelected);
                }
                catch (ThreadAbortException)
                {
                    // StopAll ended the run; there is nothing to report.
                }
                catch (Exception ex)
                {
                    // Any other failure is shown with its own message, and the loop goes on to the
                    // next process.
                    RuntimeManager.Instance.EventLog.Error(ex.Message);
                    RuntimeManager.Instance.EventLog.ShowError(ex.Message);
                }
            }
        }

        #region IList<ITorlerenProcess> Members

        public int IndexOf(ITorlerenProcess item)
        {
            return torlerenProcesses.IndexOf(item);
        }

        public void Insert(int index, ITorlerenProcess item)
        {
            torlerenProcesses.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            torlerenProcesses.RemoveAt(index);
        }

        public ITorlerenProcess this[int index]
        {
            get
            {
                return torlerenProcesses[index];
            }
            set
            {
                torlerenProcesses[index] = value;
            }
        }

        #endregion

        #region ICollection<ITorlerenProcess> Members

        public void Add(ITorlerenProcess item)
        {
            torlerenProcesses.Add(item);
        }

        public void Clear()
        {
            torlerenProcesses.Clear();
        }

        public bool Contains(ITorlerenProcess item)
        {
            return torlerenProcesses.Contains(item);
        }

        public void CopyTo(ITorlerenProcess[] array, int arrayIndex)
        {
            torlerenProcesses.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get
            {
                return torlerenProcesses.Count;
            }
        }

        /// <summary>
        /// Always false: callers may add, insert and remove freely.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public bool Remove(ITorlerenProcess item)
        {
            return torlerenProcesses.Remove(item);
        }

        #endregion

        #region IEnumerable<ITorlerenProcess> Members

        /// <summary>
        /// The iterator walks the inner list directly; changing the list during enumeration makes
        /// List&lt;T&gt; throw at the next step.
        /// </summary>
        public IEnumerator<ITorlerenProcess> GetEnumerator()
        {
            foreach (ITorlerenProcess p in torlerenProcesses)
            {
                yield return p;
            }
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            foreach (ITorlerenProcess p in torlerenProcesses)
            {
                yield return p;
            }
        }

        #endregion
	}
}
