/*
 * Describes one managed runtime process: its status, identity, IDs, CPU, project and timing
 * details, and Start, Stop, Restart and ShowKernel controls. InstanceMessageReceived passes on
 * messages from the process, and Contains tests whether the process hosts the given components.
 */
using System;

namespace Torleren.PelnoVik.RuntimeManager
{
    public interface ITorlerenProcess
    {
        event MessageReceivedEventHandler InstanceMessageReceived;
        ProcessStatus ProcessStatus { get;}
        object Identity { get; }
        int ProcessID { get; }
        string ProcessIDString { get; }
        int SavedProcessID { get; }
        int CPU { get; }
        bool ProcessRunning { get; }
        bool AttachedProcess { get; }
        string ProjectName { get; }
        DateTime CompileTime { get; }
        DateTime StartTime { get;}
        string TypeString { get; }
        string ComponentString { get; }
        bool RestartFlag { get; set; }
        bool ShouldAutoRestart { get; }
        void Restart();
        void Start();
        void Stop();
        bool Contains(TorlerenComponent[] components);
        void ShowKernel();
    }
}
