using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

namespace launcherUpdate.Downloader
{
  /// <summary>
  /// A WebClient that also fetches a whole file, or a byte range of one, on a worker thread. Its
  /// Resumable events are raised where the download was started (the UI thread in the updater), as
  /// WebClient raises its own. downloadFile and downloadFileEx return 1 when the transfer started,
  /// 2 when the local file is already whole and 3 when part of it is kept and the rest is being
  /// fetched.
  /// </summary>
  class WebClientEx : WebClient
  {
    volatile bool stopRequested;
    HttpWebRequest request;

    public event EventHandler<ResumableDownloadCompletedEventArgs> ResumableDownloadCompleted;
    public event EventHandler<ResumableDownloadProgressEventArgs> ResumableDownloadProgress;
    public event EventHandler<ResumableDownloadErrorEventArgs> ResumableDownloadError;

    /// <summary>
    /// True when the server answered the last request for a byte range with that range.
    /// </summary>
    public bool Resumable { get; set; }

    public int downloadFile(string url, string localFile, double fileSize, int downloadId, bool resume, ref double localFileSize, ref int errorNum, ref string errorDescription)
    {
      return downloadFileEx(url, localFile, fileSize, downloadId, 0, -1, resume, ref localFileSize, ref errorNum, ref errorDescription);
    }

    /// <summary>
    /// Fetches the bytes firstByte..lastByte of url (to the end of it when lastByte is -1 or past
    /// its end) into localFile, whose expected size is fileSize. With resume, a local file of
    /// fileSize bytes is kept as it is and a shorter one is continued from its length; without,
    /// the local file is replaced. Failures to start throw.
    /// </summary>
    public int downloadFileEx(string url, string localFile, double fileSize, int downloadId, double firstByte, double lastByte, bool resume, ref double localFileSize, ref int errorNum, ref string errorDescription)
    {
      localFileSize = 0;
      if (resume && File.Exists(localFile))
      {
        localFileSize = new FileInfo(localFile).Length;
        if (localFileSize == fileSize)
        {
          return 2;
        }
        if (localFileSize > fileSize)
        {
          localFileSize = 0;
        }
      }
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localFile)));

      stopRequested = false;
      request = (HttpWebRequest)GetWebRequest(new Uri(url));
      if (lastByte >= 0)
      {
        request.AddRange((long)(firstByte + localFileSize), (long)lastByte);
      }
      else if (localFileSize > 0)
      {
        request.AddRange((long)localFileSize);
      }

      AsyncOperation operation = AsyncOperationManager.CreateOperation(null);
      bool append = localFileSize > 0;
      Thread worker = new Thread(() => transfer(request, localFile, fileSize, downloadId, append, operation));
      worker.IsBackground = true;
      worker.Start();
      return append ? 3 : 1;
    }

    /// <summary>
    /// Stops the transfer and keeps what is on disk. No event follows.
    /// </summary>
    public void Pause()
    {
      stopRequested = true;
      if (request != null)
      {
        request.Abort();
      }
    }

    public void Cancel()
    {
      Pause();
    }

    void transfer(HttpWebRequest currentRequest, string localFile, double fileSize, int downloadId, bool append, AsyncOperation operation)
    {
      try
      {
        using (HttpWebResponse response = (HttpWebResponse)currentRequest.GetResponse())
        using (Stream input = response.GetResponseStream())
        using (FileStream output = new FileStream(localFile, append ? FileMode.Append : FileMode.Create))
        {
          Resumable = response.StatusCode == HttpStatusCode.PartialContent;
          byte[] buffer = new byte[65536];
          int count;
          while ((count = input.Read(buffer, 0, buffer.Length)) > 0 && !stopRequested)
          {
            output.Write(buffer, 0, count);
            ResumableDownloadProgressEventArgs progress = new ResumableDownloadProgressEventArgs();
            progress.FileName = localFile;
            progress.BytesDownloaded = count;
            progress.TotalBytesToDownload = fileSize;
            progress.isCache = false;
            operation.Post(state => OnResumableDownloadProgress((ResumableDownloadProgressEventArgs)state), progress);
          }
        }
        if (stopRequested)
        {
          operation.OperationCompleted();
          return;
        }
        ResumableDownloadCompletedEventArgs completed = new ResumableDownloadCompletedEventArgs();
        completed.DownloadId = downloadId;
        operation.PostOperationCompleted(state => OnResumableDownloadCompleted((ResumableDownloadCompletedEventArgs)state), completed);
      }
      catch (Exception ex)
      {
        if (stopRequested)
        {
          operation.OperationCompleted();
          return;
        }
        HttpWebResponse errorResponse = ex is WebException ? ((WebException)ex).Response as HttpWebResponse : null;
        ResumableDownloadErrorEventArgs error = new ResumableDownloadErrorEventArgs();
        error.DownloadId = downloadId;
        error.ErrorId = errorResponse != null ? (int)errorResponse.StatusCode : -1;
        error.Description = currentRequest.RequestUri + ": " + ex.Message;
        operation.PostOperationCompleted(state => OnResumableDownloadError((ResumableDownloadErrorEventArgs)state), error);
      }
    }

    protected virtual void OnResumableDownloadCompleted(ResumableDownloadCompletedEventArgs e)
    {
      if (this.ResumableDownloadCompleted != null)
      {
        this.ResumableDownloadCompleted(this, e);
      }
    }

    protected virtual void OnResumableDownloadProgress(ResumableDownloadProgressEventArgs e)
    {
      if (this.ResumableDownloadProgress != null)
      {
        this.ResumableDownloadProgress(this, e);
      }
    }

    protected virtual void OnResumableDownloadError(ResumableDownloadErrorEventArgs e)
    {
      if (this.ResumableDownloadError != null)
      {
        this.ResumableDownloadError(this, e);
      }
    }
  }
}
