/*
 * Holds a version string and a file string as plain settable properties, with no logic of its own.
 */
namespace launcherUpdate
{
  class LauncherUpdateJsonClass
  {
    public string version { get; set; }
    public string file { get; set; }
  }
}
