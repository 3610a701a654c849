using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LiteDB;
using Xunit;

namespace launcherUpdate.Tests
{
    /// <summary>
    /// Each job as a user runs it: start.sh lays out a run folder, starts the stub server and runs
    /// launcherUpdate.exe under Mono against it. The launcher stand-in that it starts is one
    /// process with one pipe, so these run one after another.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder under the
        /// temp path, and Dispose deletes it with everything in it.
        /// </summary>
        readonly string work = Paths.NewFolder();
        string run { get { return Path.Combine(work, "run"); } }

        public JobTests()
        {
            stopLauncher();
        }

        public void Dispose()
        {
            stopLauncher();
            Directory.Delete(work, true);
        }

        static void stopLauncher()
        {
            // Matches every process of that name on the machine, not only ones this test started;
            // WaitForExit makes sure each one has ended before the caller goes on.
            foreach (Process launcher in Process.GetProcessesByName("g_launcher"))
            {
                launcher.Kill();
                launcher.WaitForExit();
            }
        }

        void start(int port, string arguments)
        {
            // The script path is quoted so a root folder with spaces still works; WORK and PORT
            // tell the script where to lay out its folders and which port to use.
            ProcessStartInfo info = new ProcessStartInfo("bash", "\"" + Path.Combine(Paths.Root, "start.sh") + "\" --no-build " + arguments);
            info.UseShellExecute = false;
            info.EnvironmentVariables["WORK"] = work;
            info.EnvironmentVariables["PORT"] = port.ToString();
            using (Process script = Process.Start(info))
            {
                // Allows two minutes (120000 ms); on a timeout the script is killed and the test
                // fails, naming the arguments of the run that hung.
                if (!script.WaitForExit(120000))
                {
                    script.Kill();
                    Assert.Fail("launcherUpdate did not end: " + arguments);
                }
                Assert.Equal(0, script.ExitCode);
            }
        }

