namespace launcherUpdate
{
  /// <summary>
  /// A named setting kept in the "configParams" collection of gamedata.db, such as dbJsonVersion.
  /// </summary>
  class ConfigParamsClass
  {
    public int id { get; set; }
    public string name { get; set; }
    public string value { get; set; }
  }
}
