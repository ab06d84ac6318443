/*
 * Tests for watch.exe that run it as a child process in a fresh temporary folder holding
 * notes.txt, then check what it prints as that file changes. Start launches the process and
 * streams each stdout line into a blocking queue from a background reader. ReadTo pulls lines from
 * that queue on the test thread until a given prefix shows up. Start must run before ReadTo or
 * Dispose, because both use the process it creates. Dispose kills the process if it is still
 * running and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace cmdwatcher.Tests
{
    // Runs the built watch.exe as its own process in a new folder holding notes.txt.
    public class WatchTests : IDisposable
    {
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A random name under the temp path, so each test instance gets its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Filled by the process's output reader thread and drained by ReadTo on the test thread.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private Process _proc;

        public WatchTests()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "notes.txt"), "first\n");
        }

        private void Start(string arguments)
        {
            var info = new ProcessStartInfo(Path.Combine(BaseDir, "watch.exe"), arguments)
            {
                UseShellExecute = false,
                // Left open: with no input, Console.ReadKey does not wait.
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = _dir
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Puts the stubs folder, four levels above the build output, ahead of the inherited
            // PATH, joined with ':'. Commands the child runs are then looked up there first.
            info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(BaseDir, "../../../../stubs")) + ":" + info.EnvironmentVariables["PATH"];
            _proc = Process.Start(info);
            // Data is null when the stream ends, so that end is queued as an empty line. Blank
            // lines are later filtered out as "".
            _proc.OutputDataReceived += (sender, args) => _lines.Add(args.Data ?? "");
            _proc.BeginOutputReadLine();
        }

        // Lines up to and including the first one starting with last, each waited for at most 10 s.
        private List<string> ReadTo(string last)
        {
            var read = new List<string>();
            string line;
            do
            {
                // Waits up to 10000 ms per line, and on timeout reports every line read so far.
                Assert.True(_lines.TryTake(out line, 10000), "no line after: " + string.Join(" | ", read));
                read.Add(line);
            } while (!line.StartsWith(last));
            return read;
        }

        [Fact]
        public void PrintsUsageWithOneArgument()
        {
            Start("notes.txt");
            Assert.Equal(new[] { "usage: watch <filename> <command>", "watch runs the specified command every time the given file is changed" }, ReadTo("watch runs"));
            Assert.True(_proc.WaitForExit(10000));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RerunsCommandWhenFileChanges(bool absolutePath)
        {
            // Runs once with a relative path and once with an absolute one. Everything after the
            // filename is the command.
            Start((absolutePath ? Path.Combine(_dir, "notes.txt") : "notes.txt") + " cat notes.txt missing.txt");
            ReadTo("Running cmd cat notes.txt missing.txt");
            // An append is one write and raises one event; a truncating write raises two, whose runs overlap.
            File.AppendAllText(Path.Combine(_dir, "notes.txt"), "second\n");
            var run = ReadTo("Proc finished");
            Assert.Equal("File changed. Rerunning command", run[0]);
            Assert.Contains("second", run);
            // The error cat prints for missing.txt must also appear in the captured output.
            Assert.Contains(run, line => line.StartsWith("cat:") && line.Contains("missing.txt"));

            // Each run releases the last one's pipes, so one more run holds no more open files.
            Func<int> openFiles = () => Directory.GetFileSystemEntries("/proc/" + _proc.Id + "/fd").Length;
            Thread.Sleep(1000);
            var open = openFiles();
            File.AppendAllText(Path.Combine(_dir, "notes.txt"), "third\n");
            ReadTo("Proc finished");
            Thread.Sleep(1000);
            Assert.Equal(open, openFiles());
        }

        [Fact]
        public void IgnoresOtherFilesAndRerunsWhenOneIsRenamedOntoIt()
        {
            Start("notes.txt cat notes.txt");
            ReadTo("Running cmd");
            File.WriteAllText(Path.Combine(_dir, "other.txt"), "moved\n");
            // Gives a wrongly triggered run for other.txt time to start first, so it would show up
            // as a run printing "first" instead of "moved".
            Thread.Sleep(1000);
            // With a null backup name, other.txt simply takes the place of notes.txt.
            File.Replace(Path.Combine(_dir, "other.txt"), Path.Combine(_dir, "notes.txt"), null);
            Assert.Equal(new[] { "File changed. Rerunning command", "moved", "Proc finished" }, ReadTo("Proc finished").Where(line => line != ""));
        }

        public void Dispose()
        {
            // The usage test's process has already exited by now.
            if (!_proc.HasExited)
            {
                _proc.Kill();
            }
            Directory.Delete(_dir, true);
        }
    }
}
