/*
 * Tests ConfigurationService's static load, save and legacy migration against a fresh temporary
 * XDG_DATA_HOME for each test, so the real per-user data is never touched. The constructor sets
 * the variable, and Dispose restores the old value, deletes the temporary folder and deletes the
 * ".migrated" file next to the legacy path.
 */
using tray.Controls;
using tray.Services;
using Xunit;

namespace tray.Tests
{
    /// <summary>
    /// Points the per-user data folder at a temporary one for each test.
    /// </summary>
    public class ConfigurationServiceTests : IDisposable
    {
        private readonly string _dataHome = Directory.CreateTempSubdirectory().FullName;
        private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public ConfigurationServiceTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            Directory.Delete(_dataHome, true);
            File.Delete(ConfigurationService.GetLegacyConfigFilePath() + ".migrated");
        }

        [Fact]
        public void LegacyFileIsCopiedOnceAndRetired()
        {
            string legacyPath = ConfigurationService.GetLegacyConfigFilePath();
            File.WriteAllText(legacyPath, "{\"region\":\"legacy\"}");

            // Returns true when it migrates a file; the second call at the end returns false
            // because by then the legacy file is gone.
            Assert.True(ConfigurationService.MigrateFromLegacyLocation());

            Assert.Equal("legacy", ConfigurationService.LoadConfiguration().region);
            // The legacy file is renamed with a ".migrated" suffix rather than left in place or
            // deleted.
            Assert.False(File.Exists(legacyPath));
            Assert.True(File.Exists(legacyPath + ".migrated"));
            Assert.False(ConfigurationService.MigrateFromLegacyLocation());
        }

        [Fact]
        public void SavedConfigurationLoadsBack()
        {
            // With an empty data folder nothing has been saved yet, so loading gives null rather
            // than a default object.
            Assert.Null(ConfigurationService.LoadConfiguration());

            ConfigurationService.SaveConfiguration(new NetCloudClientJson
            {
                region = "eu",
                accountsOrigin = new AccountsOrigin { ztni = "net-1", token_endpoint = "https://ao.test/token" },
                tokens = new Tokens { access_token = new byte[] { 1, 2, 3 }, expires_in = 3600 }
            });

            NetCloudClientJson loaded = ConfigurationService.LoadConfiguration();
            Assert.Equal("eu", loaded.region);
            Assert.Equal("net-1", loaded.accountsOrigin.ztni);
            Assert.Equal("https://ao.test/token", loaded.accountsOrigin.token_endpoint);
            // access_token is a byte array, so the round trip has to keep its exact bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, loaded.tokens.access_token);
            Assert.Equal(3600, loaded.tokens.expires_in);
        }
    }
}
