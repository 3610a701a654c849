/*
 * Carries a count of joined file parts and the total to join, for progress reports.
 */
using System;

namespace launcherUpdate.Downloader
{
  public class BigFilePartialJoinEventArgs : EventArgs
  {
    public int FilesJoined { get; set; }
    public int TotalFiles { get; set; }
  }
}
