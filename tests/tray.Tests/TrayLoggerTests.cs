/*
 * Checks that the tray logger writes only messages at or above its current level to the file given
 * to startLogger. It also checks that an unknown level name leaves the level as it was, and that a
 * level name is accepted in either case.
 */
using tray.Commands;
using Xunit;

// The logger's level and file are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tray.Tests
{
    public class TrayLoggerTests
    {
        [Fact]
        public void WritesLinesAtOrAboveTheLevelToTheFile()
        {
            string logFile = Path.GetTempFileName();
            try
            {
                TrayCommands.startLogger(logFile);
                TrayCommands.setLogLevel("warn");
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "error line", 42);
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "notice line");

                // An unrecognised name must keep the earlier "warn" level, so this NOTICE line is
                // expected to stay out of the file.
                TrayCommands.setLogLevel("no such level");
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "still filtered");

                TrayCommands.setLogLevel("DEBUG");
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.DEBUG, "debug line");

                string log = File.ReadAllText(logFile);
                // Each line is expected as level, the number in brackets, then the text; a call
                // without a number shows 0.
                Assert.Contains("ERROR [42] error line", log);
                Assert.DoesNotContain("notice line", log);
                Assert.DoesNotContain("still filtered", log);
                Assert.Contains("DEBUG [0] debug line", log);
            }
            finally
            {
                // The level and file are process-wide, so both are set back before the temp file
                // is deleted, keeping later tests from writing into it.
                TrayCommands.startLogger(null);
                TrayCommands.setLogLevel("ERROR");
                File.Delete(logFile);
            }
        }
    }
}
