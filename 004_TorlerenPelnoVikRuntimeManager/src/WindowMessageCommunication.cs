/*
 * Exchanges Windows messages between the manager and Torleren processes through a hidden,
 * minimized form whose window this NativeWindow subclasses, so WndProc sees messages sent to it.
 * Message numbers are registered by name at construction. Incoming messages carry a process id;
 * the channels table maps that id to the process's window handle, learned from Starting, Started,
 * Stopping or WM_COPYDATA, and the other messages are accepted only from ids already in the table.
 * Accepted messages are raised as MessageReceived events, and SendMessage posts Stop, Status or
 * Kernel to a known channel or to all windows.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections;

namespace Torleren.PelnoVik.RuntimeManager
{
    public class WindowMessageCommunication : NativeWindow, ICommunication
    {

        /// <summary>
        /// Same field layout as the Win32 COPYDATASTRUCT carried in the LParam of WM_COPYDATA; here
        /// dwData holds the sending process id.
        /// </summary>
        private struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// A received nType is read by these values, Open = 0 through ErrMsg = 4; any other value
        /// is answered without raising an event.
        /// </summary>
        private enum VerboseTypeEnum
        {
            Open,
            Gas,
            Msg,
            Close,
            ErrMsg
        }

        /// <summary>
        /// Marshals as 4 + 4 + 1024 = 1032 bytes, and a WM_COPYDATA payload is read only when
        /// cbData equals exactly that size.
        /// </summary>
        private struct VerboseInfo
        {
            public VerboseTypeEnum nType;
            public int nGas;
            /// <summary>
            /// Fixed 1024-byte text buffer, decoded with the system ANSI code page and cut at the
            /// first NUL.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
            public byte[] sMsg;   
        }

        /// <summary>
        /// The standard Win32 WM_COPYDATA number; unlike the other messages it is fixed, not
        /// registered.
        /// </summary>
        const int WM_COPYDATA = 0x4A;
        const string hiddenWindowText = "PelnoVikRuntimeManagerHiddenWindow";
        const string wmCtStartingString = "WM_CTSTARTING";
        const string wmCtStartedString = "WM_CTSTARTED";
        const string wmCtStoppingString = "WM_CTSTOPPING";
        const string wmCtHeartBeatString = "WM_CTHEARTBEAT";
        const string wmCtStopString = "WM_CTSTOP";
        const string wmCtStatusString = "WM_CTSTATUS";
        const string wmCtKernelString = "WM_CTKERNEL";
        const string wmCtRestartProcessString = "WM_RESTARTPROCESS";
        const string wmCtExceptionString = "WM_CTEXCEPTION";
        const string wmCtExceptionCompletedString = "WM_CTEXCEPTION_COMPLETED";

        /// <summary>
        /// Filled in the constructor from the registration calls. They are not compile-time
        /// constants, so WndProc compares them in an if chain instead of a switch.
        /// </summary>
        readonly int wmCtStarting;
        readonly int wmCtStarted;
        readonly int wmCtStopping;
        readonly int wmCtHeartBeat;
        readonly int wmCtStop;
        readonly int wmCtStatus;
        readonly int wmCtKernel;
        readonly int wmCtRestartProcess;
        readonly int wmCtException;
        readonly int wmCtExceptionCompleted;
        
        /// <summary>
        /// Returned to the sender in m.Result: 0 when a WM_COPYDATA payload is rejected, -1 when a
        /// registered message comes from an unknown id, and 1 when a message is accepted.
        /// </summary>
        readonly IntPtr msgNotProcessed = IntPtr.Zero;
        readonly IntPtr msgProcessedError = new IntPtr(-1);
        readonly IntPtr msgProcessed = new IntPtr(1);

        /// <summary>
        /// Owns the window this object listens on; its handle is also sent as WParam of every
        /// Status message.
        /// </summary>
        Form hiddenForm;
        /// <summary>
        /// Maps each process id (int) to the window handle (IntPtr) last recorded for it; entries
        /// are never removed here.
        /// </summary>
        Hashtable channels;

        public WindowMessageCommunication()
        {
            // Reading hiddenForm.Handle later creates the window without showing it, so the form
            // can receive messages while staying invisible.
            hiddenForm = new Form();
            hiddenForm.Text = hiddenWindowText;
            hiddenForm.ShowInTaskbar = false;
            hiddenForm.WindowState = FormWindowState.Minimized;
            // Subclasses the hidden form's window, so its messages pass through this WndProc
            // first.
            AssignHandle(hiddenForm.Handle);
            channels = new Hashtable();

            wmCtStarting = (int)InterOpUtil.RegisterWindowMessage(wmCtStartingString);
            wmCtStarted = (int)InterOpUtil.RegisterWindowMessage(wmCtStartedString);
            wmCtStopping = (int)InterOpUtil.RegisterWindowMessage(wmCtStoppingString);
            wmCtHeartBeat = (int)InterOpUtil.RegisterWindowMessage(wmCtHeartBeatString);
            wmCtStop = (int)InterOpUtil.RegisterWindowMessage(wmCtStopString);
            wmCtStatus = (int)InterOpUtil.RegisterWindowMessage(wmCtStatusString);
            wmCtKernel = (int)InterOpUtil.RegisterWindowMessage(wmCtKernelString);
            wmCtRestartProcess = (int)InterOpUtil.RegisterWindowMessage(wmCtRestartProcessString);
            wmCtException = (int)InterOpUtil.RegisterWindowMessage(wmCtExceptionString);
            wmCtExceptionCompleted = (int)InterOpUtil.RegisterWindowMessage(wmCtExceptionCompletedString);
        }

        [PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name="FullTrust")]
        protected override void WndProc(ref Message m)
        {
            // Set by every recognised branch; any other message goes to the default window
            // procedure.
            bool handled = false;

            if (m.Msg == wmCtStarting)
            {
                // For every registered message, WParam carries the sender's process id.
                int id = m.WParam.ToInt32();
                // Starting is accepted only for an id the process collection knows, and it always
                // records LParam as the channel, replacing any earlier handle.
                object processObj = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess(id);

                if (processObj != null)
                {
                    addChannel(id, m.LParam);
                    OnMessageReceived(new MessageReceivedEventArgs(
                        new CommunicationMessage(processObj,
                        id, CommunicationMessageTypeEnum.Starting, 0, string.Empty)));
                    m.Result = msgProcessed;
                }
                else
                {
                    m.Result = msgProcessedError;
                }
                handled = true;
            }
            else if (m.Msg == wmCtStarted)
            {
                int id = m.WParam.ToInt32();
                object processObj = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess(id);

                // Started and Stopping add a channel only if none exists and the id is known, so
                // an earlier handle is kept. The message is accepted whenever a channel exists; if
                // the process can no longer be found, the event carries a null ID.
                if (!channels.ContainsKey(id) && processObj != null)
                {
                    addChannel(id, m.LParam);                    
                }

                if (channels.ContainsKey(id))
                {
                    OnMessageReceived(new MessageReceivedEventArgs(
                        new CommunicationMessage(processObj,
                        id, CommunicationMessageTypeEnum.Started, 0, string.Empty)));
                    m.Result = msgProcessed;
                }
                else
                {
                    m.Result = msgProcessedError;
                }
                handled = true;
            }
            else if (m.Msg == wmCtHeartBeat)
            {
                int id = m.WParam.ToInt32();

                // Heartbeat and the messages below need an existing channel and never create one.
                if (channels.ContainsKey(id))
                {
                    object processObj = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess(id);
                    OnMessageReceived(new MessageReceivedEventArgs(new
                        CommunicationMessage(processObj,
                        id, CommunicationMessageTypeEnum.HeartBeat, 0, string.Empty)));
                    m.Result = msgProcessed;
                }
                else
                {
                    m.Result = msgProcessedError;
                }
                handled = true;
            }
            else if (m.Msg == wmCtStopping)
            {
                int id = m.WParam.ToInt32();
                object processObj = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess(id);

                if (!channels.ContainsKey(id) && processObj != null)
                {
                    addChannel(id, m.LParam);
                }

                if (channels.ContainsKey(id))
                {
                    OnMessageReceived(new MessageReceivedEventArgs(
                        new CommunicationMessage(processObj,
                        id, CommunicationMessageTypeEnum.Stopping, 0, string.Empty)));
                    m.Result = msgProcessed;
                }
                else
                {
                    m.Result = msgProcessedError;
                }
                handled = true;
            }
            else if (m.Msg == wmCtStop)
            {
                int id = m.WParam.ToInt32();

                if (channels.ContainsKey(id))
                {
                    object processObj = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess(id);
                    // LParam is forwarded as the message's integer value, as it is for
                    // RestartProcess, Exception and ExceptionCompleted.
                    OnMessageReceived(new MessageReceivedEventArgs(new
                        CommunicationMessage(processObj,
                        id, CommunicationMessageTypeEnum.Stop, m.LParam.ToInt32(), string.Empty)));
                    m.Result = msgProcessed;
                }
                else
                {
                    m.Result = msgProcessedError;
                }
                handled = true;
            }
            else if (m.Msg == wmCtRestartProcess)
            {
                int id = m.WParam.ToInt32();

                if (channels.ContainsKey(id))
                {
                    object processObj = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess(id);
                    OnMessageReceived(new MessageReceivedEventArgs(new
                        CommunicationMessage(processObj,
                        id, CommunicationMessageTypeEnum.RestartProcess, m.LParam.ToInt32(), string.Empty)));
                    m.Result = msgProcessed;
                }
                else
                {
                    m.Result = msgProcessedError;
                }
                handled = true;
            }
            else if (m.Msg == wmCtException)
            {
                int id = m.WParam.ToInt32();

                if (channels.ContainsKey(id))
                {
                    object processObj = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess(id);
                    OnMessageReceived(new MessageReceivedEventArgs(new
                        CommunicationMessage(processObj,
                        id, CommunicationMessageTypeEnum.Exception, m.LParam.ToInt32(), string.Empty)));
                    m.Result = msgProcessed;
                }
                else
                {
                    m.Result = msgProcessedError;
                }
                handled = true;
            }
            else if (m.Msg == wmCtExceptionCompleted)
            {
                int id = m.WParam.ToInt32();

                if (channels.ContainsKey(id))
                {
                    object processObj = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess(id);
                    OnMessageReceived(new MessageReceivedEventArgs(new
                        CommunicationMessage(processObj,
                        id, CommunicationMessageTypeEnum.ExceptionCompleted, m.LParam.ToInt32(), string.Empty)));
                    m.Result = msgProcessed;
                }
                else
                {
                    m.Result = msgProcessedError;
                }
                handled = true;
            }
            else if (m.Msg == WM_COPYDATA)
            {
                try
                {
                    // For WM_COPYDATA, WParam is the sending window's handle and LParam points to
                    // a CopyDataStruct that is valid only during this call.
                    IntPtr senderHandle = m.WParam;
                    CopyDataStruct cds = (CopyDataStruct)m.GetLParam(typeof(CopyDataStruct));
                    VerboseInfo verbose;
                    int id = cds.dwData.ToInt32();

                    object processObj = RuntimeManager.Instance.TorlerenProcesses.FindMatchProcess(id);

                    // An id with no channel but a known process gets the sender's handle as its
                    // channel.
                    if (!channels.ContainsKey(id) && processObj != null)
                    {
                        addChannel(id, senderHandle);
                    }

                    // Accepted only when the recorded channel handle equals this sender and the
                    // payload is exactly 1032 bytes; a channel stored earlier from a different
                    // LParam makes this check fail.
                    if (channels.ContainsKey(id) && (IntPtr)channels[id] == senderHandle &&
                        cds.cbData == Marshal.SizeOf(typeof(VerboseInfo)))
                    {
                        bool doSend = true;

                        // Copies the payload out of the sender's memory into a managed
                        // VerboseInfo.
                        verbose = (VerboseInfo)Marshal.PtrToStructure(cds.lpData, typeof(VerboseInfo));

                        CommunicationMessage comMsg = new CommunicationMessage();
                        comMsg.ID = processObj;
                        comMsg.ProcessID = id;
                        comMsg.StringField = string.Empty;

                        switch (verbose.nType)
                        {
                            case VerboseTypeEnum.Open:
                                comMsg.MsgType = CommunicationMessageTypeEnum.VerboseOpen;
                                break;

                            case VerboseTypeEnum.Gas:
                                comMsg.MsgType = CommunicationMessageTypeEnum.VerboseGas;
                                // Only Gas carries a number, and it is placed in IntField.
                                comMsg.IntField = verbose.nGas;
                                break;

                            case VerboseTypeEnum.Msg:
                            case VerboseTypeEnum.ErrMsg:
                                comMsg.MsgType = verbose.nType == VerboseTypeEnum.Msg ?
                                    CommunicationMessageTypeEnum.VerboseMsg : CommunicationMessageTypeEnum.VerboseError;
                                // Text ends at the first NUL, newlines become spaces and the
                                // result is trimmed; for example, 'Disk full' followed by a
                                // newline and NULs gives 'Disk full'.
                                string[] verboseMsgStrArr = Encoding.Default.GetString(verbose.sMsg).Split('\0');
                                if (verboseMsgStrArr.Length > 0)
                                {
                                    string verboseMsgString = verboseMsgStrArr[0].Replace('\n', ' ');
                                    comMsg.StringField = verboseMsgString.Trim();
                                }
                                break;

                            case VerboseTypeEnum.Close:
                                comMsg.MsgType = CommunicationMessageTypeEnum.VerboseClose;
                                break;

                            default:
                                // Unknown types are answered with msgNotProcessed and raise no
                                // event.
                                doSend = false;
                                break;
                                
                        }
                        if (doSend)
                        {
                            OnMessageReceived(new MessageReceivedEventArgs(comMsg));                        
                            m.Result = msgProcessed;
                        }
                        else
                        {
                            m.Result = msgNotProcessed;
                        }
                    }
                    else
                    {
                        m.Result = msgNotProcessed;
                    }
                }
                catch (Exception)
                {
                    // A marshalling failure also answers 0 and raises no event.
                    m.Result = msgNotProcessed;
                }
                handled = true;                
            }

            if (!handled)
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Raises MessageReceived synchronously on the thread running WndProc; with no subscribers
        /// the message is dropped, but the sender still gets its result code.
        /// </summary>
        protected virtual void OnMessageReceived(MessageReceivedEventArgs e)
        {            
            if (MessageReceived != null)
            {
                MessageReceived(this, e);
            }
        }

        private void addChannel(int id, IntPtr handle)
        {
            // Indexer assignment adds or overwrites, so a repeated id keeps only the latest
            // handle.
            channels[id] = handle;
        }

        #region ICommunication Members

        public event MessageReceivedEventHandler MessageReceived;

        /// <summary>
        /// Inside the declaring class the event field can be set to null, which removes every
        /// subscriber at once.
        /// </summary>
        public void ClearMessageReceived()
        {
            MessageReceived = null;
        }

        /// <summary>
        /// Explicit interface implementation, so it can be called only through an ICommunication
        /// reference such as RuntimeManager.Communication.
        /// </summary>
        bool ICommunication.SendMessage(CommunicationMessage comMsg)
        {
            bool sent = false;
            IntPtr targetWindow = IntPtr.Zero;
            int pID = comMsg.ProcessID;
            // BroadCastID targets all top-level windows. Any other id must have a channel;
            // otherwise ArgumentOutOfRangeException is thrown before anything is posted.
            if (pID == CommunicationMessage.BroadCastID)
            {
                targetWindow = InterOpUtil.HWND_BROADCAST;
            }
            else if (channels.ContainsKey(pID))
            {
                targetWindow = (IntPtr)channels[pID];
            }
            else
            {
                throw new ArgumentOutOfRangeException("comMsg.ID");
            }
            

            bool processMessage = false;
            uint msg = 0;
            IntPtr wParam = IntPtr.Zero;

            // Only Stop, Status and Kernel can be sent; any other type throws.
            switch (comMsg.MsgType)
            {
                case CommunicationMessageTypeEnum.Stop:
                    msg = (uint)wmCtStop;
                    // Stop and Kernel put IntField in WParam; LParam is always zero.
                    wParam = new IntPtr(comMsg.IntField);
                    processMessage = true;
                    break;
                case CommunicationMessageTypeEnum.Status:
                    msg = (uint)wmCtStatus;
                    wParam = hiddenForm.Handle;
                    processMessage = true;
                    break;
                case CommunicationMessageTypeEnum.Kernel:
                    msg = (uint)wmCtKernel;
                    wParam = new IntPtr(comMsg.IntField);
                    processMessage = true;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("comMsg.MsgType");
            }

            if (processMessage)
            {                
                // Posting queues the message and returns at once; the result shows whether it was
                // queued, not whether the target handled it.
                sent = InterOpUtil.PostMessage(targetWindow, msg, wParam, IntPtr.Zero); 
            }

            return sent;
        }

        #endregion
    }
}
