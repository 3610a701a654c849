using System;

namespace launcherUpdate.Downloader
{
  /// <summary>
  /// Tells that the file or byte range of the download with this id is whole on disk.
  /// </summary>
  class ResumableDownloadCompletedEventArgs : EventArgs
  {
    public int DownloadId { get; set; }
  }
}
