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
        static List<string> download(DownloadClass downloader, string folder, IEnumerable<Tuple<string, string, double>> files, double totalBytes, List<double> progress)
        {
            List<string> events = new List<string>();
            downloader.DownloadDirectory = folder + Path.DirectorySeparatorChar;
            downloader.ResumableDownloadProgress += (sender, e) => progress.Add(e.BytesDownloaded);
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
            List<double> progress = new List<double>();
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
            Assert.Equal(contents.Values.Sum(bytes => bytes.Length), progress.Sum());
        }
    }
}
