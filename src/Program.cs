/*
 * Watches one file and reruns a shell command through cmd.exe each time that file is created,
 * changed or renamed to its name. Main resolves the path, stores the lowercased file name and the
 * command in static fields, and points a FileSystemWatcher at the file's directory. The event
 * handlers compare each event's name with the stored name and call exec on a match. exec replaces
 * any previous process held in _curProc and prints the new process's output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace cmdwatcher
{
    internal class Program
    {
        private static string _cmd = "";
        private static readonly string WorkingDir = Directory.GetCurrentDirectory();
        private static string _fileName = "";
        private static Process _curProc = null;

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: watch <filename> <command>");
                Console.WriteLine("watch runs the specified command every time the given file is changed");
                return;
            }

            var fullFileName = Path.Combine(WorkingDir, args[0]);
            var directory = Path.GetDirectoryName(fullFileName);
            // Lowercased so the handlers match names regardless of case, e.g. "Build.TXT" matches
            // an event named "build.txt".
            _fileName = Path.GetFileName(fullFileName).ToLower();

            if (directory == null)
            {
                return;
            }

            // Every argument after the file name is joined with spaces, e.g.
            // {"a.txt","make","all"} gives "make all".
            _cmd = string.Join(" ", args.Skip(1));

            var watcher = new FileSystemWatcher(directory);
            watcher.Changed += watcher_Changed;
            watcher.Created += watcher_Changed;
            watcher.Renamed += watcher_Renamed;
            watcher.EnableRaisingEvents = true;

            Console.WriteLine("Watching " + fullFileName);
            Console.WriteLine("Running cmd " + _cmd);

            // Keeps the process alive so watcher events go on firing; keys are read without echo
            // and ignored.
            while (true)
            {
                Console.ReadKey(true);
            }


        }

        private static void watcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (e.Name.ToLower() == _fileName)
            {
                exec(_cmd, WorkingDir);
            }
        }

        static void watcher_Changed(object sender, FileSystemEventArgs fileSystemEventArgs)
        {
            if (fileSystemEventArgs.Name.ToLower() == _fileName)
            {
                exec(_cmd, WorkingDir);
            }
        }


        static void exec(string cmd, string workingdir)
        {
            Console.WriteLine("File changed. Rerunning command");

            // A process that is still running is killed before its handle is disposed and
            // replaced.
            if (_curProc != null && !_curProc.HasExited)
            {
                _curProc.Kill();
            }
            _curProc?.Dispose();

            _curProc = new Process
            {
                StartInfo =
                {
                    FileName = "cmd.exe",
                    Arguments = "/C " + cmd,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = workingdir
                }
            };

            _curProc.OutputDataReceived += (sender, args) => Console.WriteLine(args.Data);
            _curProc.ErrorDataReceived += (sender, args) => Console.WriteLine(args.Data);
            _curProc.Start();
            // Asynchronous reads send each output and error line to the console through the
            // handlers above.
            _curProc.BeginOutputReadLine();
            _curProc.BeginErrorReadLine();
            // The handler that called exec blocks here until the command exits.
            _curProc.WaitForExit();
            Console.WriteLine("Proc finished");
        }
    }
}
