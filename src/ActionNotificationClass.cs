namespace launcherUpdate
{
  /// <summary>
  /// A step report waiting for the notification server: state 5 pending, 6 sent; errorCount counts
  /// the failed sends.
  /// </summary>
  class ActionNotificationClass
  {
    public int id { get; set; }
    public int state { get; set; }
    public string data { get; set; }
    public int errorCount { get; set; }
  }
}
