/*
 * A read-only view of the runtime startup settings: INI and project paths, access flags, restart
 * timing, command-line arguments and the list of processes to run. ResetConfiguration reloads them
 * from new arguments, and HasConfigurationChanged and HasProjectChanged compare cached values with
 * current ones.
 */
using System;
using System.Collections.Generic;

namespace Torleren.PelnoVik.RuntimeManager
{
    public interface ITorlerenConfiguration
    {
        String INIPath { get;}
        bool AccessShutdown { get;}
        bool AccessKernel { get; }
        bool AccessCancel { get; }
        String ProjectPath { get; }
        String BinPath { get; }
        bool ExitAfterShutdown { get; }
        bool Compiled { get; }
        String ProjectName { get; }
        bool MultiProcess { get; }
        TimeSpan AutoRestartTrigger { get; }
        int NotRespondingRetries { get; }
        String[] CommandLineArgs { get; }
        List<TorlerenProcessDetails> ProcessDetails { get; }
        String ProjectTimestamp { get; }
        bool HasConfigurationChanged();
        bool HasProjectChanged();
        void ResetConfiguration(String[] cmdLineArgs);
    }
}
