/*
 * Each call opens a write-only connection to a local named pipe, writes the message as UTF-8 bytes
 * and closes it. No reply is read.
 */
using System.IO.Pipes;
using System.Text;

namespace launcherUpdate
{
  class PipeMessagesClientClass
  {
    internal const string ServerName = ".";
    internal const string PipeName = "GarnoRoPipe";
    internal const string FullPipeName = "\\\\" + ServerName + "\\pipe\\" + PipeName;

    public static void SendSingleMessageToServer(string message)
    {
      NamedPipeClientStream stream = new NamedPipeClientStream(ServerName, FullPipeName, PipeDirection.Out);
      // Waits at most 10 milliseconds for the server, and any timeout exception reaches the
      // caller.
      stream.Connect(10);
      byte[] buffer = Encoding.UTF8.GetBytes(message);
      if (stream.CanWrite)
      {
        stream.Write(buffer, 0, buffer.Length);
      }
      stream.Close();
      stream.Dispose();
    }
  }
}
