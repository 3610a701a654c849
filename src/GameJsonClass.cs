using System;
using System.Collections.Generic;

namespace launcherUpdate
{
  /// <summary>
  /// A release of the launcher as the release JSON gives it (layout json_version "1.0"), and as
  /// gamedata.db keeps the installed one with its install_directory and state (1 installing,
  /// 2 ready, 3 updating).
  /// </summary>
  class GameJsonClass
  {
    public int id { get; set; }
    public string json_version { get; set; }
    public int game_id { get; set; }
    public string game { get; set; }
    public string release { get; set; }
    public string release_exe { get; set; }
    public string release_size { get; set; }
    public List<ReleaseFile> release_files { get; set; }
    public ReleaseUncommon release_uncommon { get; set; }
    public string install_directory { get; set; }
    public int state { get; set; }
    public double big_file_part_size { get; set; }
    public DateTime last_played { get; set; }

    /// <summary>
    /// One file of the release: the URL it comes from, the path it takes in the install folder,
    /// and the size and date that tell whether an installed copy is out of date.
    /// </summary>
    public class ReleaseFile
    {
      public string from { get; set; }
      public string to { get; set; }
      public double size { get; set; }
      public string lastmod { get; set; }
      public bool incremental { get; set; }
    }

    /// <summary>
    /// Files installed on every system (b0), only on 32-bit ones (b32) or only on 64-bit ones (b64).
    /// </summary>
    public class ReleaseUncommon
    {
      public ReleaseFiles b0 { get; set; }
      public ReleaseFiles b32 { get; set; }
      public ReleaseFiles b64 { get; set; }
    }

    public class ReleaseFiles
    {
      public List<ReleaseFile> files { get; set; }
    }
  }
}
