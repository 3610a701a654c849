/*
 * Rebuilds one large file from numbered part files on disk by appending each part in order onto
 * the base file, and resumes where an earlier run stopped. JoinAllFileParts uses the base file's
 * current length and the maximum part length to work out how many parts are already complete. It
 * finishes a partly appended part by skipping the bytes the base file already holds, then appends
 * the remaining parts one by one through JoinFiles, deleting each part file once it is fully
 * copied. Progress, completion and errors are raised as events on the calling thread. Abort sets a
 * flag that the per-buffer and per-part loops check, so copying stops at the next check.
 */
using System;
using System.Threading;
using System.IO;

namespace launcherUpdate.Downloader
{
  // Event method signatures

  public class PartialJoinEventArgs : EventArgs
  {
    /// <summary>
    /// Counts appended parts beyond part 1; TotalFiles is sent as parts - 1, so neither figure
    /// includes the base file.
    /// </summary>
    public int FilesJoined { get; set; }
    public int TotalFiles { get; set; }
  }

  public class JoinCompletedEventArgs : EventArgs
  {
    public int FileId { get; set; }
  }

  public class JoinErrorEventArgs : EventArgs
  {
    public int FileId { get; set; }
    public int ErrorId { get; set; }
    public string Description { get; set; }
  }

  /// <summary>
  /// Appends numbered part files named localFile + ".ralmetec." + n onto localFile. Part 1 is
  /// localFile itself, so appending starts from part 2. State is 0 until the run ends, then 1 when
  /// complete, 8 when aborted or 9 on error.
  /// </summary>
  class BigFileClass
  {
    string localFile;
    int parts;
    int fileId;
    int state;
    Thread fileJoinerThread;

    /// <summary>
    /// Size of each full part; JoinAllFileParts divides the base file's length by it to find how
    /// many parts are already in place.
    /// </summary>
    double bigFilePartMaximumLength;
    /// <summary>
    /// Set by Abort and read between buffers and between parts; no member clears it, so an aborted
    /// object stays aborted.
    /// </summary>
    bool isProcedureAborted;

    // Event handlers

    public event EventHandler<JoinCompletedEventArgs> FileJoinerCompleted;
    public event EventHandler<PartialJoinEventArgs> FileJoinerProgress;
    public event EventHandler<JoinErrorEventArgs> FileJoinerError;

    public int FileId { get { return this.fileId; } set { this.fileId = value; } }
    public int State { get { return this.state; } }
    public int Parts { get { return this.parts; } set { this.parts = value; } }
    public string LocalFile { get { return this.localFile; } set { this.localFile = value; } }
    /// <summary>
    /// Kept for callers; nothing in this class creates or starts this thread.
    /// </summary>
    public Thread FileJoinerThread { get { return this.fileJoinerThread; } set { this.fileJoinerThread = value; } }

    public BigFileClass(double bigFilePartMaximumLengthParam)
    {
      // With an empty path JoinAllFileParts returns at once, and with zero parts its loop does
      // nothing, so LocalFile and Parts must be set before joining.
      this.localFile = "";
      this.parts = 0;
      this.state = 0;
      this.fileId = -1;
      this.bigFilePartMaximumLength = bigFilePartMaximumLengthParam;
    }

    public BigFileClass(int fileIdParam, string localFileParam, int partsParam, double bigFilePartMaximumLengthParam)
    {
      this.localFile = localFileParam;
      this.parts = partsParam;
      this.state = 0;
      this.fileId = fileIdParam;
      this.bigFilePartMaximumLength = bigFilePartMaximumLengthParam;
    }

