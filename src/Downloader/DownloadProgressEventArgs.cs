/*
 * Carries download progress figures as doubles, together with a cache flag and a file name, and
 * has no logic of its own.
 */
using System;

namespace launcherUpdate.Downloader
{
  class DownloadProgressEventArgs : EventArgs
  {
    public double TotalBytesDownloaded { get; set; }
    public double TotalBytesToDownload { get; set; }
    public double BytesDownloaded { get; set; }
    public bool isCache { get; set; }
    public string FileName { get; set; }
  }
}
