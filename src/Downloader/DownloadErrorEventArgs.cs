/*
 * Carries a numeric error code and a text description for a download failure.
 */
using System;

namespace launcherUpdate.Downloader
{
  class DownloadErrorEventArgs : EventArgs
  {
    public int ErrorId { get; set; }
    public string Description { get; set; }
  }
}
