/*
 * Runs the mtc command-line program in-process by calling Program.Main with stdout redirected to a
 * string. It checks backup, wait, usage and help output against temp directories. The argument
 * classes are also built directly to check their validation messages and parsed values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Oblatix.ManicTime.Mtc;
using Oblatix.ManicTime.Mtc.Commands.Backup;
using Oblatix.ManicTime.Mtc.Commands.Restore;
using Xunit;

namespace Tests
{
    public class MtcTests
    {
        private static string Run(params string[] args)
        {
            // Console.SetOut changes process-wide state, so the previous writer is restored in
            // finally, even when Main throws.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static string MakeDatabaseDir()
        {
            var dir = TestHost.NewTempDir();
            // The contents are arbitrary; the test needs only the two file names inside the zip.
            File.WriteAllText(Path.Combine(dir, "ManicTimeReports.db"), "reports");
            File.WriteAllText(Path.Combine(dir, "ManicTimeCore.db"), "core");
            return dir;
        }

        [Fact]
        public void BackupZipsTheDatabaseDirectory()
        {
            var backupDir = Path.Combine(TestHost.NewTempDir(), "backups");
            var output = Run("backup", backupDir, "/d:" + MakeDatabaseDir(), "/n:daily");

            var backup = Directory.GetFiles(backupDir).Single();
            // The name given with /n: is followed by eight digits, an underscore and six digits
            // before .zip.
            Assert.Matches(@"daily_\d{8}_\d{6}\.zip$", backup);
            Assert.Contains("Backup created: " + backup, output);
            using (var archive = ZipFile.OpenRead(backup))
                Assert.Equal(new[] { "ManicTimeCore.db", "ManicTimeReports.db" }, archive.Entries.Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void ArgumentErrorIsPrintedAndNothingIsBackedUp()
        {
            var backupDir = Path.Combine(TestHost.NewTempDir(), "backups");
            var output = Run("backup", backupDir, "/d:" + MakeDatabaseDir(), "/o", "/k:2");

            Assert.Equal("Overwrite old and number of backups to keep cannot be both set", output.Trim());
            // The backup directory does not exist afterwards, so the argument check runs before
            // any file work.
            Assert.False(Directory.Exists(backupDir));
        }

        [Fact]
        public void WaitStartsTheCommandAfterTheProcessesEnd()
        {
            // The process has already exited when its id is passed, so mtc has nothing to wait for
            // and should start the command at once.
            var ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            ended.WaitForExit();
            var marker = Path.Combine(TestHost.NewTempDir(), "started.txt");

            // The non-numeric "x" is dropped from the id list. The command is touch, given the
            // marker path as its argument, so the marker file appears once the command has run.
            var output = Run("wait", ended.Id + ",x", "/c:touch", "/ca:" + marker);

            Assert.Contains("Waiting for ManicTime to stop...", output);
            // The command may finish after Main returns, so the test polls for the marker every 50
            // ms for up to 5 seconds.
            var stopwatch = Stopwatch.StartNew();
            while (!File.Exists(marker) && stopwatch.ElapsedMilliseconds < 5000)
                Thread.Sleep(50);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void UsageListsTheCommandsAndHelpShowsOne()
        {
            var usage = Run();
            Assert.Contains("backup    Creates ManicTime database backup", usage);
            Assert.Contains("wait      Waits for ManicTime to stop", usage);
            // "restore" with no further arguments prints the same usage text as no arguments at
            // all.
            Assert.Equal(usage, Run("restore"));

            Assert.Contains("Usage: mtc wait <process id list>", Run("help", "wait"));
        }

        [Fact]
        public void BackupArgumentRules()
        {
            Assert.Equal("Backup directory not set", new BackupCommandArguments(new string[0]).Error);
            // A count of zero is refused, whitespace alone is not a file name, and an option the
            // parser does not know is reported as it was given.
            Assert.Equal("Invalid number of backups", new BackupCommandArguments(new[] { "b", "/k:0" }).Error);
            Assert.Equal("Invalid backup file name", new BackupCommandArguments(new[] { "b", "/f:  " }).Error);
            Assert.Equal("Invalid command argument: /ox", new BackupCommandArguments(new[] { "b", "/ox" }).Error);
            Assert.Equal("Backup name and file name cannot be both set", new BackupCommandArguments(new[] { "b", "/n:a", "/f:c" }).Error);

            // "b" is the backup directory, and values are trimmed, so "/d: db " gives "db".
            var arguments = new BackupCommandArguments(new[] { "b", "/d: db ", "/f:x.zip", "/k:3" });
            Assert.Null(arguments.Error);
            Assert.Equal("db", arguments.DatabaseDirectory);
            Assert.Equal("x.zip", arguments.BackupFileName);
            Assert.Equal(3, arguments.NoOfBackupsToKeep);
        }

        [Fact]
        public void WaitArgumentRules()
        {
            // Blank entries, "abc" and the negative "-1" are dropped from the id list, which
            // leaves 1056 and 7; the other options may follow it in any order.
            var arguments = new WaitCommandArguments(new[] { "1056, ,abc,-1,7", "/ca:-x", "/c:run" });
            Assert.Equal(new[] { 1056, 7 }, arguments.ProcessIds);
            Assert.Equal("run", arguments.ShellCommand);
            Assert.Equal("-x", arguments.ShellCommandArguments);

            Assert.Equal("Invalid command argument: /q", new WaitCommandArguments(new[] { "1", "/q" }).Error);
            // With no arguments ProcessIds is an empty list rather than null.
            Assert.Empty(new WaitCommandArguments(new string[0]).ProcessIds);
        }
    }
}
