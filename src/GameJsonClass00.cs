/*
 * Release layout without json_version. JsonConvertion.convertGameJson00ToCurrentVersion copies
 * each of these properties into a GameJsonClass and sets json_version itself. It reuses
 * GameJsonClass's nested file types, so the file lists pass over as the same objects.
 */
using System;
using System.Collections.Generic;

namespace launcherUpdate
{
  /// <summary>
  /// The release layout that came before json_version; JsonConvertion turns it into GameJsonClass.
  /// </summary>
  class GameJsonClass00
  {
    public int id { get; set; }
    public int game_id { get; set; }
    public string game { get; set; }
    public string release { get; set; }
    public string release_exe { get; set; }
    public string release_size { get; set; }
    public List<GameJsonClass.ReleaseFile> release_files { get; set; }
    public GameJsonClass.ReleaseUncommon release_uncommon { get; set; }
    public string install_directory { get; set; }
    public int state { get; set; }
    public double big_file_part_size { get; set; }
    public DateTime last_played { get; set; }
  }
}
