/*
 * Checks that CheckForUpdate sets NCXAuth.newerClientAvailable by comparing the static
 * NCXAuth.latestReleaseVersion with the version of the assembly holding UpdateCommand.
 */
using tray.Commands;
using tray.Controls;
using Xunit;

namespace tray.Tests
{
    public class UpdateCommandTests
    {
        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        [InlineData(-1, false)]
        public async Task NewerClientOnlyWhenTheLatestVersionIsGreater(int offset, bool expected)
        {
            Version current = typeof(UpdateCommand).Assembly.GetName().Version;
            NCXAuth.latestReleaseVersion = new Version(current.Major + offset, current.Minor, current.Build, current.Revision).ToString();

            await new UpdateCommand().CheckForUpdate();

            Assert.Equal(expected, NCXAuth.newerClientAvailable);
        }

        [Fact]
        public async Task UnparsableLatestVersionIsNotNewer()
        {
            // The flag starts true, so the check must clear it rather than leave it set.
            NCXAuth.newerClientAvailable = true;
            NCXAuth.latestReleaseVersion = "latest";

            await new UpdateCommand().CheckForUpdate();

            Assert.False(NCXAuth.newerClientAvailable);
        }
    }
}
