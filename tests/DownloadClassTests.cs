/*
 * Runs DownloadClass against a StubServer that serves a fresh temporary folder, with each test on
 * its own port. listen points the downloader at a target folder and records its completion and
 * error events as strings, keeping progress events in a separate list. start queues (url,
 * destination, size) tuples, sets the byte total and starts the run inside UiThread.Run until a
 * new event is recorded. download chains the two without resume. The tests then compare the
 * recorded events and the written bytes with the served files: ordinary files, server errors,
 * restarts, pause and continue, bad file lists, and files fetched in byte ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using launcherUpdate.Downloader;
using Xunit;

namespace launcherUpdate.Tests
{
    public class DownloadClassTests
    {
        /// <summary>
        /// Records the downloader's events as FormUpdater's handlers receive them.
        /// </summary>
        static List<string> listen(DownloadClass downloader, string folder, List<DownloadProgressEventArgs> progress)
        {
            List<string> events = new List<string>();
            downloader.DownloadDirectory = folder + Path.DirectorySeparatorChar;
            // Progress goes to the caller's list rather than to events, so the event list holds
            // only completions and errors and can be compared as a whole.
            downloader.ResumableDownloadProgress += (sender, e) => progress.Add(e);
            downloader.ResumableDownloadCompleted += (sender, e) => events.Add("completed");
            // The ErrorId is kept in the text so the tests can tell a server's 404 from the
            // downloader's own codes such as 701.
            downloader.ResumableDownloadError += (sender, e) => events.Add("error " + e.ErrorId);
            return events;
        }

        /// <summary>
        /// Adds the files as FormUpdater does and runs the download on one thread until an event
        /// follows.
        /// </summary>
        static void start(DownloadClass downloader, IEnumerable<Tuple<string, string, double>> files, double totalBytes, bool resume, List<string> events)
        {
            // Only events after this count end the wait, so a list reused across runs is not
            // satisfied by an earlier run's entries.
            int before = events.Count;
            UiThread.Run(() =>
            {
                foreach (Tuple<string, string, double> file in files)
                {
                    downloader.addFile(file.Item1, file.Item2, file.Item3, resume);
                }
                // The total is set after the files are queued. As the tests below show, a total
                // that differs from the sum of the sizes ends the run in error 701.
                downloader.TotalBytesToDownload = totalBytes;
                downloader.comenzarDescarga();
            }, () => events.Count > before, 60);
        }

        static List<string> download(DownloadClass downloader, string folder, IEnumerable<Tuple<string, string, double>> files, double totalBytes, List<DownloadProgressEventArgs> progress)
        {
            List<string> events = listen(downloader, folder, progress);
            start(downloader, files, totalBytes, false, events);
            return events;
        }

        [Fact]
        public void ReleaseFilesArriveWholeWithOneCompletion()
        {
            string www = Paths.NewFolder();
            Directory.CreateDirectory(Path.Combine(www, "data"));
            Dictionary<string, byte[]> contents = new Dictionary<string, byte[]>();
            // The fixed seed gives the same four sizes on every run, each between 100,000 and
            // 399,999 bytes.
            Random random = new Random(1);
            foreach (string name in new[] { "a.bin", "b.txt", "data/c.bin", "d.bin" })
            {
                byte[] bytes = new byte[100000 + random.Next(300000)];
                random.NextBytes(bytes);
                File.WriteAllBytes(Path.Combine(www, name), bytes);
                contents[name] = bytes;
            }
            string target = Paths.NewFolder();
            List<DownloadProgressEventArgs> progress = new List<DownloadProgressEventArgs>();
            using (StubServer server = new StubServer(www, 18731))
            {
                // Each tuple is the url, the destination under the target folder and the size. The
                // total passed is the sum of the four sizes.
                List<string> events = download(new DownloadClass(5), target,
                    contents.Select(item => Tuple.Create(server.BaseUrl + item.Key, "/" + item.Key, (double)item.Value.Length)),
                    contents.Values.Sum(bytes => bytes.Length), progress);

                // Four files give one completion for the whole run, not one per file.
                Assert.Equal(new[] { "completed" }, events);
            }
            foreach (KeyValuePair<string, byte[]> item in contents)
            {
                Assert.Equal(item.Value, File.ReadAllBytes(Path.Combine(target, item.Key)));
            }
            // Progress events carry chunk sizes, so together they add up to the bytes of all the
            // files. The last event's running total reaches the same value.
            Assert.Equal(contents.Values.Sum(bytes => bytes.Length), progress.Sum(e => e.BytesDownloaded));
            Assert.Equal(contents.Values.Sum(bytes => bytes.Length), progress.Last().TotalBytesDownloaded);
            Assert.Contains(progress, e => e.FileName.EndsWith("c.bin"));
        }

        [Fact]
        public void MissingFileRaisesTheServersErrorAndTheRunStillEnds()
        {
            string www = Paths.NewFolder();
            using (StubServer server = new StubServer(www, 18732))
            {
                List<string> events = download(new DownloadClass(5), Paths.NewFolder(),
                    new[] { Tuple.Create(server.BaseUrl + "missing.bin", "/missing.bin", 10.0) }, 10, new List<DownloadProgressEventArgs>());

                // The 404 does not end the run: a completion still follows it.
                Assert.Equal(new[] { "error 404", "completed" }, events);
            }
        }

        /// <summary>
        /// A start with no files or a wrong total leaves the downloader free, and a finished run
        /// leaves it ready for the files of the next.
        /// </summary>
        [Fact]
        public void DownloaderStartsAgainAfterAFailedStartAndAfterARun()
        {
            string www = Paths.NewFolder();
            File.WriteAllText(Path.Combine(www, "a.txt"), "first file");
            File.WriteAllText(Path.Combine(www, "b.txt"), "second");
            string target = Paths.NewFolder();
            using (StubServer server = new StubServer(www, 18734))
            {
                DownloadClass downloader = new DownloadClass(5);
                List<string> events = listen(downloader, target, new List<DownloadProgressEventArgs>());
                // This start has nothing queued. Its condition is true at once, and it records no
                // event, since the expected list begins with the 701.
                UiThread.Run(() => downloader.comenzarDescarga(), () => true, 5);
                // a.txt holds 10 bytes ("first file") while the total says 11, so this start ends
                // in error 701.
                start(downloader, new[] { Tuple.Create(server.BaseUrl + "a.txt", "/a.txt", 10.0) }, 11, false, events);
                // a.txt stays queued after the failed start. Setting the total to 10 and starting
                // again downloads it without adding it a second time.
                downloader.TotalBytesToDownload = 10;
                // One entry, the 701, is already recorded, so the wait ends at the completion.
                UiThread.Run(() => downloader.comenzarDescarga(), () => events.Count > 1, 60);
                // "second" is 6 bytes, matching the total. The same downloader takes a new file
                // list after its finished run.
                start(downloader, new[] { Tuple.Create(server.BaseUrl + "b.txt", "/b.txt", 6.0) }, 6, false, events);

                Assert.Equal(new[] { "error 701", "completed", "completed" }, events);
            }
            Assert.Equal("first file", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(target, "b.txt")));
        }

        /// <summary>
        /// Pausing stops the downloads that hold every slot, and continuing fetches the rest of
        /// every file, one already on disk among them.
        /// </summary>
        [Fact]
        public void PausedDownloadsGoOnWhenContinued()
        {
            string www = Paths.NewFolder();
            byte[] large = new byte[4 << 20];
            new Random(2).NextBytes(large);
            File.WriteAllBytes(Path.Combine(www, "large.bin"), large);
            File.WriteAllText(Path.Combine(www, "small.txt"), "small");
            string target = Paths.NewFolder();
            // small.txt is already whole in the target, and both files are added with resume.
            File.WriteAllText(Path.Combine(target, "small.txt"), "small");
            try
            {
                using (StubServer server = new StubServer(www, 18735))
                {
                    DownloadClass downloader = new DownloadClass(1, 0);
                    List<string> events = listen(downloader, target, new List<DownloadProgressEventArgs>());
                    UiThread.Run(() =>
                    {
                        downloader.addFile(server.BaseUrl + "small.txt", "/small.txt", 5, true);
                        downloader.addFile(server.BaseUrl + "large.bin", "/large.bin", large.Length, true);
                        downloader.TotalBytesToDownload = large.Length + 5;
                        downloader.comenzarDescarga();
                        // The pause comes in the same action as the start. The condition is true,
                        // so nothing is awaited before continuing.
                        downloader.pausarDescarga();
                    }, () => true, 5);
                    // Continuing must end in a single completion with no error, and the 4 MiB file
                    // must come out byte for byte.
                    UiThread.Run(() => downloader.continuarDescarga(), () => events.Count > 0, 60);

                    Assert.Equal(new[] { "completed" }, events);
                }
                Assert.Equal(large, File.ReadAllBytes(Path.Combine(target, "large.bin")));
            }
            finally
            {
                Directory.Delete(www, true);
                Directory.Delete(target, true);
            }
        }

        [Fact]
        public void BadFileListsEndInTheirErrors()
        {
            string folder = Paths.NewFolder();
            // Nothing listens on port 1. For each list below, its own error is the only event
            // recorded.
            string url = "http://127.0.0.1:1/a.bin";
            // "/a.bin" and "a.bin" count as the same destination, which gives error 101.
            Tuple<string, string, double>[] repeated = { Tuple.Create(url, "/a.bin", 10.0), Tuple.Create(url, "a.bin", 10.0) };
            // A destination that leaves the download folder gives 102. That code is what is
            // recorded, even though the total of 0 also differs from 10.
            Tuple<string, string, double>[] outside = { Tuple.Create(url, "../a.bin", 10.0) };
            Tuple<string, string, double>[] one = { Tuple.Create(url, "/a.bin", 10.0) };

            Assert.Equal(new[] { "error 101" }, download(new DownloadClass(5), folder, repeated, 20, new List<DownloadProgressEventArgs>()));
            Assert.Equal(new[] { "error 102" }, download(new DownloadClass(5), folder, outside, 0, new List<DownloadProgressEventArgs>()));
            // A total of 11 for one 10-byte file gives 701.
            Assert.Equal(new[] { "error 701" }, download(new DownloadClass(5), folder, one, 11, new List<DownloadProgressEventArgs>()));
        }

        /// <summary>
        /// Files over one part whose first part is on disk fetch only the part after it.
        /// </summary>
        [Fact]
        public void PartlyPresentBigFilesFetchOnlyTheirMissingPart()
        {
            string www = Paths.NewFolder();
            string target = Paths.NewFolder();
            // 524,288,000 bytes is 500 MiB, one part, so a file of part + 4096 bytes spans two
            // parts.
            long part = 524288000L;
            string[] names = { "one.bin", "two.bin" };
            try
            {
                foreach (string name in names)
                {
                    using (FileStream file = new FileStream(Path.Combine(www, name), FileMode.Create))
                    {
                        // SetLength gives a zero-filled file without writing the bytes one by one.
                        // The three marker bytes at part + 4000 lie in the second part.
                        file.SetLength(part + 4096);
                        file.Position = part + 4000;
                        file.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    }
                    using (FileStream file = new FileStream(Path.Combine(target, name), FileMode.Create))
                    {
                        // The target copy holds exactly the first part, zeros like the served
                        // file, so only the last 4096 bytes are missing.
                        file.SetLength(part);
                    }
                }
                using (StubServer server = new StubServer(www, 18736))
                {
                    DownloadClass downloader = new DownloadClass(5, 0);
                    List<string> events = listen(downloader, target, new List<DownloadProgressEventArgs>());
                    // Unlike download(), this passes resume, so the first part on disk is kept.
                    // The total is both files' full size: 2 × 524,292,096 = 1,048,584,192.
                    start(downloader, names.Select(name => Tuple.Create(server.BaseUrl + name, "/" + name, (double)(part + 4096))), 2 * (part + 4096), true, events);

                    Assert.Equal(new[] { "completed" }, events);
                }
                foreach (string name in names)
                {
                    using (FileStream file = File.OpenRead(Path.Combine(target, name)))
                    {
                        // The full length, plus the markers at their offset, shows that the
                        // missing range was appended after the first part.
                        Assert.Equal(part + 4096, file.Length);
                        file.Position = part + 4000;
                        Assert.Equal(new[] { 1, 2, 3 }, new[] { file.ReadByte(), file.ReadByte(), file.ReadByte() });
                    }
                }
            }
            finally
            {
                Directory.Delete(www, true);
                Directory.Delete(target, true);
            }
        }

        /// <summary>
        /// A file over one part (500 MiB) comes in two byte ranges that are joined into it.
        /// </summary>
        [Fact]
        public void BigFileArrivesInPartsJoinedWhole()
        {
            string www = Paths.NewFolder();
            string source = Path.Combine(www, "big.bin");
            // One part plus 4096 bytes, so the file comes in two ranges: the first 524,288,000
            // bytes long, the second 4096.
            long size = 524288000L + 4096;
            using (FileStream file = new FileStream(source, FileMode.Create))
            {
                file.SetLength(size);
                // Markers sit at the start, in the last ten bytes of the first part (524,287,990
                // to 524,287,999) and in the file's last ten bytes, where the ranges meet and end.
                foreach (long position in new[] { 0L, 524287990L, size - 10 })
                {
                    file.Position = position;
                    file.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, 0, 10);
                }
            }
            string target = Paths.NewFolder();
            try
            {
                using (StubServer server = new StubServer(www, 18733))
                {
                    List<string> events = download(new DownloadClass(5, 0), target,
                        new[] { Tuple.Create(server.BaseUrl + "big.bin", "/data/big.bin", (double)size) }, size, new List<DownloadProgressEventArgs>());

                    Assert.Equal(new[] { "completed" }, events);
                }
                // After the join, only big.bin remains under data, at the nested destination
                // /data/big.bin.
                Assert.Equal(new[] { "big.bin" }, Directory.GetFiles(Path.Combine(target, "data")).Select(Path.GetFileName));
                using (FileStream expected = File.OpenRead(source))
                using (FileStream actual = File.OpenRead(Path.Combine(target, "data", "big.bin")))
                {
                    Assert.Equal(size, actual.Length);
                    // The files are compared in 1 MiB blocks rather than read whole into memory.
                    byte[] expectedBlock = new byte[1 << 20];
                    byte[] actualBlock = new byte[1 << 20];
                    while (expected.Read(expectedBlock, 0, expectedBlock.Length) > 0)
                    {
                        actual.Read(actualBlock, 0, actualBlock.Length);
                        Assert.True(expectedBlock.SequenceEqual(actualBlock), "differs before byte " + expected.Position);
                    }
                }
            }
            finally
            {
                Directory.Delete(www, true);
                Directory.Delete(target, true);
            }
        }
    }
}
