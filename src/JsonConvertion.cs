using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace launcherUpdate
{
  /// <summary>
  /// Reads the release JSON in the layout that its json_version names and brings older layouts up
  /// to the current one.
  /// </summary>
  static class JsonConvertion
  {
    /// <summary>
    /// Text that is no JSON throws; an empty text gives null. A json_version other than
    /// currentJsonVersion, or none, is read as GameJsonClass00 and counted in numRetries.
    /// compilationDate takes the JSON's "compilation_date" when it has one.
    /// </summary>
    public static GameJsonClass convertJsonStringToClass(string json, string currentJsonVersion, ref int numRetries, ref string compilationDate)
    {
      JObject data = JsonConvert.DeserializeObject<JObject>(json);
      if (data == null)
      {
        return null;
      }
      if (data["compilation_date"] != null)
      {
        compilationDate = (string)data["compilation_date"];
      }
      if ((string)data["json_version"] == currentJsonVersion)
      {
        return data.ToObject<GameJsonClass>();
      }
      numRetries++;
      return convertGameJson00ToCurrentVersion(data.ToObject<GameJsonClass00>(), currentJsonVersion);
    }

    public static GameJsonClass convertGameJson00ToCurrentVersion(GameJsonClass00 gameJson00, string currentJsonVersion)
    {
      GameJsonClass gameJson = new GameJsonClass();
      gameJson.id = gameJson00.id;
      gameJson.json_version = currentJsonVersion;
      gameJson.game_id = gameJson00.game_id;
      gameJson.game = gameJson00.game;
      gameJson.release = gameJson00.release;
      gameJson.release_exe = gameJson00.release_exe;
      gameJson.release_size = gameJson00.release_size;
      gameJson.release_files = gameJson00.release_files;
      gameJson.release_uncommon = gameJson00.release_uncommon;
      gameJson.install_directory = gameJson00.install_directory;
      gameJson.state = gameJson00.state;
      gameJson.big_file_part_size = gameJson00.big_file_part_size;
      gameJson.last_played = gameJson00.last_played;
      return gameJson;
    }
  }
}
