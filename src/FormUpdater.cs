/*
 * Runs a game launcher's update sequence from the form's Load handler: it checks admin rights,
 * migrates the local LiteDB file when its stored format version differs, and reads command-line
 * switches. It then fetches the updater's own version JSON. On a version mismatch it downloads and
 * starts a new installer and exits; on a match it fetches the launcher release JSON and compares
 * it with the record stored under game_id 0. From that comparison it runs a full download, a
 * differential update, or just starts or brings forward the already installed launcher. WebClient
 * and DownloadClass callbacks are marshalled onto the UI thread with Invoke, and they share
 * totalDownloadedBytes, downloader and folderInstallerGame. Progress events ("action
 * notifications") are queued, AES-encrypted and posted one at a time, and launching waits up to
 * three seconds for the post in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using Newtonsoft.Json;
using System.Threading;
using System.Diagnostics;
using LiteDB;
using System.Net;
using launcherUpdate.Downloader;
using System.ComponentModel;
using launcherUpdate.Properties;
using System.Drawing;
using System.Web;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Configuration;

namespace launcherUpdate
{
    public partial class FormUpdater : Form
    {
        /// <summary>
        /// nCmdShow values for ShowWindow; showLauncher passes SW_MINIMIZE and then SW_RESTORE to
        /// bring a running launcher's window forward.
        /// </summary>
        public const int SW_NORMAL = 1;
        const int SW_MAXIMIZE = 3;
        const int SW_MINIMIZE = 6;
        const int SW_RESTORE = 9;
        /// <summary>
        /// Win32 ShowWindow imported from user32.dll; its boolean result reports the window's
        /// previous visibility and is not checked by the callers here.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Replaced for each launcher-JSON request by downloadLauncherJsonStringAsync, and set to
        /// null once launcherJsonReceived has handled the reply.
        /// </summary>
        WebClient launcherJsonStringDownloader;
        /// <summary>
        /// Created once on the first notification post and reused afterwards, so its completion
        /// handler is attached a single time.
        /// </summary>
        WebClient actionNotificationStringAsyncDownloader;
        /// <summary>
        /// Created once on the first request for the updater's own version JSON and then reused.
        /// </summary>
        WebClient launcherUpdateJsonStringAsyncDownloader;
        /// <summary>
        /// Recreated for each installer download, after the previous instance has been unhooked and
        /// disposed.
        /// </summary>
        WebClientEx launcherUpdateInstallerDownloader;
        /// <summary>
        /// Zero means no notification POST is in flight; otherwise it holds the id of the
        /// notification being posted. It gates new posts and makes executionReady wait, and the
        /// completion handlers reset it to 0.
        /// </summary>
        int actionNotificationStringAsyncDownloaderState = 0;
        /// <summary>
        /// Worker count handed to each DownloadClass that this form creates.
        /// </summary>
        int downloadThreadsNumber = 5;
        /// <summary>
        /// Notification queue: entries start in state 5 (pending) and move to state 6 (started)
        /// when posted. sendPendingActionNotification allows at most one started entry at a time.
        /// </summary>
        List<ActionNotificationClass> actionNotificationList = new List<ActionNotificationClass>();
        DownloadClass downloader = null;
        /// <summary>
        /// For the installer download this is overwritten with the absolute BytesReceived. For game
        /// downloads it is accumulated from the per-event increments in OnDownloadProgress.
        /// </summary>
        double totalDownloadedBytes;
        /// <summary>
        /// Set by launcherJsonReceived when no ready launcher record exists; read again by
        /// OnDownloadCompleted.
        /// </summary>
        Boolean newInstallation;
        /// <summary>
        /// Turned on by the /showfiles switch; OnDownloadProgress then shows each file name in
        /// lblFile.
        /// </summary>
        Boolean showFiles;

        /// <summary>
        /// Snapshot of totalDownloadedBytes taken when the wall-clock second last changed;
        /// calculateDownloadRate subtracts it to get the speed.
        /// </summary>
        double bytesDownloadedUntilPreviousSecond = 0;
        /// <summary>
        /// Bytes received during the last completed second; this is the speed figure shown in
        /// lblDownloadSpeed.
        /// </summary>
        double bytesDownloadedInPreviousSecond = 0;

        /// <summary>
        /// Starts at -1, which DateTime.Second (0 to 59) never returns, so the first rate
        /// calculation always counts as a new second.
        /// </summary>
        int currentSecond = -1;
        int contadorBoton = 0;
        /// <summary>
        /// The LiteDB file sits next to the entry executable; the migration code renames it to
        /// gamedata00.db in the same folder.
        /// </summary>
        String dbFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "gamedata.db");
        /// <summary>
        /// Set by launcherJsonReceived to the executable's folder with a trailing backslash. It is
        /// used both as the download directory and as the prefix of the launcher path that
        /// executeLauncher starts.
        /// </summary>
        String folderInstallerGame = "";
        /// <summary>
        /// Counts download errors under errorLock, so that only the first error reported by the
        /// worker threads cancels the run and shows a dialog.
        /// </summary>
        int numError = 0;
        object errorLock = new object();
        /// <summary>
        /// Set to true while launcherJsonReceived waits for a running launcher to close, and back
        /// to false afterwards.
        /// </summary>
        Boolean closingLauncher = false;

        // App.config's appSettings may point these at other servers
        string launcherUrl = ConfigurationManager.AppSettings["launcherUrl"] ?? "http://download.example/games/global_releases/version/0.json";
        /// <summary>
        /// Used as a base address: "version.json" and the installer file name are appended to it
        /// directly, so it needs a trailing slash.
        /// </summary>
        string launcherUpdateUrl = ConfigurationManager.AppSettings["launcherUpdateUrl"] ?? "https://updates.example/launcher/";
        /// <summary>
        /// Receives each action notification as a form POST with a single field p holding the
        /// encrypted, URL-encoded text.
        /// </summary>
        string launcherInfoUrl = ConfigurationManager.AppSettings["launcherInfoUrl"] ?? @"https://info.example/unilogin/launcherinfo.php";

        /// <summary>
        /// Compared with the dbJsonVersion config row at start-up; a mismatch, including a missing
        /// row, starts updateDatabaseJsonFormat. It is also passed to the JSON converters.
        /// </summary>
        string currentJsonVersion = "1.0";
        double totalLauncherUpdateInstallerBytesReceived = 0;

        /// <summary>
        /// Full local path of the downloaded installer; updateLauncherUpdate sets it before
        /// downloading and executeLauncherUpdateInstaller starts it.
        /// </summary>
        String localFilePath = "";

        /// <summary>
        /// Value of the /token switch. When it is not empty, notifications carry
        /// SEQID=&lt;value&gt; in place of USERID=0.
        /// </summary>
        string sequence = "";
        /// <summary>
        /// Time of the last forced repaint; the progress handlers repaint and pump messages at most
        /// once every 200 ms.
        /// </summary>
        DateTime lastUIForcedUpdate;

        public FormUpdater()
        {
            InitializeComponent();
            // Backdated by 200 ms so that the very first progress event already passes the
            // throttle check and repaints straight away.
            this.lastUIForcedUpdate = DateTime.Now.AddMilliseconds(-200);
        }
        /// <summary>
        /// The previous client is unhooked and disposed before a new one is made, so a repeated
        /// request (for example from the test button) does not run the completion handler twice.
        /// </summary>
        private void downloadLauncherJsonStringAsync(String url)
        {
            if (launcherJsonStringDownloader != null)
            {
                // The handler is removed with a new delegate instance; delegate equality compares
                // target and method, so this detaches the one attached earlier.
                launcherJsonStringDownloader.DownloadStringCompleted -= new DownloadStringCompletedEventHandler(downloadLauncherJsonStringAsync_Completed);
                launcherJsonStringDownloader.Dispose();
            }
            launcherJsonStringDownloader = new WebClient();
            launcherJsonStringDownloader.DownloadStringCompleted += new DownloadStringCompletedEventHandler(downloadLauncherJsonStringAsync_Completed);
            launcherJsonStringDownloader.DownloadStringAsync(new System.Uri(url));
        }

        /// <summary>
        /// Posts one notification body to url. If another post is still in flight, the call returns
        /// without sending anything; the caller's list state is left as it was.
        /// </summary>
        private void downloadActionNotificationStringAsync(String url, String data, int downloadId)
        {

            // Main thread
            if (actionNotificationStringAsyncDownloaderState != 0)
            {
                // One WebClient cannot run two async operations at once, so overlapping requests
                // are dropped here.
                return;
            }

            // Init downloader
            if (actionNotificationStringAsyncDownloader == null)
            {
                actionNotificationStringAsyncDownloader = new WebClient();
                actionNotificationStringAsyncDownloader.UploadStringCompleted += new UploadStringCompletedEventHandler(downloadActionNotificationStringAsync_Completed);
            }

            // The id is stored before the async call starts so that the completion handler can
            // tell which notification the reply belongs to.
            actionNotificationStringAsyncDownloaderState = downloadId;
            // The body is "p=<urlencoded data>", so the server needs the form-urlencoded content
            // type to parse it.
            actionNotificationStringAsyncDownloader.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            actionNotificationStringAsyncDownloader.UploadStringAsync(new System.Uri(url), "POST", data);

        }

        /// <summary>
        /// Moves to the UI thread, then turns the upload result into a (downloadId, text, isError)
        /// call to actionNotificationResponseReceived. On cancellation it frees the in-flight slot
        /// and reports nothing.
        /// </summary>
        private void downloadActionNotificationStringAsync_Completed(object sender, UploadStringCompletedEventArgs e)
        {

            // Invoke to the main thread
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<object, UploadStringCompletedEventArgs>(downloadActionNotificationStringAsync_Completed), new object[] { sender, e });
                return;
            }

            // A cancelled post leaves its list entry in state 6; no response is processed for it.
            if (e.Cancelled)
            {
                actionNotificationStringAsyncDownloaderState = 0;
                return;
            }

            String json;

            // The id is read before the slot is cleared, because the response handler may post a
            // retry at once and store a new id.
            int downloadId = actionNotificationStringAsyncDownloaderState;
            actionNotificationStringAsyncDownloaderState = 0;

            Boolean isError = false;
            try
            {
                // Reading Result rethrows the operation's error when the upload failed. The
                // exception text then becomes the payload and isError is set.
                json = e.Result;
            }
            catch (Exception ex2)
            {
                isError = true;
                json = ex2.ToString();
            }
            // This runs on the UI thread, so the list changes and the follow-up post in the
            // response handler do not race with the other handlers.
            actionNotificationResponseReceived(downloadId, json, isError);
        }


        /// <summary>
        /// Starts the first network step of the update chain: the updater's own version JSON,
        /// handled by downloadLauncherUpdateJsonStringAsync_Completed.
        /// </summary>
        private void downloadLauncherUpdateJsonStringAsync(String url)
        {
            if (launcherUpdateJsonStringAsyncDownloader == null)
            {
                launcherUpdateJsonStringAsyncDownloader = new WebClient();
                launcherUpdateJsonStringAsyncDownloader.DownloadStringCompleted += new DownloadStringCompletedEventHandler(downloadLauncherUpdateJsonStringAsync_Completed);
            }
            // Headers.Add is called on the reused client for every request, not only when it is
            // created.
            launcherUpdateJsonStringAsyncDownloader.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            launcherUpdateJsonStringAsyncDownloader.DownloadStringAsync(new System.Uri(url));
        }

        /// <summary>
        /// Downloads the installer file to localFilePath, reporting progress and completion through
        /// the two handlers attached below.
        /// </summary>
        private void downloadLauncherUpdateInstaller(String url)
        {
            if (launcherUpdateInstallerDownloader != null)
            {
                // Both handlers are detached before disposal, so events from the old client cannot
                // reach this form after it is replaced.
                launcherUpdateInstallerDownloader.DownloadFileCompleted -= launcherUpdateInstallerDownload_Completed;
                launcherUpdateInstallerDownloader.DownloadProgressChanged -= launcherUpdateInstallerDownload_Progress;
                launcherUpdateInstallerDownloader.Dispose();
            }

            launcherUpdateInstallerDownloader = new WebClientEx();
            launcherUpdateInstallerDownloader.DownloadFileCompleted += launcherUpdateInstallerDownload_Completed;
            launcherUpdateInstallerDownloader.DownloadProgressChanged += launcherUpdateInstallerDownload_Progress;
            // localFilePath must already be set by updateLauncherUpdate; the file is written there
            // and started later.
            launcherUpdateInstallerDownloader.DownloadFileAsync(new System.Uri(url), localFilePath);
        }

        /// <summary>
        /// Installer progress on the UI thread. Example: 5,242,880 of 20,971,520 bytes gives
        /// (5,242,880 * 100) / 20,971,520 = 25 percent. When the server sends no length,
        /// TotalBytesToReceive is -1, the result is negative and changeProgressBar clamps it to 0.
        /// </summary>
        private void launcherUpdateInstallerDownload_Progress(object sender, DownloadProgressChangedEventArgs e)
        {

            // Invoke to the main thread
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<object, DownloadProgressChangedEventArgs>(launcherUpdateInstallerDownload_Progress), new object[] { sender, e });
                return;
            }

            // The rate is computed from the previous totalDownloadedBytes; the new absolute count
            // is stored on the next line.
            calculateDownloadRate(e.TotalBytesToReceive);

            totalDownloadedBytes = e.BytesReceived;

            int downloadProgress;
            // Integer arithmetic on long values: the multiplication by 100 comes before the
            // division so that percentages below 1 are not lost to truncation.
            downloadProgress = (int)(e.BytesReceived * 100 / e.TotalBytesToReceive);

            changeProgressBar(downloadProgress);

            // If 200 millisecond passed since last UI Update then force update
            if (lastUIForcedUpdate.AddMilliseconds(200) <= DateTime.Now)
            {
                // Refresh repaints at once, and DoEvents lets queued input and paint messages run
                // between progress events, at most every 200 ms.
                lastUIForcedUpdate = DateTime.Now;
                downloadProgressBar.Refresh();
                lblDownloadSpeed.Refresh();


                Application.DoEvents();
            }
        }

        /// <summary>
        /// Final step of the installer download. On failure it shows the raw error text, then a
        /// localized dialog, and then exits the process. On success it fills the bar and hands over
        /// to executeLauncherUpdateInstaller.
        /// </summary>
        private void launcherUpdateInstallerDownloaded(Boolean isError, String errorText)
        {

            if (isError)
            {
                // The raw error text appears in the status label just before the modal dialog
                // covers it.
                showMessage(errorText);
                showMessageAndCloseUpdater(launcherUpdate.lang.StringResources.errorDownloadingInstaller +
                    launcherUpdate.lang.StringResources.checkConnectionAndRetry +
                    " " + getContactSupportString(), launcherUpdate.lang.StringResources.downloadError);
                return;
            }
            // changeProgressBar sleeps 500 ms at 100 percent before the installer is started.
            changeProgressBar(100);
            lastUIForcedUpdate = DateTime.Now;
            downloadProgressBar.Refresh();
            executeLauncherUpdateInstaller();
        }

        /// <summary>
        /// Turns a cancelled download into the localized downloadError text and a failed one into
        /// the exception text, then calls launcherUpdateInstallerDownloaded.
        /// </summary>
        private void launcherUpdateInstallerDownload_Completed(object sender, AsyncCompletedEventArgs e)
        {

            // Invoke to the main thread
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<object, AsyncCompletedEventArgs>(launcherUpdateInstallerDownload_Completed), new object[] { sender, e });
                return;
            }

            String strError = "";
            Boolean isError = false;

            // Clears the notification-in-flight marker, as the update-JSON completion handler also
            // does.
            actionNotificationStringAsyncDownloaderState = 0;


            // Is Cancelled
            if (e.Cancelled)
            {
                isError = true;
                strError = launcherUpdate.lang.StringResources.downloadError;
            }
            else if (e.Error != null)
            {
                isError = true;
                strError = e.Error.ToString();
            }
            // Called with isError false and an empty text when the download succeeded.
            launcherUpdateInstallerDownloaded(isError, strError);
        }

        /// <summary>
        /// Completion of the updater version JSON: cancellation gives the localized jsonError text,
        /// failure gives the exception text, and success gives the response body. All three go to
        /// launcherUpdateJsonReceived.
        /// </summary>
        private void downloadLauncherUpdateJsonStringAsync_Completed(object sender, DownloadStringCompletedEventArgs e)
        {
            // Invoke to the main thread
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<object, DownloadStringCompletedEventArgs>(downloadLauncherUpdateJsonStringAsync_Completed), new object[] { sender, e });
                return;
            }

            // Clears the notification slot before the reply is processed, so a following launch
            // does not wait on it.
            actionNotificationStringAsyncDownloaderState = 0;
            String jsonLauncher;
            Boolean isError = false;

            // Is Cancelled
            if (e.Cancelled)
            {
                isError = true;
                jsonLauncher = launcherUpdate.lang.StringResources.jsonError;
            }
            else if (e.Error != null)
            {
                isError = true;
                jsonLauncher = e.Error.ToString();
            }
            else
            {
                jsonLauncher = "";
                try
                {
                    jsonLauncher = e.Result;
                }
                catch (Exception ex2)
                {
                    isError = true;
                    jsonLauncher = ex2.ToString();
                }
            }
            // Runs on the UI thread, so launcherUpdateJsonReceived can update controls directly.
            launcherUpdateJsonReceived(jsonLauncher, isError);
        }

        /// <summary>
        /// Produces the OS label used in notifications as "&lt;name&gt;,&lt;service pack&gt;".
        /// Major 6 with minor 1, 2 or 3 maps to the Windows 7, 8 and 8.1 labels; major 10 with
        /// minor 0 is split by build number; anything else is "WinNew".
        /// </summary>
        public String getOsVersionReportCompatible()
        {
            /*
            Win7|1=6.1.7600.0, 2=6.1.7601.0, no service pack
            Win8|1=6.2.9200.0, no service pack
            Win8.1|1=6.3.9600.0, no service pack
            Win10|1=10.0.10240.0 2=10.0.10586.0
            WinNew|3=10.0.*.*
            */
            OperatingSystem os = Environment.OSVersion;
            // Example: version 10.0.17763 gives name "Win10_RS5", and version 6.1.7601 with
            // Service Pack 1 gives "Win7,Service Pack 1".
            int major = os.Version.Major;
            int minor = os.Version.Minor;
            int build = os.Version.Build;
            string name = "";
            if ((major == 6) && (minor == 1))
                name = "Win7";
            else if ((major == 6) && (minor == 2))
                name = "Win8";
            else if ((major == 6) && (minor == 3))
                name = "Win8.1";
            else if ((major == 10) && (minor == 0))
            {
                // Only the listed build numbers get their own labels; any other build of 10.0
                // falls into the default branch and reports plain "Win10".
                switch (build)
                {
                    case 10240:
                        name = "Win10";
                        break;
                    case 10586:
                        name = "Win10_th2";
                        break;
                    case 14393:
                        name = "Win10_RS1";
                        break;
                    case 15063:
                        name = "Win10_RS2";
                        break;
                    case 16299:
                        name = "Win10_RS3";
                        break;
                    case 17134:
                        name = "Win10_RS4";
                        break;
                    case 17763:
                        name = "Win10_RS5";
                        break;
                    case 18362:
                        name = "Win10_19H1";
                        break;
                    // Builds not listed above, including newer ones, report the same label as
                    // build 10240.
                    default:
                        name = "Win10";
                        break;
                }
            }
            else
                name = "WinNew";
            // The service pack text is appended after a comma even when the OS reports none.
            return name + "," + os.ServicePack;
        }

        /// <summary>
        /// Shows a modal box and then ends the process through closeUpdater. Code written after a
        /// call to this method does not run.
        /// </summary>
        private void showMessageAndCloseUpdater(string text, string title)
        {
            MessageBox.Show(text, title, MessageBoxButtons.OK);
            // Environment.Exit ends the process immediately, so this method never returns to its
            // caller.
            closeUpdater();
        }

        /// <summary>
        /// Builds the remote and local locations of the new installer from one file name. Example:
        /// file "setup.exe" with the executable in C:\App gives launcherUpdateUrl + "setup.exe" as
        /// the source and C:\App\setup.exe as the destination.
        /// </summary>
        private void updateLauncherUpdate(String file)
        {
            string webUrl;
            webUrl = launcherUpdateUrl + file;
            localFilePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // GetDirectoryName returns the folder without a trailing separator except at a drive
            // root, so one backslash is added only when it is missing.
            if (localFilePath.Substring(localFilePath.Length - 1, 1) != @"\")
            {
                localFilePath = localFilePath + @"\";
            }
            localFilePath = localFilePath + file;
            showMessage(launcherUpdate.lang.StringResources.newVersionFound);
            downloadLauncherUpdateInstaller(webUrl);
        }

        /// <summary>
        /// Chooses between continuing to the launcher JSON and replacing the updater itself, by
        /// comparing the "version" field with the running assembly version.
        /// </summary>
        private void launcherUpdateJsonReceived(String json, Boolean isError)
        {
            String actualVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (isError)
            {
                showMessageAndCloseUpdater(launcherUpdate.lang.StringResources.jsonError +
                    launcherUpdate.lang.StringResources.checkConnectionAndRetry +
                    getContactSupportString(), launcherUpdate.lang.StringResources.downloadError);
            }

            // After the error dialog above, Environment.Exit has ended the process, so parsing
            // here runs only on a reply that was received without error.
            try
            {
                LauncherUpdateJsonClass launcherUpdateVersion = JsonConvert.DeserializeObject<LauncherUpdateJsonClass>(json);
                // An equal version moves on to the launcher JSON; any other value, older or newer,
                // downloads the installer named by the file field.
                if (launcherUpdateVersion.version == actualVersion)
                {
                    downloadLauncherJson();
                }
                else
                {
                    updateLauncherUpdate(launcherUpdateVersion.file);
                }
            }
            catch
            {
                showMessageAndCloseUpdater(launcherUpdate.lang.StringResources.jsonParsingError +
                    launcherUpdate.lang.StringResources.checkConnectionAndRetry +
                    getContactSupportString(), launcherUpdate.lang.StringResources.downloadError);
            }
        }

        /// <summary>
        /// Handles one notification reply. The entry is found by its started state (6), not by
        /// downloadId. Failures are retried with the same data until errorCount reaches 3; a
        /// failure after that, or a success, removes the entry and posts the next pending one.
        /// </summary>
        private void actionNotificationResponseReceived(int downloadId, String response, Boolean isError)
        {

            // Check If response is still in list
            ActionNotificationClass actionNot = actionNotificationList.FirstOrDefault(x => x.state == 6);
            // No started entry means nothing is waiting on this reply, so the queue simply moves
            // on.
            if (actionNot == null)
            {
                sendPendingActionNotification();
                return;
            }

            if (isError)
            {
                // Retry
                if (actionNot.errorCount >= 3)
                {
                    // Trace: a failure at count 0 sets 1 and retries, then 2, then 3; the next
                    // failure finds 3 and drops the entry. That is four attempts in all.
                    actionNotificationList.Remove(actionNot);
                    sendPendingActionNotification();
                }
                else
                {
                    // The retry keeps state 6 and reuses the same id, so
                    // sendPendingActionNotification does not start another entry in the meantime.
                    actionNot.errorCount++;

                    // The data is encrypted again for each attempt; with a fixed key and IV the
                    // ciphertext comes out the same each time.
                    string encData = encodeLauncherInfoString(actionNot.data);
                    this.downloadActionNotificationStringAsync(launcherInfoUrl, "p=" + encData, actionNot.id);
                }
            }
            else
            {
                // Finished success
                actionNotificationList.Remove(actionNot);
                sendPendingActionNotification();
            }

        }

        /// <summary>
        /// Appends a pending entry with an id one above the current maximum, or 1 when the list is
        /// empty.
        /// </summary>
        private void addActionNotificationToList(String Data)
        {
            int actionNotificationId;
            if (actionNotificationList.Count == 0)
            {
                actionNotificationId = 1;
            }
            else
            {
                // Ids come from the entries still in the list, so they can repeat. Example: after
                // entries 1 and 2 are both removed, the next entry gets id 1 again.
                actionNotificationId = actionNotificationList.Max(x => x.id) + 1;
            }

            ActionNotificationClass actionNotification = new ActionNotificationClass();
            actionNotification.id = actionNotificationId;
            // State codes used by this queue: 5 is pending and 6 is started (posted). Entries are
            // removed when they finish.
            actionNotification.state = 5; // Pending
            actionNotification.data = Data;
            actionNotification.errorCount = 0;
            actionNotificationList.Add(actionNotification);
        }
        /// <summary>
        /// Serializes notification posts: it does nothing while an entry is started, and otherwise
        /// starts the oldest pending entry. List order is insertion order, so entries go out first
        /// in, first out.
        /// </summary>
        private void sendPendingActionNotification()
        {
            // Check if there are Started actions
            if (actionNotificationList.Count(item => item.state == 6) > 0)
            {
                // Only one entry may be in state 6 at a time, which matches the single shared
                // WebClient.
                return;
            }

            // Check Pending actions
            ActionNotificationClass pendingAction = actionNotificationList.FirstOrDefault(item => item.state == 5);
            // An empty queue, or one with only started entries, leaves nothing to send.
            if (pendingAction == null)
            {
                // No pending Actions
                return;
            }

            // Send first pending Action
            pendingAction.state = 6; //Started
            // The entry is marked started before the post is requested; the response handler finds
            // it again by that state.
            string encData = encodeLauncherInfoString(pendingAction.data);
            this.downloadActionNotificationStringAsync(launcherInfoUrl, "p=" + encData, pendingAction.id);
        }

        /// <summary>
        /// Encrypts the text and then URL-encodes it, because Base64 output can contain '+', '/'
        /// and '=', which would be changed or split when the form body is parsed.
        /// </summary>
        private String encodeLauncherInfoString(String Data)
        {
            // The key and IV arguments go through the padding and truncation rules in encrypt.
            return HttpUtility.UrlEncode(encrypt(Data, "ENCRYPTION_KEY_PLACEHOLDER", "IV_PLACEHOLDER"));
        }

        /// <summary>
        /// Adds a notification and immediately tries to send it. If another post is running, it
        /// waits in the queue until that post finishes.
        /// </summary>
        private void createActionNotification(string Data)
        {
            addActionNotificationToList(Data);
            sendPendingActionNotification();
        }

        /// <summary>
        /// AES-256 in CBC mode with PKCS7 padding, returning Base64 ciphertext. Any exception is
        /// caught and its message is returned in place of ciphertext, and that message is then sent
        /// like a normal result.
        /// </summary>
        private string encrypt(string clearText, string secretKey, string initVector)
        {
            try
            {
                // KeySize 256 requires the 32-byte key that is built below, and the 128-bit block
                // size sets the 16-byte IV.
                var aesAlg = new AesCryptoServiceProvider
                {
                    KeySize = 256,
                    BlockSize = 128,
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7
                };


                // The plaintext is encoded as UTF-8, so non-ASCII characters take more than one
                // byte each.
                byte[] toEncryptArray = Encoding.UTF8.GetBytes(clearText);
                // PadRight counts characters, not bytes. Example: a 10-character ASCII key gets 22
                // NUL characters and becomes 32 bytes, while a 40-character key stays 40 bytes and
                // is cut to its first 32 below.
                byte[] key = Encoding.UTF8.GetBytes(secretKey.PadRight(32, '\0'));
                if (key.Length > 32)
                {
                    byte[] key2 = new byte[32];
                    Buffer.BlockCopy(key, 0, key2, 0, 32);
                    key = key2;
                }
                // The IV follows the same rule with a width of 16: shorter values are padded with
                // NUL characters and longer byte arrays keep their first 16 bytes.
                byte[] iv = Encoding.UTF8.GetBytes(initVector.PadRight(16, '\0'));
                if (iv.Length > 16)
                {
                    byte[] IV2 = new byte[16];
                    Buffer.BlockCopy(iv, 0, IV2, 0, 16);
                    iv = IV2;
                }

                aesAlg.Key = key;
                aesAlg.IV = iv;

                // PKCS7 always adds padding. Example: 20 plaintext bytes become 32 ciphertext
                // bytes, which encode to 44 Base64 characters.
                ICryptoTransform crypto = aesAlg.CreateEncryptor();
                byte[] resultArray = crypto.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                // Base64 keeps the binary ciphertext as plain text for the form field.
                return Convert.ToBase64String(resultArray);
            }
            catch (Exception ee)
            {
                // An exception message comes back in the same string slot as ciphertext, and the
                // callers do not tell the two apart.
                return ee.Message;
            }
        }
        /// <summary>
        /// Rebuilds the command line from argv, without element 0 (the executable path). Each
        /// argument has a fixed scheme prefix with trailing space and all double quotes removed,
        /// and the results are joined with single spaces. Example: [exe, "/token", "abc"] gives
        /// "/token abc".
        /// </summary>
        private string getCommandLineArguments()
        {
            String[] Args = Environment.GetCommandLineArgs();
            String output = "";
            if (Args == null)
            {
                return "";
            }
            // Starting at 1 skips the program path that GetCommandLineArgs puts first.
            for (int Count = 1; Count < Args.Count(); Count++)
            {
                // The prefix is removed only when it is followed by a space exactly as written;
                // other forms of the prefix stay in the text.
                String strFileName = Args[Count].Replace("garnoro:// ", "");
                strFileName = strFileName.Replace("\"", "");
                if (output != "")
                {
                    output = output + " ";
                }
                output += strFileName;
            }
            // Returns an empty string when there are no arguments; parseArguments and the pipe
            // forwarding both treat that as "nothing to do".
            return output;
        }

        /// <summary>
        /// Lets a launch wait for the notification in flight, capped at 3 seconds from
        /// initialDateTime. It returns true once the cap has passed or the slot is free.
        /// </summary>
        private bool executionReady(DateTime initialDateTime)
        {
            // Completes 3 seconds no matter what!
            if (DateTime.Now >= initialDateTime.AddSeconds(3))
            {
                // The time cap is checked first, so a post that never completes cannot block the
                // launch for more than about 3 seconds.
                return true;
            }

            // Actions are not completed
            if (actionNotificationStringAsyncDownloaderState != 0)
            {
                // Nonzero means a notification POST has not completed yet.
                return false;
            }

            // Actions completed
            return true;
        }

        /// <summary>
        /// Shows the status, pauses, starts the downloaded installer, pauses again and then ends
        /// this process.
        /// </summary>
        private void executeLauncherUpdateInstaller()
        {
            showMessage(launcherUpdate.lang.StringResources.executingInstaller);
            Application.DoEvents();
            Thread.Sleep(500);
            // Process.Start on a file path uses the shell, so the installer runs as a separate
            // process that outlives this one.
            Process.Start(localFilePath);
            Thread.Sleep(500);
            // Environment.Exit follows, so nothing after this call runs.
            closeUpdater();
        }

        /// <summary>
        /// Starts the installed launcher and then exits. It first pumps messages while
        /// executionReady is false, so queued notification completions can run. With a null
        /// gameJson it shows a message, waits 5 seconds and exits without launching anything.
        /// </summary>
        private void executeLauncher(GameJsonClass gameJson)
        {

            DateTime timeInit = DateTime.Now;
            // Thread.Sleep blocks the UI thread, so DoEvents is what lets the UI-thread completion
            // handlers run between the 200 ms checks.
            while (!executionReady(timeInit))
            {
                Thread.Sleep(200);
                Application.DoEvents();
            }


            if (gameJson != null)
            {
                // release_exe uses forward slashes; they become backslashes and one leading
                // backslash is dropped. Example: "/bin/launcher.exe" becomes "bin\launcher.exe",
                // which is then appended to folderInstallerGame.
                String strFileName = gameJson.release_exe.Replace(@"/", @"\");
                if (strFileName.Substring(0, 1) == @"\")
                {
                    strFileName = strFileName.Substring(1);
                }

                showMessage(launcherUpdate.lang.StringResources.noUpdatesFound);
                Application.DoEvents();
                Thread.Sleep(500);

                // launcher parameters
                string commandLineArguments = getCommandLineArguments();
                // folderInstallerGame must already be set by launcherJsonReceived. The arguments
                // this updater received are passed on to the launcher unchanged.
                Process.Start(folderInstallerGame + strFileName, commandLineArguments);

            }
            else
            {
                // Reached when no launcher record could be read; the message stays up for 5
                // seconds before the exit.
                showMessage(launcherUpdate.lang.StringResources.jsonNotFound);
                //Wait 5 secconds
                Thread.Sleep(5000);
            }
            // Runs on both branches, so this method never returns to its caller.
            closeUpdater();
        }

        /// <summary>
        /// Reports whether any process with the launcher's image name is running.
        /// </summary>
        private Boolean isLauncherExecuted(string launcherExeName)
        {
            // GetProcessesByName expects the name without folder or extension. Example:
            // "bin\launcher.exe" becomes "launcher".
            launcherExeName = Path.GetFileNameWithoutExtension(launcherExeName);

            if (Process.GetProcessesByName(launcherExeName).Length <= 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// True when the current Windows identity is in the local Administrators role;
        /// FormUpdater_Load exits when it is false.
        /// </summary>
        private Boolean checkAdminRights()
        {
            Boolean isAdmin;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // IsInRole reflects the token the process actually runs with, so a non-elevated
                // process of an admin account gets false.
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            return isAdmin;
        }

        /// <summary>
        /// Brings an already running launcher forward. It asks the launcher through the pipe to
        /// show itself, then minimizes and restores its main window. If either step throws, every
        /// copy is killed and a fresh one is started.
        /// </summary>
        private void showLauncher(string launcherExeName, GameJsonClass installedGameJson)
        {
            launcherExeName = Path.GetFileNameWithoutExtension(launcherExeName);
            Process launcherProcess = Process.GetProcessesByName(launcherExeName).FirstOrDefault();
            if (launcherProcess != null)
            {
                try
                {
                    // The pipe message goes first; if the pipe call throws, the window calls are
                    // skipped and the catch restarts the launcher.
                    sendShowLauncher();
                    // Minimizing and then restoring makes the window active again even when it was
                    // already visible behind other windows.
                    ShowWindow(launcherProcess.MainWindowHandle, SW_MINIMIZE);
                    ShowWindow(launcherProcess.MainWindowHandle, SW_RESTORE);
                }
                catch (Exception e)
                {
                    // The restart goes through executeLauncher, which exits the process when it is
                    // done.
                    killLauncher(launcherExeName);
                    executeLauncher(installedGameJson);
                }

            }
        }

        /// <summary>
        /// Kills every running process with the launcher's image name, not only the first one
        /// found.
        /// </summary>
        private void killLauncher(string launcherExeName)
        {
            launcherExeName = Path.GetFileNameWithoutExtension(launcherExeName);
            Process[] launcher = Process.GetProcessesByName(launcherExeName);
            for (int i = 0; i < launcher.Count(); i++)
            {
                launcher[i].Kill();
            }
        }

        /// <summary>
        /// Compares the free space of the drive holding installDirectory with requiredSpace. On
        /// shortage it returns false and writes the missing amount to additionalSpace. Example:
        /// 5,000,000,000 required with 3,000,000,000 free gives false and 2,000,000,000.
        /// </summary>
        private Boolean checkDiskSpace(string installDirectory, double requiredSpace, ref double additionalSpace)
        {
            // FileInfo is used only to reach the path's root, such as "C:\", which DriveInfo
            // needs.
            FileInfo info = new FileInfo(installDirectory);
            DriveInfo drive = new DriveInfo(info.Directory.Root.FullName);

            if (drive.AvailableFreeSpace < requiredSpace)
            {
                // additionalSpace is left unchanged when there is enough room.
                additionalSpace = requiredSpace - drive.AvailableFreeSpace;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A file counts as changed when its size or its lastmod value differs between the
        /// installed and the new release entry.
        /// </summary>
        private Boolean isFileToUpdate(GameJsonClass.ReleaseFile rfInstalled, GameJsonClass.ReleaseFile rfNewVersion)
        {
            if (rfInstalled.size != rfNewVersion.size || rfInstalled.lastmod != rfNewVersion.lastmod)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts migration of the local database when its stored format version differs from
        /// currentJsonVersion. A database without a dbJsonVersion row returns null, which also
        /// differs.
        /// </summary>
        private void checkAndUpdateDatabaseJsonVersion()
        {
            // Each config read opens and closes the LiteDB file.
            String jsonVersionInDatabase = database_GetConfigParam(@"dbJsonVersion");
            if (jsonVersionInDatabase != currentJsonVersion)
            {
                // DB need to be update
                updateDatabaseJsonFormat(jsonVersionInDatabase);
            }
        }

        /// <summary>
        /// Looks up one row of the configParams collection by name and returns its value, or null
        /// when no such row exists.
        /// </summary>
        private string database_GetConfigParam(String name)
        {
            using (LiteDatabase litedb = new LiteDatabase(dbFile))
            {
                ConfigParamsClass configParams = null;

                String value = null;

                // FindOne returns the first matching row, or null when none matches.
                configParams = litedb.GetCollection<ConfigParamsClass>("configParams")
                    .FindOne(item => item.name == name);

                if (configParams != null)
                {
                    value = configParams.value;
                }
                else
                {
                    litedb.Dispose();
                    return null;
                }

                litedb.Dispose();
                return value;
            }
        }

        /// <summary>
        /// Writes a named config value: it updates the existing row with that name, or inserts a
        /// new one.
        /// </summary>
        private void database_SetConfigParam(String name, String value)
        {
            using (LiteDatabase litedb = new LiteDatabase(dbFile))
            {
                var confs = litedb.GetCollection<ConfigParamsClass>("configParams");

                // The row is found once for the existence test and again to load it, both by name.
                if (confs.Exists(item => item.name == name))
                {
                    ConfigParamsClass currentConfigParams = confs.FindOne(item => item.name == name);
                    currentConfigParams.value = value;
                    confs.Update(currentConfigParams);
                }
                else
                {
                    ConfigParamsClass configParams = new ConfigParamsClass();
                    configParams.name = name;
                    configParams.value = value;
                    confs.Insert(configParams);
                }


                litedb.Dispose();
            }
        }

        /// <summary>
        /// Migrates the database to the current format. The live file is renamed to gamedata00.db,
        /// replacing any older copy, and then, only when the previous version is null, launcher
        /// records, config rows and installed-game records are read back and written into a new
        /// dbFile. For any other previous version the file is renamed and nothing is copied.
        /// </summary>
        private void updateDatabaseJsonFormat(String previousVersion)
        {
            // Moves previous DB to other filename and open it to get the content

            string jsonOld = Path.Combine(Path.GetDirectoryName(dbFile), "gamedata00.db");
            // The rename must finish before the reads below; on failure the catch shows a message
            // and exits the process.
            try
            {

                // File.Move fails when the target exists, so an old copy is deleted first.
                if (File.Exists(jsonOld))
                {
                    File.Delete(jsonOld);
                }
                // After the move dbFile no longer exists; the save methods below open it again,
                // and LiteDB creates a new file.
                File.Move(dbFile, jsonOld);
            }
            catch
            {
                // closeUpdater ends the process, so the copying below never runs against a file
                // that was not moved.
                showMessage(launcherUpdate.lang.StringResources.databaseUpdateError);
                closeUpdater();
            }

            // Only a database with no version row is treated as the legacy layout that
            // GameJsonClass00 describes.
            if (previousVersion == null)
            {
                // Database without version -> "1.0"
                using (LiteDatabase litedb = new LiteDatabase(jsonOld))
                {
                    #region LauncherJsonInfo
                    // Old launcher documents are read through the legacy class and converted one
                    // by one before being saved into the new file.
                    var LauncherJsonOldCollection = litedb.GetCollection<GameJsonClass00>("LauncherApp");

                    var LauncherJsonOld = LauncherJsonOldCollection.FindAll();

                    for (int i = 0; i < LauncherJsonOld.Count(); i++)
                    {
                        // Count() and ElementAt(i) on the FindAll result can each run the query
                        // again, so the old file is read repeatedly in this loop.
                        GameJsonClass launcherJsonUpdated = JsonConvertion.convertGameJson00ToCurrentVersion(LauncherJsonOld.ElementAt(i), currentJsonVersion);
                        database_SaveLauncherInfo(launcherJsonUpdated);
                    }
                    #endregion

                    #region ConfigParams
                    // Config rows are copied as they are, including any old dbJsonVersion value,
                    // which is overwritten just below.
                    var configParamsOldCollection = litedb.GetCollection<ConfigParamsClass>("configParams");
                    var configParamsOld = configParamsOldCollection.FindAll();

                    for (int i = 0; i < configParamsOld.Count(); i++)
                    {
                        ConfigParamsClass configParam = configParamsOld.ElementAt(i);
                        database_SetConfigParam(configParam.name, configParam.value);
                    }

                    // Writing the version last means the next start finds "1.0" and skips the
                    // migration.
                    database_SetConfigParam(@"dbJsonVersion", currentJsonVersion);

                    #endregion

                    #region gameDatabaseJson
                    // Installed-game records go through database_SaveGameJsonToDatabase, which by
                    // now finds the new dbFile created by the earlier saves.
                    var gameDataBaseJsonOldCollection = litedb.GetCollection<GameJsonClass00>("installedGames");
                    var gameDataBaseJsonOld = gameDataBaseJsonOldCollection.FindAll();

                    for (int i = 0; i < gameDataBaseJsonOld.Count(); i++)
                    {
                        GameJsonClass launcherJsonUpdated = JsonConvertion.convertGameJson00ToCurrentVersion(gameDataBaseJsonOld.ElementAt(i), currentJsonVersion);
                        database_SaveGameJsonToDatabase(launcherJsonUpdated);
                    }
                    #endregion

                }
            }
        }
        /// <summary>
        /// Upserts a game record into installedGames, but only when dbFile already exists. Indexes
        /// on game_id and last_played are added when the collection is empty.
        /// </summary>
        private void database_SaveGameJsonToDatabase(GameJsonClass gameJson)
        {
            bool saveInDB = true;
            // Without this check, opening LiteDatabase on a missing path would create a new empty
            // file.
            if (File.Exists(dbFile) == false)
            {
                saveInDB = false;
            }

            if (saveInDB)
            {
                using (LiteDatabase litedb = new LiteDatabase(dbFile))
                {
                    var installedGames = litedb.GetCollection<GameJsonClass>("installedGames");

                    // GameId field must have unique index
                    if (installedGames.Count() == 0)
                    {
                        // EnsureIndex only builds an index and leaves existing documents
                        // unchanged; here it runs when the collection has no documents yet.
                        installedGames.EnsureIndex(x => x.game_id);

                        installedGames.EnsureIndex(x => x.last_played);
                    }

                    // Upsert inserts or replaces the document based on its id.
                    installedGames.Upsert(gameJson);

                    if (File.Exists(dbFile) == false)
                    {
                        showMessage(launcherUpdate.lang.StringResources.dbNotCreated);
                    }
                }
            }
        }

        /// <summary>
        /// Writes each entry as five labelled lines (index from 0, source, target, lastmod, size)
        /// followed by a blank line; an existing file is overwritten.
        /// </summary>
        private void FilesListToFile(List<GameJsonClass.ReleaseFile> filesList, string fileName)
        {
            int i = 0;
            using (TextWriter tw = new StreamWriter(fileName))
            {
                filesList.ForEach(item =>
                {
                    tw.WriteLine("Element: " + i);
                    tw.WriteLine("From: " + item.from);
                    tw.WriteLine("To: " + item.to);
                    tw.WriteLine("Date: " + item.lastmod);
                    tw.WriteLine("Size: " + item.size);
                    tw.WriteLine("");
                    i++;
                }
                );
            }
        }

        /// <summary>
        /// Differential update. It collects the new or changed files, registers them with a fresh
        /// DownloadClass and stores the new release record in state 3 before starting. With no
        /// changed files it stores state 2 and launches at once.
        /// </summary>
        private void updateLauncher(GameJsonClass installedGameJson, GameJsonClass lastGameVersionJson)
        {
            Boolean saveFileList = false;
            List<GameJsonClass.ReleaseFile> releaseFilesToDownload = null;
            double totalBytesToDownload = 0;
            int filesCount;
            double bytesInFileList = 0;
            double skippedBytes = 0;

            // Updates launcher
            showMessage(launcherUpdate.lang.StringResources.newVersionFound);
            // big_file_part_size from the new release JSON is passed to the downloader together
            // with the worker count.
            downloader = new DownloadClass(downloadThreadsNumber, lastGameVersionJson.big_file_part_size);
            downloader.GameId = installedGameJson.game_id;

            releaseFilesToDownload = new List<GameJsonClass.ReleaseFile>();
            // As a side effect this deletes the outdated local copies of changed files, except
            // restricted or incremental ones, before any download begins.
            filesCount = getUpdateFilesList(lastGameVersionJson, installedGameJson, releaseFilesToDownload, ref totalBytesToDownload);

            downloader.DownloadDirectory = folderInstallerGame;
            // saveFileList is false here, so files are added with resume off.
            addFilesToDownloader(downloader, releaseFilesToDownload, saveFileList, ref bytesInFileList, ref skippedBytes);
            // Restricted files are left out of the queue, so their bytes come off the total.
            // Example: a 100 MB list that includes a 2 MB LiteDB.dll gives a 98 MB total for the
            // progress bar.
            downloader.TotalBytesToDownload = totalBytesToDownload - skippedBytes;

            releaseFilesToDownload = null;

            // filesCount includes restricted files, so a change that touches only those still
            // takes this branch and queues nothing.
            if (filesCount > 0)
            {

                // The new JSON does not know where the launcher is installed, so the stored folder
                // is carried over.
                lastGameVersionJson.install_directory = installedGameJson.install_directory;

                // State 3 is stored before the download, so an interrupted update is not read as
                // ready (2) on the next start and leads to a full reinstall.
                lastGameVersionJson.state = 3; // Updating
                database_SaveLauncherInfo(lastGameVersionJson);

                downloader.ResumableDownloadProgress +=
                    new EventHandler<DownloadProgressEventArgs>(this.OnDownloadProgress);

                downloader.ResumableDownloadCompleted +=
                    new EventHandler(this.OnDownloadCompleted);

                downloader.ResumableDownloadError +=
                new EventHandler<DownloadErrorEventArgs>(this.OnDownloadError);

                // DownloadType is read by OnDownloadCompleted to choose between the two completion
                // notifications.
                downloader.DownloadType = 1; // Update
                showMessage(launcherUpdate.lang.StringResources.updating);

                // Notification format: "EVENT|GAMEID=0|SEQID=<token> or
                // USERID=0|OS=<label>|EXEPLATFORM=<x64 or x86>".
                if (sequence != "")
                {
                    createActionNotification("UPDATE|GAMEID=0|SEQID=" + sequence + "|OS="
                        + getOsVersionReportCompatible() + "|EXEPLATFORM=" + GetExePlatform());
                }
                else
                {
                    createActionNotification("UPDATE|GAMEID=0|USERID=0|OS=" + getOsVersionReportCompatible() + "|EXEPLATFORM=" + GetExePlatform());
                }
                // The launcher is stored and read as game_id 0, and the downloader is tagged with
                // the same id.
                downloader.GameId = 0;

                // The download runs in the background; OnDownloadProgress, OnDownloadCompleted and
                // OnDownloadError continue the flow.
                downloader.comenzarDescarga();
            }
            else
            {
                // Dropping the downloader here means FormUpdater_FormClosed has nothing to cancel.
                downloader = null;
                showMessage(launcherUpdate.lang.StringResources.noFilesUpdated);
                lastGameVersionJson.install_directory = installedGameJson.install_directory;
                // The new release data is saved as ready (state 2) even though no file was
                // fetched.
                lastGameVersionJson.state = 2;
                database_SaveLauncherInfo(lastGameVersionJson);
                executeLauncher(lastGameVersionJson);
            }

        }

        /// <summary>
        /// Deletes the file when it exists and does nothing when it is missing.
        /// </summary>
        public void deleteFile(String file)
        {
            FileInfo fi = new FileInfo(file);
            if (fi.Exists)
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Asks the running launcher over the named-pipe client to close itself.
        /// </summary>
        private void sendCloseLauncher()
        {
            PipeMessagesClientClass.SendSingleMessageToServer("/close");
        }
        /// <summary>
        /// Asks the running launcher over the named-pipe client to show its window.
        /// </summary>
        private void sendShowLauncher()
        {
            PipeMessagesClientClass.SendSingleMessageToServer("/show");

        }
        /// <summary>
        /// Ends the process at once with exit code 0; the callers rely on execution stopping here.
        /// </summary>
        private void closeUpdater()
        {
            Environment.Exit(0);

        }

        /// <summary>
        /// Fills the support address into the localized contact text in place of its placeholder
        /// token.
        /// </summary>
        private String getContactSupportString()
        {
            return launcherUpdate.lang.StringResources.contactSupport.Replace("#SUPPORTURL#", "http://support.example");

        }

        /// <summary>
        /// Collapses runs of a separator character outside double quotes into one; quotes
        /// themselves are kept. Example with a space separator: a␣␣b␣"c␣␣d" becomes a␣b␣"c␣␣d".
        /// </summary>
        private String removeDoubledSeparators(String text, Char separator)
        {
            StringBuilder result = new StringBuilder("");
            Boolean insideQuoted = false;
            char lastChar;
            char charAct;
            // lastChar starts as a value different from the separator, so a separator at position
            // 0 is always kept.
            if (separator == '\0')
            {
                lastChar = System.Convert.ToChar(1);
            }
            else
            {
                lastChar = '\0';
            }

            // Each character is compared with the character before it in the input, so three
            // separators in a row also shrink to one.
            for (int i = 0; i < text.Length; i++)
            {
                Boolean add = true;
                charAct = text[i];
                // The quote toggle runs before the separator test, and every quote flips it, so an
                // unbalanced quote protects the rest of the text.
                if (charAct == '"')
                {
                    insideQuoted = !insideQuoted;
                }
                // Only a second or later consecutive separator is dropped; the first of each run
                // stays.
                if (!insideQuoted && (charAct == separator) && (lastChar == separator))
                {
                    add = false;
                }
                if (add)
                {
                    result.Append(charAct);
                }
                lastChar = charAct;
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the text before the first occurrence of the separator, or the whole text when
        /// the separator does not occur.
        /// </summary>
        private String getStringUntilSeparator(String text, Char separator)
        {
            int recordingArgument = text.IndexOf(separator);
            if (recordingArgument < 0)
            {
                return text;
            }
            else
            {
                return text.Substring(0, recordingArgument);
            }
        }

        /// <summary>
        /// Reads at most one switch from the start of the command line. "/showfiles" turns on the
        /// file label, and "/token &lt;value&gt;" stores the first word after it in sequence. Other
        /// switches and any later arguments are ignored.
        /// </summary>
        private void parseArguments(String commandLine)
        {
            char separator = ' ';
            String curArgument = "";
            // Repeated spaces are collapsed first, so "/token␣␣␣abc" still gives "abc" after the
            // switch has been removed.
            String text = removeDoubledSeparators(commandLine, ' ');
            text = text.Trim();
            if (text == "")
            {
                return;
            }
            // Text that does not start with '/' leaves curArgument empty and is ignored.
            if (text[0] == '/')
            {
                text = text.Substring(1);
                curArgument = getStringUntilSeparator(text, separator);
            }
            // The switch name is case-sensitive; "/ShowFiles" matches neither branch.
            if (curArgument != "")
            {
                // The text after the switch is trimmed, so the token value starts right after the
                // separating space.
                text = text.Substring(curArgument.Length).Trim();
                if (curArgument == "showfiles")
                {
                    showFiles = true;
                    lblFile.Visible = true;
                }
                else if (curArgument == "token")
                {
                    // getCommandLineArguments has already removed the quotes, so a quoted value
                    // that contains spaces is cut at its first space.
                    sequence = getStringUntilSeparator(text, separator).Trim();
                }
            }
        }


        /// <summary>
        /// Decides the launcher's fate from the release JSON. With no usable ready record it runs a
        /// full install; with the same release and a ready record it shows or starts the launcher;
        /// otherwise it closes any running copy and runs a differential update. Errors before
        /// parsing end the process, and later exceptions only show their message.
        /// </summary>
        private void launcherJsonReceived(String json, Boolean isError)
        {
            GameJsonClass installedGameJson = null;
            GameJsonClass gameJson = null;

            List<GameJsonClass.ReleaseFile> releaseFilesToDownload = null;

            double releaseSize;
            double totalBytesToDownload = 0;
            double bytesInFileList = 0;
            double skippedBytes = 0;

            string strFileName;
            Boolean launcherExecuted = false;
            Boolean checkLauncher = false;

            int numRetries = 0;
            string compilationDate = "";

            // The handler is detached before any branch can start a new request, so a later reply
            // cannot arrive here twice.
            launcherJsonStringDownloader.DownloadStringCompleted -= downloadLauncherJsonStringAsync_Completed;

            // showMessageAndCloseUpdater exits, so the parsing below runs only when the reply
            // arrived without error.
            if (isError)
            {
                showMessage(json);
                showMessageAndCloseUpdater(launcherUpdate.lang.StringResources.downloadRequestError +
                    launcherUpdate.lang.StringResources.checkConnectionAndRetry +
                    " " + getContactSupportString(), launcherUpdate.lang.StringResources.downloadError);
            }
            try

            {
                // numRetries and compilationDate are filled by the converter and not used again in
                // this method.
                gameJson = JsonConvertion.convertJsonStringToClass(json, currentJsonVersion, ref numRetries, ref compilationDate);
            }
            catch (Exception ex)
            {
                launcherJsonStringDownloader = null;
                showMessageAndCloseUpdater(
                    launcherUpdate.lang.StringResources.jsonParsingError + ": " + ex.Message +
                    launcherUpdate.lang.StringResources.checkConnectionAndRetry +
                    " " + getContactSupportString(), "Incorrect version data");
                return;
            }


            try
            {
                // A null release leaves the form open with no message; a release without a game
                // section shows jsonNotFound.
                if (gameJson != null)
                {
                    if (gameJson.game != null)
                    {

                        // New g_launcher.exe file to run
                        strFileName = gameJson.release_exe.Replace(@"/", @"\");
                        // Same normalisation as in executeLauncher: forward slashes become
                        // backslashes and one leading backslash is dropped, giving a path relative
                        // to the updater folder.
                        if (strFileName.Substring(0, 1) == @"\")
                        {
                            strFileName = strFileName.Substring(1);
                        }

                        // Get  app path
                        folderInstallerGame = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                        // The trailing backslash is needed because file paths are appended to this
                        // folder by plain string concatenation.
                        if (folderInstallerGame.Substring(folderInstallerGame.Length - 1, 1) != @"\")
                        {
                            folderInstallerGame = folderInstallerGame + @"\";
                        }

                        // Get g_launcher.exe information from db
                        installedGameJson = database_GetLauncherInfo(0, 0);
                        // This downloader is used by the new-install branch; updateLauncher
                        // creates its own.
                        downloader = new DownloadClass(downloadThreadsNumber);
                        // Any state other than 2 (ready), such as 1 (installing) or 3 (updating),
                        // means an earlier run did not finish, so everything is downloaded again.
                        newInstallation = false;
                        if (installedGameJson == null)
                        {
                            newInstallation = true;
                        }
                        else if (installedGameJson.state != 2) // Ready
                        {
                            newInstallation = true;
                        }

                        // A new installation always installs into the updater's own folder,
                        // whatever folder the stored record names.
                        if (newInstallation) // New Installation
                        {
                            // Installation folder for the new version
                            // if has been updated from 1.0 version the g_launcher previous json will never match with the app path
                            gameJson.install_directory = folderInstallerGame;

                            //Check if theres space
                            releaseSize = System.Convert.ToDouble(gameJson.release_size);
                            // The check compares the full release_size with the free space,
                            // without subtracting files that may already be on disk.
                            double additionalSpace = 0;
                            if (!checkDiskSpace(folderInstallerGame, releaseSize, ref additionalSpace))
                            {

                                // The shortfall in bytes replaces the #EXTRA_HD_BYTES# token;
                                // closeUpdater then ends the process.
                                MessageBox.Show(launcherUpdate.lang.StringResources.notEnoughSpace.Replace(@"#EXTRA_HD_BYTES#", additionalSpace.ToString()), "Error", MessageBoxButtons.OK);
                                closeUpdater();
                            }

                            // The full file list includes the common files plus the shared and the
                            // OS-bitness-specific extra groups.
                            releaseFilesToDownload = new List<GameJsonClass.ReleaseFile>();
                            getNewInstallFilesList(gameJson, releaseFilesToDownload, ref totalBytesToDownload);

                            downloader.DownloadDirectory = folderInstallerGame;
                            // Restricted files are not queued, and their sizes come off the total
                            // on the next line.
                            addFilesToDownloader(downloader, releaseFilesToDownload, false, ref bytesInFileList, ref skippedBytes);

                            downloader.TotalBytesToDownload = totalBytesToDownload - skippedBytes;
                            releaseFilesToDownload = null;

                            // State 1 is stored before downloading, so if the run stops, the next
                            // start sees a state other than 2 and reinstalls.
                            gameJson.state = 1; // Installing
                            gameJson.install_directory = folderInstallerGame;
                            database_SaveLauncherInfo(gameJson);

                            // The notification is queued before the download starts; its post runs
                            // alongside the download.
                            if (sequence != "")
                            {
                                createActionNotification("NEWINSTALLATION|GAMEID=0|SEQID=" + sequence + "|OS="
                                    + getOsVersionReportCompatible() + "|EXEPLATFORM=" + GetExePlatform());
                            }
                            else
                            {
                                createActionNotification("NEWINSTALLATION|GAMEID=0|USERID=0|OS="
                                    + getOsVersionReportCompatible() + "|EXEPLATFORM=" + GetExePlatform());
                            }

                            // The handlers are attached before comenzarDescarga, so no early event
                            // is missed.
                            downloader.ResumableDownloadProgress +=
                                new EventHandler<DownloadProgressEventArgs>(this.OnDownloadProgress);

                            downloader.ResumableDownloadCompleted +=
                                new EventHandler(this.OnDownloadCompleted);

                            downloader.ResumableDownloadError +=
                            new EventHandler<DownloadErrorEventArgs>(this.OnDownloadError);

                            showMessage(launcherUpdate.lang.StringResources.installing);
                            // DownloadType 0 makes OnDownloadCompleted send the
                            // NEWINSTALLATIONCOMPLETED notification.
                            downloader.DownloadType = 0; // New installation
                            downloader.GameId = 0;
                            downloader.comenzarDescarga();

                        }
                        else
                        {
                            // No download is needed only when the release matches the stored one
                            // and the stored record is ready.
                            if ((gameJson.release == installedGameJson.release) && (installedGameJson.state == 2))
                            {
                                // A running launcher is brought forward and the arguments are
                                // passed to it instead of starting a second copy.
                                if (isLauncherExecuted(strFileName))
                                {
                                    // If showLauncher has to restart the launcher, it goes through
                                    // executeLauncher, which exits, so the lines below do not run
                                    // in that case.
                                    showLauncher(strFileName, installedGameJson);
                                    try
                                    {
                                        // Arguments, for example a token, are forwarded over the
                                        // pipe only when there are any.
                                        string commandLineArguments = getCommandLineArguments();
                                        if (commandLineArguments != "")
                                        {
                                            PipeMessagesClientClass.SendSingleMessageToServer(commandLineArguments);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        showMessage("Inter process communication error (3)" + ex.Message);
                                        //Solo pasaría en caso de estar suspendido el proceso, en lugar estar minimizado.
                                        killLauncher(strFileName);
                                        // The restart path leaves the process through
                                        // executeLauncher.
                                        executeLauncher(installedGameJson);
                                    }
                                    // Reached after a successful show-and-forward; the updater's
                                    // work is done.
                                    closeUpdater();
                                }

                                else
                                {
                                    // Nothing running: start the installed launcher, which waits
                                    // briefly for notifications and then exits.
                                    executeLauncher(installedGameJson);
                                }
                            }
                            else // Need Update
                            {
                                // We give him 3 retries to wait the command to close the g_launcher and if not kill the process
                                // For launcher V1.0 we need to execute the launcher to close it
                                for (int retry = 0; retry < 3; retry++)
                                {
                                    // Up to three checks, 2 seconds apart. "/close" is sent on the
                                    // first hit. Trace: running at checks 0, 1 and 2 leaves
                                    // launcherExecuted false, so the process is killed. Running at
                                    // 0 and gone at 1 sets launcherExecuted and nothing is killed.
                                    if (isLauncherExecuted(strFileName))
                                    {
                                        checkLauncher = true;

                                        // "/close" is sent once; later passes only wait and add a
                                        // dot to the status text.
                                        if (retry == 0)
                                        {
                                            closingLauncher = true;
                                            sendCloseLauncher();
                                            showMessage(launcherUpdate.lang.StringResources.closingLauncher);
                                        }

                                        // One dot per pass shows the wait in the UI, and DoEvents
                                        // repaints it before the 2-second sleep.
                                        lblMessage.Text += ".";
                                        Application.DoEvents();
                                        Thread.Sleep(2000);
                                    }
                                    else
                                    {
                                        // Gone at the first check means it was never running; gone
                                        // later means it closed after the request.
                                        if (retry > 0)
                                        {
                                            launcherExecuted = true;
                                        }
                                        // Setting retry to 3 ends the for loop after this pass.
                                        retry = 3;
                                    }
                                }
                                // Kills the launcher only when it was seen running and still had
                                // not closed after all three checks.
                                if ((!launcherExecuted) && (checkLauncher))
                                {
                                    killLauncher(strFileName);
                                }
                                // The close wait is over once this point is reached, whichever way
                                // it ended.
                                closingLauncher = false;
                                if (checkLauncher)
                                {
                                    showMessage(launcherUpdate.lang.StringResources.launcherClosed);
                                    Thread.Sleep(1000);
                                }
                                // The stored record supplies the install folder and the old file
                                // list; gameJson is the target release.
                                updateLauncher(installedGameJson, gameJson);
                            }

                        }



                    }
                    else
                    {
                        // The JSON was parsed but has no game section, so nothing is installed or
                        // launched and the form stays open.
                        showMessage(launcherUpdate.lang.StringResources.jsonNotFound);
                    }
                }
            }
            catch (Exception exc)
            {
                // The exception message is shown in the status label and the form stays open
                // without exiting.
                showMessage(exc.Message);
                gameJson = null;
            }
            // Cleared after every outcome that did not exit; the next request creates a new
            // client.
            launcherJsonStringDownloader = null;
        }

        /// <summary>
        /// Completion of the launcher JSON on the UI thread. Cancellation gives the jsonError text,
        /// failure gives the exception text, and success gives the body; all go to
        /// launcherJsonReceived.
        /// </summary>
        private void downloadLauncherJsonStringAsync_Completed(object sender, DownloadStringCompletedEventArgs e)
        {
            // Invoke to the main thread
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<object, DownloadStringCompletedEventArgs>(downloadLauncherJsonStringAsync_Completed), new object[] { sender, e });
                return;
            }


            string jsonLauncher = "";
            Boolean isError = false;
            if (e.Cancelled)
            {
                // The error test that follows is a separate if, so when Error is also set its text
                // replaces this one.
                isError = true;
                jsonLauncher = launcherUpdate.lang.StringResources.jsonError;
            }
            if (e.Error != null)
            {
                // WebClient reports the failure in Error; its full ToString, with stack trace,
                // becomes the message text.
                isError = true;
                jsonLauncher = e.Error.ToString();
            }
            else
            {
                try
                {
                    // Reading Result rethrows a stored error, which is caught and reported like
                    // any other failure.
                    jsonLauncher = e.Result;
                }
                catch (Exception exc)
                {
                    isError = true;
                    jsonLauncher = exc.ToString();
                }
            }
            // launcherJsonReceived runs the rest of the install, update or launch chain from this
            // UI-thread call.
            launcherJsonReceived(jsonLauncher, isError);
        }

        /// <summary>
        /// Reports the bitness of the operating system, not of this process, so a 32-bit process on
        /// 64-bit Windows still reports "x64".
        /// </summary>
        private string GetExePlatform()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                return "x64";
            }
            else
            {
                return "x86";
            }
        }

        /// <summary>
        /// Full OSVersion text followed by the OS bitness.
        /// </summary>
        private string GetOSVersion()
        {
            string osVersion = Environment.OSVersion.ToString();
            if (Environment.Is64BitOperatingSystem)
            {
                osVersion += " x64";
            }
            else
            {
                osVersion += " x86";
            }
            return osVersion;
        }

        /// <summary>
        /// Formats progress as "done MB / total MB (speed MB/s)" with one decimal place and the
        /// current culture's separators. Example: 52,428,800 of 104,857,600 bytes at 1,572,864 B/s
        /// gives "50.0 MB / 100.0 MB (1.5 MB/s)" in en-US.
        /// </summary>
        private String generateDownloadSpeedString(double downloadedBytes, double totalBytesToDownload, double bytesPerSecond)
        {
            double downloadedMbytes, totalMBytesToDownload, bytesPerSecondMByte;
            // Binary megabytes: 1 MB here is 1,048,576 bytes.
            const double MBYTE = 1024.0 * 1024.0;

            downloadedMbytes = downloadedBytes / MBYTE;
            totalMBytesToDownload = totalBytesToDownload / MBYTE;
            bytesPerSecondMByte = bytesPerSecond / MBYTE;

            // "N1" adds group separators too, so 1,234.5 MB shows as "1,234.5" in en-US and as
            // "1.234,5" in es-ES.
            return downloadedMbytes.ToString("N1") + " MB" +
                " / " + totalMBytesToDownload.ToString("N1") + " MB" +
                " (" + bytesPerSecondMByte.ToString("N1") + " MB/s)";

        }

        /// <summary>
        /// Check If we are in the new second and calculate the difference of  totalDownloadedBytes
        /// between the first second and the current
        /// </summary>
        /// <param name="totalBytesToDownload"></param>
        private void calculateDownloadRate(double totalBytesToDownload)
        {
            // Before the first snapshot is taken, the speed shown is simply the total downloaded
            // so far.
            if (bytesDownloadedUntilPreviousSecond == 0)
            {
                bytesDownloadedInPreviousSecond = totalDownloadedBytes;
            }

            // The delta is taken whenever the Second value changes. Example: a change to second 14
            // with 3,000,000 bytes downloaded and a snapshot of 2,000,000 shows 1,000,000 B/s and
            // moves the snapshot to 3,000,000.
            if (currentSecond != DateTime.Now.Second)
            {
                currentSecond = DateTime.Now.Second;

                // Measured between progress events, so when events arrive less than once a second
                // the delta covers more than one second.
                bytesDownloadedInPreviousSecond = totalDownloadedBytes - bytesDownloadedUntilPreviousSecond;
                bytesDownloadedUntilPreviousSecond = totalDownloadedBytes;
            }

            // Update download speed's value in the textbox
            lblDownloadSpeed.Visible = true;
            // The label is re-centred on every call because AutoSize changes its width whenever
            // the text changes.
            lblDownloadSpeed.Left = this.Width / 2 - lblDownloadSpeed.Width / 2;
            lblDownloadSpeed.Text = generateDownloadSpeedString(totalDownloadedBytes,
                totalBytesToDownload, bytesDownloadedInPreviousSecond);

        }
        // Change progress bar and also the % in the progress bar
        // when we reach the 100% we wait 0.5s, because with the max value setted, could be the case 
        // where the progress bar is not filled yet and doesn't seem to scale it correctly 
        private void changeProgressBar(int downloadProgress)
        {
            // Values are clamped to 0 through 100 because ProgressBar.Value throws
            // ArgumentOutOfRangeException outside Minimum..Maximum, which FormUpdater_Load sets to
            // 0 and 100.
            if (downloadProgress < 0)
            {
                downloadProgress = 0;
            }

            // Values above 100 are possible here when more bytes arrive than the expected total,
            // for example a total that excludes skipped files.
            if (downloadProgress >= 100)
            {
                downloadProgress = 100;
            }

            try
            {
                // Update paints the invalidated area at once instead of waiting for the next
                // message loop pass.
                downloadProgressBar.Value = downloadProgress;
                downloadProgressBar.Update();

                // The 500 ms sleep runs on each call at 100 percent, including repeated ones, and
                // blocks the UI thread each time.
                if (downloadProgress == 100)
                {
                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());

            }
        }

        /// <summary>
        /// Game-download progress on the UI thread. BytesDownloaded is treated as the increment
        /// since the previous event and added to the running total. Example: a running total of
        /// 26,214,400 against a total of 104,857,600 gives 25 percent.
        /// </summary>
        private void OnDownloadProgress(object sender, DownloadProgressEventArgs e)
        {

            // Invoke to the main thread
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<object, DownloadProgressEventArgs>(OnDownloadProgress), new object[] { sender, e });
                return;
            }

            // The rate is computed before this event's bytes are added to the running total.
            calculateDownloadRate(e.TotalBytesToDownload);

            // Because progress is added up here, an event that repeats bytes would count them
            // twice.
            totalDownloadedBytes += e.BytesDownloaded;

            int downloadProgress;
            // Double arithmetic, so the result is truncated to an int only after the division.
            downloadProgress = (int)(totalDownloadedBytes * 100 / e.TotalBytesToDownload); // Real 

            changeProgressBar(downloadProgress);

            // The file-name label is shown only after /showfiles and is re-centred because its
            // width follows the text.
            if (showFiles)
            {
                lblFile.Text = e.FileName;
                lblFile.Left = this.Width / 2 - lblFile.Width / 2;
            }

            // If 200 millisecond passed since last UI Update then force update
            if (lastUIForcedUpdate.AddMilliseconds(200) <= DateTime.Now)
            {
                // Same 200 ms repaint and message-pump throttle as for the installer download.
                lastUIForcedUpdate = DateTime.Now;
                downloadProgressBar.Refresh();
                lblDownloadSpeed.Refresh();


                Application.DoEvents();
            }
        }

        /// <summary>
        /// Runs when the whole download finishes. It queues the completion notification that
        /// matches DownloadType, marks the stored launcher record ready (state 2) and starts the
        /// launcher, which waits up to 3 seconds for the notification post and then exits.
        /// </summary>
        private void OnDownloadCompleted(object sender, EventArgs e)
        {
            // Invoke to the main thread
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<object, EventArgs>(OnDownloadCompleted), new object[] { sender, e });
                return;
            }

            // Both branches show the same status text.
            if (newInstallation)
            {
                showMessage(launcherUpdate.lang.StringResources.downloadCompleteInstall);
            }
            else
            {
                showMessage(launcherUpdate.lang.StringResources.downloadCompleteInstall);
            }
            // The bar is set straight to 100, without the clamp and pause in changeProgressBar.
            downloadProgressBar.Value = 100;
            downloadProgressBar.Refresh();

            // DownloadType 0 is a new installation; any other value, such as 1 set by
            // updateLauncher, counts as an update.
            if (downloader.DownloadType == 0) // New installation
            {
                if (sequence != "")
                {
                    createActionNotification("NEWINSTALLATIONCOMPLETED|GAMEID=0|SEQID=" + sequence + "|OS=" + getOsVersionReportCompatible() + "|EXEPLATFORM=" + GetExePlatform());
                }
                else
                {
                    createActionNotification("NEWINSTALLATIONCOMPLETED|GAMEID=0|USERID=0|OS=" + getOsVersionReportCompatible() + "|EXEPLATFORM=" + GetExePlatform());
                }
            }
            else
            {
                if (sequence != "")
                {
                    createActionNotification("UPDATECOMPLETED|GAMEID=0|SEQID=" + sequence + "|OS=" + getOsVersionReportCompatible() + "|EXEPLATFORM=" + GetExePlatform());
                }
                else
                {
                    createActionNotification("UPDATECOMPLETED|GAMEID=0|USERID=0|OS=" + getOsVersionReportCompatible() + "|EXEPLATFORM=" + GetExePlatform());
                }
            }

            // The record is read again from the database because both paths saved it before
            // downloading, with state 1 or 3.
            GameJsonClass launcherJson = database_GetLauncherInfo(0, 0);
            //We indicate on the Json the g_launcher is now completely installed
            launcherJson.state = 2;
            // Saving state 2 is what makes the next start read this installation as ready.
            database_SaveLauncherInfo(launcherJson);
            // executeLauncher ends the process, so this handler does not return.
            executeLauncher(launcherJson);

        }

        /// <summary>
        /// Handles download errors on the UI thread. Only the first error acts: it unhooks the
        /// completion handler, cancels the download, shows the error id and description and exits.
        /// Later errors only increase the counter.
        /// </summary>
        private void OnDownloadError(object sender, DownloadErrorEventArgs e)
        {
            // Invoke to the main thread
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<object, DownloadErrorEventArgs>(OnDownloadError), new object[] { sender, e });
                return;
            }

            // The post-increment under the lock gives each error a distinct number, so exactly one
            // caller sees 0.
            int errorNumber = -1;
            lock (errorLock)
            {
                errorNumber = numError;
                numError++;
            }
            // Errors numbered 1 and up are ignored; the first one already leads to the process
            // exiting.
            if (errorNumber == 0)
            {
                // The run is cancelled, so a completion that still follows is no success.
                downloader.ResumableDownloadCompleted -= new EventHandler(this.OnDownloadCompleted);
                // The cancel is requested before the modal dialog, so workers stop while the
                // message is on screen.
                downloader.cancelarDescarga();
                showMessageAndCloseUpdater(launcherUpdate.lang.StringResources.downloadError +
                    "(" + e.ErrorId + ":" + e.Description + ")",
                    "RALMETEC Updater Error");
            }
        }

        /// <summary>
        /// Appends every file in files to releaseFilesToDownload and adds their sizes and count to
        /// the ref totals, on top of the values passed in.
        /// </summary>
        private void getNewInstallReleaseFilesList(List<GameJsonClass.ReleaseFile> files, List<GameJsonClass.ReleaseFile> releaseFilesToDownload, ref int filesCount, ref double totalBytesAdded)
        {
            // A lambda cannot capture ref parameters, so the totals are kept in locals during
            // ForEach and written back afterwards.
            double totalBytesAddedAux = totalBytesAdded;
            int filesCountAux = filesCount;
            files.ForEach(item =>
            {
                releaseFilesToDownload.Add(item);
                totalBytesAddedAux += item.size;
                filesCountAux++;
            }
            );

            // Written back after the loop; callers that pass 0 get only this list's bytes.
            totalBytesAdded = totalBytesAddedAux;
            filesCount = filesCountAux;
        }

        /// <summary>
        /// Adds the extra file groups: b0 is added on every OS, then b64 on a 64-bit OS or b32
        /// otherwise. Each group's bytes are summed in aux from zero and then added to
        /// totalBytesAdded.
        /// </summary>
        private void getNewUncommonFilesList(GameJsonClass gameJson, List<GameJsonClass.ReleaseFile> filesToDownload, ref int filesCount, ref double totalBytesAdded)
        {
            Double aux = 0;

            // A missing release_uncommon, group or files list is skipped without error.
            if (gameJson.release_uncommon != null)
            {

                // Global files
                if (gameJson.release_uncommon.b0 != null)
                {
                    if (gameJson.release_uncommon.b0.files != null)
                    {
                        // aux is reset so that one group's sum does not carry into the next.
                        aux = 0;
                        getNewInstallReleaseFilesList(gameJson.release_uncommon.b0.files, filesToDownload, ref filesCount, ref aux);
                        totalBytesAdded = totalBytesAdded + aux;
                    }
                    aux = 0;
                }

                // The group is chosen by OS bitness, matching the EXEPLATFORM value reported in
                // notifications.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (gameJson.release_uncommon.b64 != null)
                    {
                        if (gameJson.release_uncommon.b64.files != null)
                        {
                            aux = 0;
                            getNewInstallReleaseFilesList(gameJson.release_uncommon.b64.files, filesToDownload, ref filesCount, ref aux);
                            totalBytesAdded = totalBytesAdded + aux;
                        }
                        aux = 0;
                    }
                }
                else
                {
                    if (gameJson.release_uncommon.b32 != null)
                    {
                        if (gameJson.release_uncommon.b32.files != null)
                        {
                            aux = 0;
                            getNewInstallReleaseFilesList(gameJson.release_uncommon.b32.files, filesToDownload, ref filesCount, ref aux);
                            totalBytesAdded = totalBytesAdded + aux;
                        }
                        aux = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the full new-install list: common release files plus the extra groups. It returns
        /// the file count, and totalBytesAdded grows from its incoming value.
        /// </summary>
        private int getNewInstallFilesList(GameJsonClass gameJson, List<GameJsonClass.ReleaseFile> filesToDownloadList, ref double totalBytesAdded)
        {
            Double totalBytesAddedUncommon = 0;
            int filesCount = 0;
            // The common files are added directly onto the caller's totalBytesAdded.
            getNewInstallReleaseFilesList(gameJson.release_files, filesToDownloadList, ref filesCount, ref totalBytesAdded);

            // The extra groups are summed separately from zero and then added in one step.
            getNewUncommonFilesList(gameJson, filesToDownloadList, ref filesCount, ref totalBytesAddedUncommon);
            totalBytesAdded = totalBytesAdded + totalBytesAddedUncommon;
            return filesCount;
        }

        /// <summary>
        /// Compares new release files with installed ones by target path. A file missing locally is
        /// queued; a file whose size or lastmod differs is queued and its old local copy is deleted
        /// first, except restricted or incremental files. Example: installed "/data/a.pak" of 10
        /// bytes against a new one of 12 bytes deletes install_directory + "data\a.pak" and adds 12
        /// bytes.
        /// </summary>
        private void getUpdatedInstallReleaseFilesList(List<GameJsonClass.ReleaseFile> files, List<GameJsonClass.ReleaseFile> installedFiles, string installDirectory, List<GameJsonClass.ReleaseFile> filesToDownload, ref int filesCount, ref double totalBytesAdded)
        {
            String strFileName;
            double totalBytesAddedAux = totalBytesAdded;
            int filesCountAux = filesCount;
            Boolean descargarFichero;
            files.ForEach(item =>
            {
                // Matching uses the exact target path string, so the same file listed with
                // different slashes or letter case counts as new.
                if (installedFiles.Exists(item2 => item2.to == item.to))
                {
                    descargarFichero = false;
                    GameJsonClass.ReleaseFile releaseFileInstalled = installedFiles.Find(item2 => item2.to == item.to);
                    // This is the same test as isFileToUpdate.
                    if ((releaseFileInstalled.size != item.size) || (releaseFileInstalled.lastmod != item.lastmod))
                    {
                        // Files marked incremental keep their old copy on disk, so the downloader
                        // receives them with the existing file still in place.
                        if ((!isRestrictedFile(releaseFileInstalled.to)) && (!releaseFileInstalled.incremental))
                        {
                            // We clean all the newer installed files (restrcited files don't need to be erased)...
                            strFileName = "";

                            // Same normalisation as for the launcher path: forward slashes become
                            // backslashes and one leading slash is dropped.
                            strFileName = releaseFileInstalled.to.Replace(@"/", @"\");
                            if (strFileName.Substring(0, 1) == @"\")
                            {
                                strFileName = strFileName.Substring(1);
                            }

                            // install_directory is expected to end with a backslash, as
                            // folderInstallerGame does when it is saved.
                            strFileName = installDirectory + strFileName;
                            if (File.Exists(strFileName))
                            {
                                deleteFile(strFileName);
                            }
                        }

                        descargarFichero = true;
                    }
                }
                else
                {
                    // Files that are not installed at all are always queued.
                    descargarFichero = true;
                }
                // Restricted files are still queued and counted here; addFilesToDownloader leaves
                // them out later.
                if (descargarFichero)
                {
                    filesToDownload.Add(item);
                    totalBytesAddedAux += item.size;
                    filesCountAux++;
                }
            }
            );

            // The ref totals are written back after the lambda because ref parameters cannot be
            // captured inside it.
            totalBytesAdded = totalBytesAddedAux;
            filesCount = filesCountAux;
        }

        /// <summary>
        /// Differential version of the extra groups, covering only the b64 or b32 group that
        /// matches the OS bitness; b0 is not compared here. A missing installed group is replaced
        /// by an empty list, so all its files count as new.
        /// </summary>
        private void getUpdateUncommonFilesList(GameJsonClass gameJson, GameJsonClass installedJson, List<GameJsonClass.ReleaseFile> filesToDownload, ref int filesCount, ref double totalBytesAdded)
        {
            Double aux = 0;
            List<GameJsonClass.ReleaseFile> installedFiles;


            if (gameJson.release_uncommon != null)
            {

                // The installed list is taken from the same bitness group of the stored record.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (gameJson.release_uncommon.b64 != null)
                    {
                        if (gameJson.release_uncommon.b64.files != null)
                        {
                            installedFiles = null;
                            if (installedJson.release_uncommon != null)
                            {
                                if (installedJson.release_uncommon.b64 != null)
                                {
                                    installedFiles = installedJson.release_uncommon.b64.files;
                                }
                            }
                            // With an empty installed list, every file in the new group is queued
                            // and nothing is deleted.
                            if (installedFiles == null)
                            {
                                installedFiles = new List<GameJsonClass.ReleaseFile>();
                            }

                            aux = 0;
                            getUpdatedInstallReleaseFilesList(gameJson.release_uncommon.b64.files, installedFiles, installedJson.install_directory, filesToDownload, ref filesCount, ref aux);
                            totalBytesAdded = totalBytesAdded + aux;
                        }
                        aux = 0;
                    }
                }
                else
                {
                    if (gameJson.release_uncommon.b32 != null)
                    {
                        if (gameJson.release_uncommon.b32.files != null)
                        {
                            totalBytesAdded = 0;
                            installedFiles = null;
                            if (installedJson.release_uncommon != null)
                            {
                                if (installedJson.release_uncommon.b32 != null)
                                {
                                    installedFiles = installedJson.release_uncommon.b32.files;
                                }
                            }
                            if (installedFiles == null)
                            {
                                installedFiles = new List<GameJsonClass.ReleaseFile>();
                            }

                            aux = 0;
                            getUpdatedInstallReleaseFilesList(gameJson.release_uncommon.b32.files, installedFiles, installedJson.install_directory, filesToDownload, ref filesCount, ref aux);
                            totalBytesAdded = totalBytesAdded + aux;
                        }
                        aux = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the update list: changed common files, then the matching bitness group. It
        /// returns the number of files queued and writes the total bytes to totalBytesToDownload.
        /// </summary>
        private int getUpdateFilesList(GameJsonClass gameJson, GameJsonClass installedJson, List<GameJsonClass.ReleaseFile> filesToDownload, ref double totalBytesToDownload)
        {
            int filesCount = 0;
            double totalBytesAdded = 0;
            double totalBytesAddedUncommon = 0;
            // Changed common files are compared, and their old copies deleted, against the folder
            // stored in the installed record.
            getUpdatedInstallReleaseFilesList(gameJson.release_files, installedJson.release_files, installedJson.install_directory, filesToDownload, ref filesCount, ref totalBytesAdded);
            totalBytesToDownload = totalBytesAdded;

            // The extra group's bytes are summed separately from zero and then added.
            getUpdateUncommonFilesList(gameJson, installedJson, filesToDownload, ref filesCount, ref totalBytesAddedUncommon);
            totalBytesToDownload = totalBytesToDownload + totalBytesAddedUncommon;

            return filesCount;
        }

        /// <summary>
        /// Queues each non-restricted file on the downloader with the given resume flag and reports
        /// the queued and skipped byte sums. Both outputs are overwritten, not added to.
        /// </summary>
        private void addFilesToDownloader(DownloadClass currentDownloader, List<GameJsonClass.ReleaseFile> filesList, Boolean resume, ref double bytesInFileList, ref double skippedBytes)
        {
            double bytesAux = 0;
            double skippedBytesAux = 0;

            filesList.ForEach(
                item =>
                {
                    // Restricted files are never handed to the downloader; their size is reported
                    // as skipped, and the caller removes it from the progress total.
                    if (!isRestrictedFile(item.to))
                    {
                        currentDownloader.addFile(item.from, item.to, item.size, resume);
                        bytesAux += item.size;
                    }
                    else
                    {
                        skippedBytesAux += item.size;
                    }
                });
            // Any values passed in by the caller are replaced here.
            skippedBytes = skippedBytesAux;
            bytesInFileList = bytesAux;

        }

        /// <summary>
        /// Checks the updater folder's ACL for a rule naming the current user. The first such rule
        /// decides the result: true if it grants WriteData and is not a Deny rule, false otherwise.
        /// With no rule for the user it returns false, even if a group grants access.
        /// </summary>
        private Boolean checkWritingPermission()
        {
            string currentFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            if (currentFolder.Substring(currentFolder.Length - 1, 1) != @"\")
            {
                currentFolder = currentFolder + @"\";
            }
            string windowsUser = WindowsIdentity.GetCurrent().Name;

            DirectoryInfo dInfo = new DirectoryInfo(currentFolder);

            // Inherited rules are included, and identities are translated to account names so they
            // can be compared as strings.
            AuthorizationRuleCollection acl = dInfo.GetAccessControl(AccessControlSections.All).GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
            foreach (FileSystemAccessRule currentRule in acl)
            {
                // Only the first rule naming the user is looked at; later rules for the same user
                // do not change the result.
                if (currentRule.IdentityReference.Value.Equals(windowsUser, StringComparison.CurrentCultureIgnoreCase))
                {
                    FileSystemRights fileSystemRights = currentRule.FileSystemRights;
                    // WriteData is tested with a bit mask, so broader rights such as Modify or
                    // FullControl, which include it, also pass.
                    if (((fileSystemRights & FileSystemRights.WriteData) > 0) && (currentRule.AccessControlType != AccessControlType.Deny))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            // No rule for the user was found in the list.
            return false;
        }
        /// <summary>
        /// Sets the status text, limits its width to the form so long text wraps, repaints it,
        /// centres it and pumps messages so the change shows during blocking work.
        /// </summary>
        private void showMessage(String text)
        {
            lblMessage.Text = text;
            // A height of 0 leaves the height unlimited, so AutoSize wraps the text onto extra
            // lines instead of widening the label.
            lblMessage.MaximumSize = new Size(this.Size.Width, 0);
            lblMessage.Refresh();
            // Example: with the 554-pixel form and a 200-pixel label, Left becomes 277 - 100 =
            // 177.
            lblMessage.Left = this.Width / 2 - lblMessage.Width / 2;

            // Many callers then sleep or block, so DoEvents is what gets the text painted first.
            Application.DoEvents();
        }

        /// <summary>
        /// Maps a two-letter ISO code to the language's own name; unknown codes fall back to
        /// English.
        /// </summary>
        public String getLanguageNameFromIso(String isoLanguage)
        {
            switch (isoLanguage)
            {
                case "en":
                    return "English";
                case "es":
                    return "Español";
                case "de":
                    return "Deutsch";
                case "it":
                    return "Italiano";
                case "fr":
                    return "Français";
                case "pl":
                    return "Polski";
                // Any code not listed above returns "English".
                default:
                    return "English";
            }
        }

        /// <summary>
        /// Uses the OS install language, not the current user's UI language.
        /// </summary>
        public String getOSLanguage()
        {
            return System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// Sets the default culture and UI culture from the OS install language, which changes the
        /// language of the StringResources texts and the number format in the speed label.
        /// Languages not listed fall back to en-US.
        /// </summary>
        public void setComputerLanguageAsDefault()
        {
            switch (getOSLanguage())
            {
                case "es":
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("es-ES");
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
                    break;
                case "de":
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
                    break;
                case "it":
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("it-IT");
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
                    break;
                case "fr":
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("fr-FR");
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
                    break;
                case "pl":
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("pl-PL");
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
                    break;
                case "tr":
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("tr-TR");
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
                    break;
                // Every language without its own case, including English itself, ends up here.
                default:
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("en-US");
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
                    break;
            }
        }

        /// <summary>
        /// True when the text "-isDebug" occurs anywhere in the forwarded command line, as a
        /// case-sensitive substring.
        /// </summary>
        private Boolean checkDebugInArguments()
        {
            Boolean isDebug = false;
            String commandLineArguments = getCommandLineArguments();
            // getCommandLineArguments has already removed quotes, so a quoted "-isDebug" is also
            // found.
            if (commandLineArguments.IndexOf("-isDebug") >= 0)
            {
                isDebug = true;
            }
            return isDebug;
        }
        /// <summary>
        /// Start-up order: centre the window, show the version, set the culture before any
        /// localized text is read, exit without admin rights, migrate an existing database, set the
        /// progress range and read the switches. Debug mode then shows the test controls instead of
        /// starting the network chain.
        /// </summary>
        private void FormUpdater_Load(object sender, EventArgs e)
        {
            // Moves the window to the center
            CenterToScreen();

            // Gets version from app version on Properties/AssemblyInfo.cs
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // This is the same assembly version that launcherUpdateJsonReceived compares with the
            // server's version.
            lblVersion.Text = "v." + version;

            // Detects OS language
            setComputerLanguageAsDefault();

            // closeUpdater ends the process after the message and a 3-second pause.
            if (checkAdminRights() == false)
            {
                MessageBox.Show(launcherUpdate.lang.StringResources.noAdmin);
                Application.DoEvents();
                Thread.Sleep(3000);
                closeUpdater();
            }

            // Without an existing file there is nothing to migrate; the first save creates the
            // file later.
            if (File.Exists(dbFile))
            {
                checkAndUpdateDatabaseJsonVersion();
            }

            // Sets the min and max values for the progress bar
            downloadProgressBar.Minimum = 0;
            // changeProgressBar clamps to these bounds so that setting Value never throws.
            downloadProgressBar.Maximum = 100;

            showMessage(launcherUpdate.lang.StringResources.checkingVersion);

            // Switches are read before any download, so the token and /showfiles are in effect for
            // the notifications and progress display.
            parseArguments(getCommandLineArguments());

            // In debug mode nothing is downloaded until a URL is typed and the test button is
            // pressed.
            if (checkDebugInArguments())
            {
                bTestJson.Visible = true;
                tTestJson.Visible = true;

            }
            else
            {
                // The chain starts with the updater's own version; the launcher JSON is requested
                // only when that version matches.
                downloadLauncherUpdateJson();
            }
        }


        /// <summary>
        /// Fetches the launcher release JSON from launcherUrl, which the test button can replace.
        /// </summary>
        private void downloadLauncherJson()
        {
            showMessage(launcherUpdate.lang.StringResources.checkingVersion);

            downloadLauncherJsonStringAsync(launcherUrl);
        }

        /// <summary>
        /// Requests launcherUpdateUrl + "version.json"; the reply goes to
        /// launcherUpdateJsonReceived.
        /// </summary>
        private void downloadLauncherUpdateJson()
        {
            // Plain concatenation, so launcherUpdateUrl must end with '/'.
            String jsonLauncherUpdateUrl = launcherUpdateUrl + "version.json";
            showMessage(launcherUpdate.lang.StringResources.checkingVersion);

            downloadLauncherUpdateJsonStringAsync(jsonLauncherUpdateUrl);
        }


        /// <summary>
        /// Reads the launcher record whose game_id equals gameid and returns null when the
        /// collection is empty or has no match. Any database exception shows a message and ends the
        /// process.
        /// </summary>
        private GameJsonClass database_GetLauncherInfo(int gameid, int retryCount)
        {
            GameJsonClass gameJson = null;
            try
            {
                using (LiteDatabase litedb = new LiteDatabase(dbFile))
                {
                    var launcherApp = litedb.GetCollection<GameJsonClass>("LauncherApp");
                    // If no record return null
                    if (launcherApp.Count() == 0)
                    {
                        // The empty-collection shortcut returns null before the FindOne query.
                        litedb.Dispose();
                        return null;
                    }

                    // FindOne returns null when no document matches, and the caller treats that as
                    // a new installation.
                    gameJson = launcherApp.FindOne(item => item.game_id == gameid);

                    litedb.Dispose();

                }



                return gameJson;
            }
            catch (UnauthorizedAccessException e)
            {
                // With retryCount 0 and no write rule for the user, a permission message appears
                // first; closeUpdater then ends the process.
                if (!checkWritingPermission() && retryCount == 0)
                {
                    MessageBox.Show("You dont have writting persmisions!!!(1)");
                    closeUpdater();

                }

                MessageBox.Show(e.Message, launcherUpdate.lang.StringResources.unexpectedError, MessageBoxButtons.OK);

                closeUpdater();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, launcherUpdate.lang.StringResources.unexpectedError, MessageBoxButtons.OK);

                closeUpdater();
            }
            return null;
        }

        /// <summary>
        /// Reports whether a target path names one of the files the updater itself uses: the LiteDB
        /// and Newtonsoft.Json libraries with their XML files, and the two database files. These
        /// are never deleted or downloaded during an update.
        /// </summary>
        private bool isRestrictedFile(string fileName)
        {
            // One leading slash is removed; the comparisons below are exact and case-sensitive, so
            // only paths at the top level of the install folder match.
            if (fileName.Substring(0, 1) == @"/")
            {
                fileName = fileName.Substring(1);
            }
            if (fileName == "LiteDB.dll")
            {
                return true;
            }
            if (fileName == "LiteDB.xml")
            {
                return true;
            }
            if (fileName == "Newtonsoft.Json.dll")
            {
                return true;
            }
            if (fileName == "Newtonsoft.Json.xml")
            {
                return true;
            }
            if (fileName == "gamedata.db")
            {
                return true;
            }
            if (fileName == "gamedata00.db")
            {
                return true;
            }
            // Any other name, including one of these in a subfolder, is not restricted.
            return false;
        }

        /// <summary>
        /// Saves the launcher record keyed by game_id. An existing record is replaced in place, and
        /// a new one is inserted.
        /// </summary>
        private void database_SaveLauncherInfo(GameJsonClass gameJson)
        {
            using (LiteDatabase litedb = new LiteDatabase(dbFile))
            {
                var launcherApp = litedb.GetCollection<GameJsonClass>("LauncherApp");

                // Same ID -> Update 
                if (launcherApp.Exists(item => item.game_id == gameJson.game_id))
                {
                    GameJsonClass currentLauncherJson = launcherApp.FindOne(item => item.game_id == gameJson.game_id);
                    // The stored document id is copied into the new object so that Update replaces
                    // that document instead of failing to find one.
                    gameJson.id = currentLauncherJson.id;
                    launcherApp.Update(gameJson);
                }
                else // New User
                {
                    launcherApp.Insert(gameJson);
                }


                litedb.Dispose();
            }
        }

        /// <summary>
        /// Debug path: uses the typed text as launcherUrl and starts the launcher-JSON flow
        /// directly, without checking the updater's own version.
        /// </summary>
        private void bTestJson_Click(object sender, EventArgs e)
        {
            if (tTestJson.Text != "")
            {
                launcherUrl = tTestJson.Text;
                if (launcherUrl.Substring(0, 4) != "http")
                {
                    launcherUrl = @"http://" + launcherUrl;
                }
                // From here the same launcherJsonReceived chain runs as in the normal flow.
                downloadLauncherJson();
            }
        }

        /// <summary>
        /// When the form closes while a download is running, the download is cancelled, given 200
        /// ms and then disposed.
        /// </summary>
        private void FormUpdater_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (downloader != null)
            {
                // downloader is null after a no-change update, so nothing is cancelled in that
                // case.
                downloader.cancelarDescarga();
                Thread.Sleep(200);
                downloader.Dispose();

            }
        }

    }
}