        /// <summary>
        /// Runs the run folder's launcherUpdate.exe from another working folder, as a protocol
        /// handler may, against what start.sh left in www/, and returns the server's log.
        /// </summary>
        string[] startFromWorkFolder(int port)
        {
            // The server is killed when the using block ends, before its log is read. StubServer
            // writes its log next to the served folder, so for work/www it is
            // work/server-<port>.log.
            using (new StubServer(Path.Combine(work, "www"), port))
            {
                ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(run, "launcherUpdate.exe") + "\"");
                info.UseShellExecute = false;
                // The working folder is work, not run, so the asserts can show the updater finds
                // its files and database through its own location.
                info.WorkingDirectory = work;
                using (Process updater = Process.Start(info))
                {
                    if (!updater.WaitForExit(120000))
                    {
                        updater.Kill();
                        Assert.Fail("launcherUpdate did not end when started from " + work);
                    }
                }
            }
            return File.ReadAllLines(Path.Combine(work, "server-" + port + ".log"));
        }

        /// <summary>
        /// Waits until the stand-in's log has that many lines that start so, and returns the log.
        /// </summary>
        static string[] waitForLog(string log, string start, int count)
        {
            // Polls up to 100 times at 100 ms, about ten seconds. It does not fail on its own: on
            // a timeout it returns the log as it stands and the caller's asserts fail.
            for (int i = 0; i < 100; i++)
            {
                if (File.Exists(log) && File.ReadAllLines(log).Count(line => line.StartsWith(start)) >= count)
                {
                    break;
                }
                Thread.Sleep(100);
            }
            return File.ReadAllLines(log);
        }

        /// <summary>
        /// The files that the server gave after the last time it gave the release JSON.
        /// </summary>
        string[] filesFetchedLast()
        {
            string[] log = File.ReadAllLines(Path.Combine(work, "server.log"));
            // If the release JSON was never served, LastIndexOf gives -1, so Skip(0) takes the
            // whole log. The lines are sorted so the comparison does not depend on fetch order.
            return log.Skip(Array.LastIndexOf(log, "GET /release.json 200") + 1)
                .Where(line => line.StartsWith("GET /files/")).OrderBy(line => line).ToArray();
        }

        GameJsonClass installed()
        {
            using (LiteDatabase db = new LiteDatabase(Path.Combine(run, "gamedata.db")))
            {
                // Single throws unless the collection holds exactly one record; disposing the
                // database closes the file before the next run uses it.
                return db.GetCollection<GameJsonClass>("LauncherApp").FindAll().Single();
            }
        }

        static string sample(string file)
        {
            return File.ReadAllText(Path.Combine(Paths.Root, "stubs", "data", "files", file));
        }

        [Fact]
        public void NewInstallationInstallsTheReleaseAndStartsTheLauncher()
        {
            start(18741, "/token SEQ1");

            Assert.Equal(sample("1/data/maps/map2.txt"), File.ReadAllText(Path.Combine(run, "data", "maps", "map2.txt")));
            Assert.Equal(sample("1/common/shared.txt"), File.ReadAllText(Path.Combine(run, "common", "shared.txt")));
            // The x64 sample is expected under bin, not under an x64 folder.
            Assert.Equal(sample("1/x64/native.txt"), File.ReadAllText(Path.Combine(run, "bin", "native.txt")));
            GameJsonClass release = installed();
            Assert.Equal("1.0.0", release.release);
            Assert.Equal(2, release.state);
            Assert.Contains("started:/token SEQ1", waitForLog(Path.Combine(run, "g_launcher.log"), "started:", 1));
            string[] server = File.ReadAllLines(Path.Combine(work, "server.log"));
            Assert.Contains(server, line => line.StartsWith("NEWINSTALLATION|GAMEID=0|SEQID=SEQ1|"));
            Assert.Contains(server, line => line.StartsWith("NEWINSTALLATIONCOMPLETED|GAMEID=0|SEQID=SEQ1|"));
        }

        [Fact]
        public void UpdateClosesTheLauncherAndFetchesOnlyWhatChanged()
        {
            start(18742, "/token SEQ1");
            waitForLog(Path.Combine(run, "g_launcher.log"), "started:", 1);

            start(18742, "--keep --release 2 /token SEQ2");

            Assert.Equal(new[] { "GET /files/2/data/maps/map1.txt 200", "GET /files/2/data/maps/map3.txt 200", "GET /files/2/readme.txt 200" }, filesFetchedLast());
            Assert.Equal(sample("2/readme.txt"), File.ReadAllText(Path.Combine(run, "readme.txt")));
            GameJsonClass release = installed();
            Assert.Equal("2.0.0", release.release);
            Assert.Equal(2, release.state);
            string[] launcher = waitForLog(Path.Combine(run, "g_launcher.log"), "started:", 2);
            Assert.Equal(new[] { "started:/token SEQ1", "message:/close", "started:/token SEQ2" }, launcher);
            string[] server = File.ReadAllLines(Path.Combine(work, "server.log"));
            Assert.Contains(server, line => line.StartsWith("UPDATE|GAMEID=0|SEQID=SEQ2|"));
            Assert.Contains(server, line => line.StartsWith("UPDATECOMPLETED|GAMEID=0|SEQID=SEQ2|"));
        }

        /// <summary>
        /// The second start also moves the database of the first to gamedata00.db and copies it
        /// into a gamedata.db of the current layout. The last start is from another folder.
        /// </summary>
        [Fact]
        public void UpToDateStartsOrRestartsTheLauncherWithoutDownloading()
        {
            string log = Path.Combine(run, "g_launcher.log");
            start(18743, "");
            waitForLog(log, "started:", 1);
            // Stopping the launcher makes the second run start it anew; the third run then finds
            // it still running.
            stopLauncher();

            start(18743, "--keep");

            Assert.Empty(filesFetchedLast());
            Assert.True(File.Exists(Path.Combine(run, "gamedata00.db")));
            using (LiteDatabase db = new LiteDatabase(Path.Combine(run, "gamedata.db")))
            {
                Assert.Equal("1.0", db.GetCollection<ConfigParamsClass>("configParams").FindOne(item => item.name == "dbJsonVersion").value);
            }
            Assert.Equal(2, installed().state);
            waitForLog(log, "started:", 2);

            start(18743, "--keep");

            Assert.Empty(filesFetchedLast());
            Assert.Equal(3, waitForLog(log, "started:", 3).Count(line => line.StartsWith("started:")));
            stopLauncher();

            Assert.DoesNotContain(startFromWorkFolder(18743), line => line.StartsWith("GET /files/"));
            // The database stays in the run folder even though the updater ran from work.
            Assert.False(File.Exists(Path.Combine(work, "gamedata.db")));
            Assert.Equal(4, waitForLog(log, "started:", 4).Count(line => line.StartsWith("started:")));
        }

        [Fact]
        public void AnotherVersionFetchesAndStartsTheInstaller()
        {
            start(18744, "--version version-newer.json");

            Assert.Contains("started:", waitForLog(Path.Combine(run, "launcherUpdateInstaller.log"), "started:", 1));
            string[] server = File.ReadAllLines(Path.Combine(work, "server.log"));
            // These two requests are the only ones in the log, so no release was installed.
            Assert.Equal(new[] { "GET /update/version.json 200", "GET /update/launcherUpdateInstaller.exe 200" }, server);
            Assert.False(File.Exists(Path.Combine(run, "gamedata.db")));
        }
    }
}
