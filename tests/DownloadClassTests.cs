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
        /// Adds the files as FormUpdater does and runs the download on one thread until it ends.
        /// </summary>
        static List<string> download(DownloadClass downloader, string folder, IEnumerable<Tuple<string, string, double>> files, double totalBytes, List<DownloadProgressEventArgs> progress)
        {
            List<string> events = new List<string>();
            downloader.DownloadDirectory = folder + Path.DirectorySeparatorChar;
            downloader.ResumableDownloadProgress += (sender, e) => progress.Add(e);
            downloader.ResumableDownloadCompleted += (sender, e) => events.Add("completed");
            downloader.ResumableDownloadError += (sender, e) => events.Add("error " + e.ErrorId);
            UiThread.Run(() =>
            {
                foreach (Tuple<string, string, double> file in files)
                {
                    downloader.addFile(file.Item1, file.Item2, file.Item3, false);
                }
                downloader.TotalBytesToDownload = totalBytes;
                downloader.comenzarDescarga();
            }, () => events.Count > 0, 60);
            return events;
        }

        [Fact]
        public void ReleaseFilesArriveWholeWithOneCompletion()
        {
            string www = Paths.NewFolder();
            Directory.CreateDirectory(Path.Combine(www, "data"));
            Dictionary<string, byte[]> contents = new Dictionary<string, byte[]>();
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
                List<string> events = download(new DownloadClass(5), target,
                    contents.Select(item => Tuple.Create(server.BaseUrl + item.Key, "/" + item.Key, (double)item.Value.Length)),
                    contents.Values.Sum(bytes => bytes.Length), progress);

                Assert.Equal(new[] { "completed" }, events);
            }
            foreach (KeyValuePair<string, byte[]> item in contents)
            {
                Assert.Equal(item.Value, File.ReadAllBytes(Path.Combine(target, item.Key)));
            }
            Assert.Equal(contents.Values.Sum(bytes => bytes.Length), progress.Sum(e => e.BytesDownloaded));
            Assert.Equal(contents.Values.Sum(bytes => bytes.Length), progress.Last().TotalBytesDownloaded);
            Assert.Contains(progress, e => e.FileName.EndsWith("c.bin"));
        }

        [Fact]
        public void MissingFileRaisesTheServersError()
        {
            string www = Paths.NewFolder();
            using (StubServer server = new StubServer(www, 18732))
            {
                List<string> events = download(new DownloadClass(5), Paths.NewFolder(),
                    new[] { Tuple.Create(server.BaseUrl + "missing.bin", "/missing.bin", 10.0) }, 10, new List<DownloadProgressEventArgs>());

                Assert.Equal(new[] { "error 404" }, events);
            }
        }

        [Fact]
        public void BadFileListsEndInTheirErrors()
        {
            string folder = Paths.NewFolder();
            string url = "http://127.0.0.1:1/a.bin";
            Tuple<string, string, double>[] repeated = { Tuple.Create(url, "/a.bin", 10.0), Tuple.Create(url, "a.bin", 10.0) };
            Tuple<string, string, double>[] outside = { Tuple.Create(url, "../a.bin", 10.0) };
            Tuple<string, string, double>[] one = { Tuple.Create(url, "/a.bin", 10.0) };

            Assert.Equal(new[] { "error 101" }, download(new DownloadClass(5), folder, repeated, 20, new List<DownloadProgressEventArgs>()));
            Assert.Equal(new[] { "error 102" }, download(new DownloadClass(5), folder, outside, 0, new List<DownloadProgressEventArgs>()));
            Assert.Equal(new[] { "error 701" }, download(new DownloadClass(5), folder, one, 11, new List<DownloadProgressEventArgs>()));
        }

        /// <summary>
        /// A file over one part (500 MiB) comes in two byte ranges that are joined into it.
        /// </summary>
        [Fact]
        public void BigFileArrivesInPartsJoinedWhole()
        {
            string www = Paths.NewFolder();
            string source = Path.Combine(www, "big.bin");
            long size = 524288000L + 4096;
            using (FileStream file = new FileStream(source, FileMode.Create))
            {
                file.SetLength(size);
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
                Assert.Equal(new[] { "big.bin" }, Directory.GetFiles(Path.Combine(target, "data")).Select(Path.GetFileName));
                using (FileStream expected = File.OpenRead(source))
                using (FileStream actual = File.OpenRead(Path.Combine(target, "data", "big.bin")))
                {
                    Assert.Equal(size, actual.Length);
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
