// Stand-in for the game launcher that launcherUpdate installs and starts (the release_exe of the
// release JSON), built as g_launcher.exe. It appends the arguments it was started with to a log
// beside it (its own name, .log), then listens on the pipe that PipeMessagesClientClass writes
// to, logs each message and exits on "/close". Copied under another name, it stands in for the
// installer that version.json names: it logs its arguments and exits.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;

namespace launcherUpdate
{
    class Program
    {
        static void Main(string[] args)
        {
            Assembly self = Assembly.GetEntryAssembly();
            string name = self.GetName().Name;
            string runtime = Process.GetCurrentProcess().MainModule.FileName;
            if (Path.GetFileNameWithoutExtension(self.Location) == name && Path.GetFileName(runtime) != name)
            {
                // Under Mono a process is named after the runtime's file, so the updater's
                // Process.GetProcessesByName would not find the launcher: it runs again through a
                // copy of the runtime that bears the launcher's name, and waits for it, so that
                // it is reaped when it ends.
                string namedRuntime = Path.Combine(Path.GetTempPath(), "launcher-stand-in", name);
                if (!File.Exists(namedRuntime))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(namedRuntime));
                    File.Copy(runtime, namedRuntime);
                }
                Process.Start(namedRuntime, string.Join(" ", new[] { self.Location }.Concat(args).Select(arg => "\"" + arg + "\""))).WaitForExit();
                return;
            }

            string log = Path.ChangeExtension(self.Location, ".log");
            File.AppendAllText(log, "started:" + string.Join(" ", args) + Environment.NewLine);
            if (Path.GetFileNameWithoutExtension(self.Location) != name)
            {
                return;
            }
            while (true)
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream(PipeMessagesClientClass.FullPipeName, PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    string message = new StreamReader(pipe, Encoding.UTF8).ReadToEnd();
                    File.AppendAllText(log, "message:" + message + Environment.NewLine);
                    if (message == "/close")
                    {
                        return;
                    }
                }
            }
        }
    }
}
