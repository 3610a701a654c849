using System;

namespace launcherUpdate.Downloader
{
  /// <summary>
  /// Carries the id of the failed download with an error code (the HTTP status where there is one)
  /// and a readable text.
  /// </summary>
  class ResumableDownloadErrorEventArgs : EventArgs
  {
    public int DownloadId { get; set; }
    public int ErrorId { get; set; }
    public string Description { get; set; }
  }
}
