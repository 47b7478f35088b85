/*
 * Checks ServiceSettings on its own and the configuration tool's texts: Clone and the copy
 * constructor give independent copies, a failed file save becomes a SaveSettingsException, and
 * every string resource and every enum name shown to the user has a text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Torleren.PelnoVik.TimeSynchronization.Configuration;
using Xunit;

namespace TimeSync.Tests
{
    [Collection("TimeSync")]
    public class SettingsTests
    {
        private readonly TimeSyncFixture _fixture;

        public SettingsTests(TimeSyncFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void CopiesAreDeepAndEqualUntilChanged()
        {
            ServiceSettings original = new ServiceSettings();
            original.ServicePort = 5;
            original.TimeSources.Add("first");
            ServiceSettings clone = (ServiceSettings)original.Clone();
            ServiceSettings copy = new ServiceSettings(original);

            Assert.True(clone.Equals(original));
            // Changing the clone's list and the copy's port must not reach the original, so each
            // copy owns its own TimeSources list.
            clone.TimeSources.Add("second");
            copy.ServicePort = 6;

            Assert.False(clone.Equals(original));
            Assert.False(copy.Equals(original));
            Assert.Equal(new[] { "first" }, original.TimeSources);
        }

        [Fact]
        public void AFailedFileSaveIsASaveSettingsException()
        {
            ServiceSettings settings = new ServiceSettings();
            // The missing subfolder is never created, so writing the file there must fail.
            Assert.Throws<SaveSettingsException>(() => settings.SaveFileSettings(Path.Combine(_fixture.Folder, "missing", "TimeSyncConfig.xml")));
        }

        [Fact]
        public void EveryStringAndEnumNameHasItsText()
        {
            // Gathers every non-public static string property of the resource class, plus the enum
            // names looked up as keys; Boot and System are left out of the startup types.
            Type strings = typeof(ConfigProgram).Assembly.GetType("Torleren.PelnoVik.TimeSynchronization.Configuration.Properties.Strings");
            string[] keys = strings.GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(property => property.PropertyType == typeof(string)).Select(property => property.Name)
                .Concat(Enum.GetNames(typeof(ServiceStatusType)))
                .Concat(Enum.GetNames(typeof(ServiceStartupType)).Except(new[] { "Boot", "System" })).ToArray();

            Assert.All(keys, key => Assert.False(string.IsNullOrEmpty(ConfigProgram.GetLocalizedString(key)), key));
            // These three texts are format strings and need the {0} slot.
            Assert.All(new[] { "LoadSettingsFailed", "SaveSettingsFailed", "ServiceNotStarted" },
                key => Assert.Contains("{0}", ConfigProgram.GetLocalizedString(key)));
            // The three startup types must not share one text.
            Assert.Equal(3, new[] { "Automatic", "Manual", "Disabled" }.Select(ConfigProgram.GetLocalizedString).Distinct().Count());
            // Custom service commands must lie in 128 to 255, the range a service accepts for
            // custom commands.
            Assert.All(Enum.GetValues(typeof(ServiceCommand)).Cast<int>(), command => Assert.InRange(command, 128, 255));
        }
    }
}