    protected virtual void OnFileJoinerProgress(PartialJoinEventArgs e)
    {
      // Copying the delegate before the null check stops a handler removed on another thread
      // between the check and the call from causing a null call.
      EventHandler<PartialJoinEventArgs> handler = FileJoinerProgress;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    protected virtual void OnFileJoinerCompleted(JoinCompletedEventArgs e)
    {
      EventHandler<JoinCompletedEventArgs> handler = FileJoinerCompleted;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    protected virtual void OnFileJoinerError(JoinErrorEventArgs e)
    {
      EventHandler<JoinErrorEventArgs> handler = FileJoinerError;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    // Aborts download thread

    public void Abort()
    {
      // This only sets a flag: copying stops at the next buffer or part boundary, and the
      // unfinished part file is left on disk.
      this.isProcedureAborted = true;
    }

    // Methods

    void JoinFiles(string file1, string file2)
    {
      BinaryWriter bw;

      // An empty part path means there is nothing to append.
      if (file2.Length == 0)
        return;

      BinaryReader reader = new BinaryReader(File.OpenRead(file2));
      // File.OpenWrite opens at offset 0, so seeking to the end is what makes this an append
      // rather than an overwrite.
      bw = new BinaryWriter(File.OpenWrite(file1));
      bw.Seek(0, SeekOrigin.End);

      int count;
      byte[] buffer = new byte[1048576];

      // count starts at 1 only to enter the loop; a zero-byte read marks the end of the part.
      for (count = 1; count > 0; )
      {
        count = reader.Read(buffer, 0, buffer.Length);
        if (count > 0)
        {
          bw.Write(buffer, 0, count);
        }
        if (this.isProcedureAborted)
        {
          reader.Close();
          bw.Close();
          // Returning here skips the delete below, so an aborted part file stays on disk.
          return;
        }
      }

      reader.Close();
      bw.Close();

      // The part file is removed only after all of its bytes have been copied.
      File.Delete(file2);
    }

    void JoinFiles(string file1, string file2, double startingPosition)
    {
      BinaryWriter bw;
      BinaryReader reader;
      int count;

      double i = 0;
      bool isCurrentFile = false;

      // If startingPosition is 0, we join the file incrementally (same as JoinFiles)

      if (startingPosition <= 0)
      {
        JoinFiles(file1, file2);
        return;
      }

      if (file2.Length == 0)
        return;

      reader = new BinaryReader(File.OpenRead(file2));
      bw = new BinaryWriter(File.OpenWrite(file1));
      bw.Seek(0, SeekOrigin.End);
      byte[] buffer = new byte[1048576];

      for (count = 1; count > 0; )
      {
        // Searching starting position

        if (!isCurrentFile)
        {
          // Skips exactly startingPosition bytes by reading and discarding full buffers until less
          // than one buffer remains, then reading only the remainder. Example with the 1 MiB
          // buffer and startingPosition 3 MiB + 10: three full reads bring i to 3 MiB, then a
          // 10-byte read reaches the start and copying begins.
          if ((i + buffer.Length) > startingPosition)
          {
            // We need the remainder only
            count = reader.Read(buffer, 0, (int)(startingPosition % buffer.Length));
            i += (startingPosition % buffer.Length);
          }
          else
          {
            count = reader.Read(buffer, 0, buffer.Length);
            i += buffer.Length;
          }

          // i counts requested bytes, not bytes read; if the part ends while skipping, count
          // becomes 0, the loop exits with nothing written, and the part is still deleted.
          if (i >= startingPosition)
            isCurrentFile = true;

          if (this.isProcedureAborted)
          {
            reader.Close();
            bw.Close();
            return;
          }
        }
        else
        {
          count = reader.Read(buffer, 0, buffer.Length);
          if (count > 0)
          {
            bw.Write(buffer, 0, count);
          }
          if (this.isProcedureAborted)
          {
            reader.Close();
            bw.Close();
            return;
          }
        }
      }

      reader.Close();
      bw.Close();

      File.Delete(file2);
    }

    private double getLocalFileSize(string filePath)
    {
      // Any failure to read the size, such as a missing file, yields -1 instead of an exception.
      double fileSize = -1;
      try
      {
        fileSize = new FileInfo(filePath).Length;
      }
      catch (Exception)
      {

      }
      return fileSize;
    }

    public void JoinAllFileParts()
    {
      int i;
      double lastFileLength;
      int newPartNumber = 2;
      JoinCompletedEventArgs eventData;

      if (localFile == "")
        return;

      if (File.Exists(localFile))
      {
        double fileLength = getLocalFileSize(localFile);
        // Example with a maximum part length of 100 and a 250-byte base file: lastFileLength is 50
        // and newPartNumber is 200 / 100 + 1 = 3, so part 3 is appended from its byte 50 and
        // joining continues at part 4. A 200-byte file gives a remainder of 0 and starts at part 3
        // with no partial join.
        lastFileLength = fileLength % bigFilePartMaximumLength;
        newPartNumber = (int)((fileLength - lastFileLength) / bigFilePartMaximumLength) + 1;
        if (lastFileLength != 0)
        {
          try
          {
            JoinFiles(localFile, localFile + ".ralmetec." + newPartNumber, lastFileLength);
            newPartNumber = newPartNumber + 1;
          }
          catch (Exception e)
          {
            JoinErrorEventArgs eventError = new JoinErrorEventArgs();
            eventError.FileId = fileId;
            // 559 is reported for a failure while finishing a partly appended part, and 550 below
            // for a failure on a whole part.
            eventError.ErrorId = 559;
            eventError.Description = e.Message;
            OnFileJoinerError(eventError);
            this.state = 9;
            return;
          }
        }

        // Get abortion information from Downloader

        if (this.isProcedureAborted)
        {
          this.state = 8;
          return;
        }

        // An empty base file leaves newPartNumber at 1, which is raised to 2 because part 1 is the
        // base file itself; otherwise a progress event reports the parts already in place before
        // copying resumes.
        if (newPartNumber < 2)
        {
          newPartNumber = 2;
        }
        else
        {
          PartialJoinEventArgs eventProgress = new PartialJoinEventArgs();
          // Parts 2 up to newPartNumber - 1 are already appended.
          eventProgress.FilesJoined = newPartNumber - 2;
          eventProgress.TotalFiles = parts - 1;
          OnFileJoinerProgress(eventProgress);
        }
      }


      // When the base file does not exist, this starts from part 2. A parts value of 1 or less
      // skips the loop and goes straight to completion.
      for (i = newPartNumber; i <= parts; i++)
      {

        try
        {
          JoinFiles(localFile, localFile + ".ralmetec." + i.ToString());

          // Get abortion information from Downloader

          if (this.isProcedureAborted)
          {
            this.state = 8;
            return;
          }
        }
        catch (Exception e)
        {
          JoinErrorEventArgs eventError = new JoinErrorEventArgs();
          eventError.FileId = fileId;
          eventError.ErrorId = 550;
          eventError.Description = e.Message;
          OnFileJoinerError(eventError);
          this.state = 9;
          return;
        }

        PartialJoinEventArgs eventJoinerProgress = new PartialJoinEventArgs();
        // Example with parts = 5: after part 3 is appended, the event reports 2 of 4.
        eventJoinerProgress.FilesJoined = i - 1;
        eventJoinerProgress.TotalFiles = parts - 1;
        OnFileJoinerProgress(eventJoinerProgress);
      }
      this.state = 1;
      eventData = new JoinCompletedEventArgs();
      eventData.FileId = fileId;
      this.OnFileJoinerCompleted(eventData);
    }

  }
}
