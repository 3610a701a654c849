using System;

namespace launcherUpdate.Downloader
{
  /// <summary>
  /// Carries the bytes of FileName received since the previous progress event of that download,
  /// and the size of the whole file or part.
  /// </summary>
  class ResumableDownloadProgressEventArgs : EventArgs
  {
    public string FileName { get; set; }
    public double BytesDownloaded { get; set; }
    public double TotalBytesToDownload { get; set; }
    public bool isCache { get; set; }
  }
}
