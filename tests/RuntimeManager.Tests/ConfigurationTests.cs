/*
 * Feeds TorlerenConfiguration with INI files written by Session.WriteIni and checks what it reads.
 * The tests cover the processes built from the components, the command line kept and passed on,
 * and settings clamped to their limits. They also cover change detection, duplicate servers and
 * the parsing of single component strings. Every INI is remembered so that Dispose can delete its
 * folder. Processes flattens each process to its type, CPU and components, so a whole layout
 * compares as one array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torleren.PelnoVik.RuntimeManager.Resources;
using Xunit;

namespace Torleren.PelnoVik.RuntimeManager.Tests
{
    /// <summary>
    /// The product INI through TorlerenConfiguration, and the rules the start-up rests on.
    /// </summary>
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test and calls Dispose after it, so this list holds
        /// only the current test's files.
        /// </summary>
        readonly List<string> inis = new List<string>();

        string WriteIni(params string[] settings)
        {
            inis.Add(Session.WriteIni(settings));
            return inis.Last();
        }

        public void Dispose()
        {
            inis.ForEach(ini => Directory.Delete(Path.GetDirectoryName(ini), true));
        }

        /// <summary>
        /// For example, one process on CPU 0 running two components reads Torleren32 0
        /// C:Display,I:Cluster1.IOServer1.
        /// </summary>
        static string[] Processes(TorlerenConfiguration configuration)
        {
            return configuration.ProcessDetails.Select(d => d.Type + " " + d.Cpu + " " + string.Join(",", d.Components)).ToArray();
        }

        /// <summary>
        /// With MultiProcess=1, each component of the sample INI gets its own process. With 0, the
        /// Torleren32 components share one process while the connector keeps its own.
        /// </summary>
        [Theory]
        [InlineData("1", new[] { "Torleren32 0 C:Display", "Torleren32 0 I:Cluster1.IOServer1", "Torleren32 0 A:Cluster1.Alarm1",
            "Torleren32 0 T:Cluster1.Trend1", "Torleren32 0 R:Cluster1.Report1", "Connector 0 D:Cluster1.OPC1" })]
        [InlineData("0", new[] { "Torleren32 0 C:Display,I:Cluster1.IOServer1,A:Cluster1.Alarm1,T:Cluster1.Trend1,R:Cluster1.Report1",
            "Connector 0 D:Cluster1.OPC1" })]
        public void SampleConfigurationGivesTheProcesses(string multiProcess, string[] expected)
        {
            string ini = WriteIni();
            File.WriteAllText(ini, File.ReadAllText(Path.Combine(Session.Bin, "Torleren.ini")).Replace("MultiProcess=1", "MultiProcess=" + multiProcess));
            var configuration = new TorlerenConfiguration(new[] { "-i" + ini });

            Assert.Equal(expected, Processes(configuration));
            Assert.Equal("Example", configuration.ProjectName);
            // The sample has no server twice, so this must not throw.
            configuration.CheckDuplicateServer();
        }

        [Fact]
        public void CommandLineNamesTheIniAndIsPassedOn()
        {
            string ini = WriteIni();
            // The INI path may be quoted and -N turns off starting. The passed-on arguments keep
            // the quoted INI, blank out -N, and quote the /p value because it holds a space.
            var configuration = new TorlerenConfiguration(new[] { "-i\"" + ini + "\"", "-N", "/pmy project" });

            Assert.Equal(ini, configuration.INIPath);
            Assert.False(configuration.StartProcesses);
            Assert.Equal(new[] { "-i\"" + ini + "\"", "", "/p\"my project\"" }, configuration.CommandLineArgs);

            // The reset has no -N, so starting is back on, but INIPath stays the earlier file
            // rather than becoming x.
            configuration.ResetConfiguration(new[] { "-ix" });
            Assert.Equal(ini, configuration.INIPath);
            Assert.True(configuration.StartProcesses);
        }

        [Fact]
        public void SettingsAreReadAfreshWithinTheirLimits()
        {
            // These values lie outside the limits: one retry comes back as 2, and a negative
            // restart trigger comes back as TimeSpan.MinValue.
            string ini = WriteIni("RuntimeManager.NotRespondingRetries=1", "RuntimeManager.AutoRestartTrigger=-5",
                "RuntimeManager.ExitAfterShutdown=0", "Debug.Menu=1", "Components.Component2=mlIO,Cluster1,IO1,0");
            var configuration = new TorlerenConfiguration(new[] { "-i" + ini });

            Assert.Equal(2, configuration.NotRespondingRetries);
            Assert.Equal(TimeSpan.MinValue, configuration.AutoRestartTrigger);
            Assert.False(configuration.ExitAfterShutdown);
            // Debug.Menu=1 is what turns on AccessKernel.
            Assert.True(configuration.AccessKernel);
            Assert.True(configuration.Compiled);

            // A component added is no change; one taken away is, and so is another project.
            File.AppendAllText(ini, "Component3=mlTREND,Cluster1,Trend1,0\n");
            Assert.False(configuration.HasConfigurationChanged());
            File.WriteAllLines(ini, File.ReadAllLines(ini).Where(l => !l.StartsWith("Component2")));
            Assert.True(configuration.HasConfigurationChanged());
            Assert.False(configuration.HasProjectChanged());
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("RUN=Project", "RUN=Other"));
            Assert.True(configuration.HasProjectChanged());

            // An INI that can't be loaded leaves the settings as they were.
            configuration.ResetConfiguration(new[] { "-i" + ini + ".missing" });
            // ProjectPath still reads Project although the file now says Other, because the failed
            // reset kept the values already loaded.
            Assert.Equal("Project", configuration.ProjectPath);
            Assert.Equal(2, configuration.NotRespondingRetries);
        }

        [Fact]
        public void SameServerTwiceIsRefusedAndUnknownKindsLeftOut()
        {
            // Component4 differs from Component2 only in case and CPU, so it becomes its own
            // process on CPU 1 yet counts as the same server. mlOTHER is not a known kind and gets
            // no process.
            var configuration = new TorlerenConfiguration(new[] { "-i" + WriteIni("Components.Component2=mlIO,Cluster1,IO1,0",
                "Components.Component3=mlOTHER,Cluster1,X,0", "Components.Component4=mlIO,cluster1,io1,1") });

            Assert.Equal(new[] { "Torleren32 0 C:Display", "Torleren32 0 I:Cluster1.IO1", "Torleren32 1 I:cluster1.io1" }, Processes(configuration));
            Assert.Equal(UIResources.strDuplicateServer, Assert.Throws<InvalidConfigurationException>(() => configuration.CheckDuplicateServer()).Message);
        }

        /// <summary>
        /// The letter before the colon picks the kind, in either case. No colon, a second colon or
        /// an unknown letter gives UnknownComponent with a null name, and IsValidComponentString
        /// agrees with the parse.
        /// </summary>
        [Theory]
        [InlineData("A:Cluster1.Alarm1", TorlerenComponentEnum.Alarm, "Cluster1.Alarm1")]
        [InlineData("d:Cluster1.OPC1", TorlerenComponentEnum.Connector, "Cluster1.OPC1")]
        [InlineData("A", TorlerenComponentEnum.UnknownComponent, null)]
        [InlineData("A:B:C", TorlerenComponentEnum.UnknownComponent, null)]
        [InlineData("X:Cluster1", TorlerenComponentEnum.UnknownComponent, null)]
        public void ComponentStringGivesTypeAndName(string text, TorlerenComponentEnum type, string name)
        {
            var component = new TorlerenComponent(text);

            Assert.Equal(type, component.Type);
            Assert.Equal(name, component.Name);
            Assert.Equal(type != TorlerenComponentEnum.UnknownComponent, TorlerenComponent.IsValidComponentString(text));
        }
    }
}
