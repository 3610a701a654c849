/*
 * Queues files for download into a local directory, runs them through a fixed number of concurrent
 * slots and reports progress, errors and completion through events. addFile and addBigFile fill
 * the queue and split files larger than the part length into byte-range parts. comenzarDescarga
 * validates the queue and fills the slots. Each slot's TipoDescarga wraps a WebClientEx, and its
 * completion or error frees the slot by index and refills the free slots, so the run advances from
 * callbacks. When nothing is pending and all slots are free, big-file parts are joined on
 * background threads, one file at a time, before completion is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Threading;

namespace launcherUpdate.Downloader
{
    /// <summary>
    /// Instances are reused across runs. Completion clears the file queue and sets the run state
    /// back to 0, while the directory, the part length and the slot count stay as they were.
    /// </summary>
    class DownloadClass
    {
        public int GameId { get; set; }
        /// <summary>
        /// Run state is 0 when idle and 1 from a successful comenzarDescarga until completion or a
        /// failed start. While it is 1, a new start is refused with error 712.
        /// </summary>
        private int state = 0;

        /// <summary>
        /// Held while the batched bytes of files already on disk are added up and possibly sent, so
        /// the running totals and the event timestamp change together.
        /// </summary>
        public object eventLock = new Object();
        /// <summary>
        /// Minimum gap between two batched progress events. With 200, files reported as already
        /// present within the same 200 ms share one event.
        /// </summary>
        public int millisecsBetweenEvents = 200;

        /// <summary>
        /// Bytes of files found already on disk since the last batched event.
        /// sendMultipleDownloadEvent sends and resets it, and does nothing while it is 0.
        /// </summary>
        private double multipleEventsBytesDownloaded = 0;
        public DateTime LastEventDateTime;
        /// <summary>
        /// The queue holds one entry per whole file or per byte-range part of a big file. An
        /// entry's State is 0 when pending, 1 when handed to a slot, and 2 when paused or
        /// cancelled.
        /// </summary>
        private List<FileToDownloadClass> filesToDownloadList;
        /// <summary>
        /// Big files whose parts must be joined after the downloads. It is null until the first
        /// addBigFile and again after clearBigFilesList.
        /// </summary>
        private List<BigFileClass> bigFilesList;
        /// <summary>
        /// Download slots, where a null entry is free. A slot's index is passed to its downloader
        /// as the download id and comes back in event args, which is how the handlers find the slot
        /// to free.
        /// </summary>
        private TipoDescarga[] downloaders;

        /// <summary>
        /// Number of slots, and also the process-wide HTTP connection limit set in
        /// initializeDownload.
        /// </summary>
        private int processesUsed = 3;
        private bool splitBigFiles = true;

        /// <summary>
        /// Expected total set by the caller through TotalBytesToDownload. comenzarDescarga
        /// subtracts the bytes skipped for big files already partly on disk and then requires the
        /// result to equal calculatedTotalBytesToDownload.
        /// </summary>
        private double totalBytesToDownload = 0;
        private double totalBytesDownloaded = 0;
        /// <summary>
        /// Sum of FileSize over every queued entry, kept by addFileToFilesList and reset by
        /// clearFilesList.
        /// </summary>
        private double calculatedTotalBytesToDownload = 0;
        /// <summary>
        /// Length of each big-file part except the last. The constructors never let it go below
        /// 524288000 bytes.
        /// </summary>
        private double bigFilePartMaximumLength = 0;
        /// <summary>
        /// Counts, across all big files, the parts after the first of each; it is reported as the
        /// total in join progress events.
        /// </summary>
        private int filesToJoin = 0;
        private int filesJoined = 0;
        /// <summary>
        /// Counts slots finished by completion, by an already-present file or by a start error.
        /// </summary>
        private int numDownloadedFiles = 0;

        /// <summary>
        /// Bytes of big files already on disk that are not queued again, always in whole parts.
        /// </summary>
        private double bytesCorrectedFromBigFile = 0;

        /// <summary>
        /// Relative names are appended to this by plain string concatenation. The default ends with
        /// a backslash, and the leading-backslash stripping elsewhere looks at that last character.
        /// </summary>
        private string downloadDirectory = @"c:\temp\Downloads\";
        /// <summary>
        /// Guards the file states and the slot array during slot assignment, start, pause and
        /// resume.
        /// </summary>
        private object descargaLock = new object();

        /// <summary>
        /// Ids start at 1, and all parts of one big file share one id.
        /// </summary>
        private int fileIdCounter = 0;

        public int DownloadType { get; set; }

        /// <summary>
        /// This constructor runs initializeDownload first, so the slot array and the connection
        /// limit use the default of 3 slots. A part length of 524288000 or less, including 0 or a
        /// negative value, becomes 524288000.
        /// </summary>
        public DownloadClass(double BigFilePartMaximumLengthParam)
        {
            initializeDownload();
            // Placing the last event one interval in the past lets the first batched progress
            // event go out at once.
            LastEventDateTime = DateTime.Now.AddMilliseconds(-1 * millisecsBetweenEvents);
            fileIdCounter = 0;

            if (BigFilePartMaximumLengthParam <=524288000)
                bigFilePartMaximumLength = 524288000; //500Mb
            else
                bigFilePartMaximumLength = BigFilePartMaximumLengthParam; 
        }

        /// <summary>
        /// Here processesUsed is set before initializeDownload runs, so the slot array gets
        /// ProcessesUsedParam entries.
        /// </summary>
        public DownloadClass(int ProcessesUsedParam, double BigFilePartMaximumLengthParam)
        {
            LastEventDateTime = DateTime.Now.AddMilliseconds(-1 * millisecsBetweenEvents);
            this.processesUsed = ProcessesUsedParam;
            fileIdCounter = 0;

            if (BigFilePartMaximumLengthParam <=524288000)
            {
                bigFilePartMaximumLength = 524288000; //500Mb
            }
            else
                bigFilePartMaximumLength = BigFilePartMaximumLengthParam;

            initializeDownload();
        }

        public string DownloadDirectory
        {
            get { return this.downloadDirectory; }
            set { this.downloadDirectory = value; }
        }

        /// <summary>
        /// When false, addFile queues even very large files as one whole-file entry.
        /// </summary>
        public bool SplitBigFiles
        {
            get { return splitBigFiles; }
            set { splitBigFiles = value; }
        }

        /// <summary>
        /// The caller sets the expected total here before comenzarDescarga. That call reduces the
        /// stored value by the corrected big-file bytes, and clearFilesList does not reset it.
        /// </summary>
        public double TotalBytesToDownload
        {
            get { return this.totalBytesToDownload; }
            set { this.totalBytesToDownload = value; }
        }

        /// <summary>
        /// Reset to 0 at each start, then raised by byte events and by files already on disk.
        /// </summary>
        public double TotalBytesDownloaded
        {
            get { return this.totalBytesDownloaded; }
        }

        /// <summary>
        /// Assigns at most one pending entry to the first free slot and starts it. Returns -4 when
        /// nothing is pending and every slot is free, and -3 when nothing is pending but a slot is
        /// busy. Returns -1 when no slot took a file and 1 when the download is still running.
        /// Returns 0 when the slot was freed at once by an already-present file or a start error,
        /// so the caller tries again.
        /// </summary>
        public int asignarDescargador()
        {
			int errorNum = 0;
            string errorDescription = "";

            int iResultado = -1;

            lock (descargaLock)
            {

                FileToDownloadClass fichero = null;

                // clearFilesList empties the list in place for the next run, so the list is not
                // null after initializeDownload. A null list would be treated like an empty queue.
                if (filesToDownloadList == null)
                {
                    for (int i = 0; i < downloaders.Count(); i++)
                    {
                        if (downloaders[i] != null)
                            return -3;
                    }

                    return -4;
                }
                else
                {

                    // The query is deferred, so each Count, First and Last below re-reads the list
                    // and sees State changes made earlier in this same call.
                    var filesToProcess = filesToDownloadList.
                        Where(ficheroAux => ficheroAux.State == 0);

                    if (filesToProcess.Count() == 0)
                    {
                        // With nothing pending, a busy slot returns -3 so completion waits for
                        // that slot's callback. Only when every slot is free is the leftover
                        // batched progress sent and -4 returned.
                        for (int i = 0; i < downloaders.Count(); i++)
                        {
                            if (downloaders[i] != null)
                                return -3;
                        }
                        sendMultipleDownloadEvent();
                        return -4;
                    }
                    else
                    {
                        for (int i = 0; i < downloaders.Count(); i++)
                        {
                            // Once a file has been assigned, iResultado is no longer negative and
                            // the remaining slots are skipped.
                            if (iResultado < 0)
                            {
                                if (downloaders[i] == null)
                                {
                                    inicializarDescargador(i);

                                    // Above 2000 pending entries, slot 0 takes from the front of
                                    // the queue and every other slot from the back. Otherwise each
                                    // slot takes the first pending entry in queue order.
                                    if (filesToProcess.Count() > 2000)
                                    {
                                        if (i == 0)
                                            fichero = filesToProcess.First();
                                        else
                                            fichero = filesToProcess.Last();
                                    }
                                    else
                                        fichero = filesToProcess.First();

                                    // The entry is marked as handed out before the download
                                    // starts, so later queries skip it while this download runs.
                                    fichero.State = 1;
                                    iResultado = 0;
                                    // Example: LocalFile "/data/a.pak" becomes "\data\a.pak". With
                                    // the default directory ending in a backslash, the leading one
                                    // is dropped, and the concatenation gives
                                    // c:\temp\Downloads\data\a.pak without a doubled separator.
                                    string sLocalFileNameAux = fichero.LocalFile.Replace("/", @"\");

                                    if ((sLocalFileNameAux.Substring(0, 1) == @"\") && (this.DownloadDirectory.Substring(downloadDirectory.Length - 1, 1) == @"\"))
                                    {
                                        sLocalFileNameAux = sLocalFileNameAux.Substring(1);
                                    }


                                    int descargador_retorno;
                                    double localFileSize = 0;
                                    // Checked again at assignment. A path resolving outside the
                                    // directory is handled as return code 9 with error 102, so the
                                    // entry counts as done and the run goes on.
                                    if (!isInsideDownloadDirectory(sLocalFileNameAux))
                                    {
                                        errorNum = 102;
                                        errorDescription = "File " + fichero.LocalFile + " is outside the download directory";
                                        descargador_retorno = 9;
                                    }
                                    else if (fichero.FirstByteToDownload == -1)
                                    {
                                        // A FirstByteToDownload of -1 marks a whole file, while
                                        // parts use descargarEx with their byte range. The slot
                                        // index i is the download id, localFileSize receives the
                                        // size found on disk, and errors come back through the ref
                                        // arguments.
                                        descargador_retorno = downloaders[i].descargar(fichero.Url, this.DownloadDirectory + sLocalFileNameAux, fichero.FileSize, i, fichero.Resume, ref localFileSize, ref errorNum, ref errorDescription);
                                    }
                                    else
                                    {
                                        descargador_retorno = downloaders[i].descargarEx(fichero.Url, this.DownloadDirectory + sLocalFileNameAux, fichero.FileSize, i, fichero.FirstByteToDownload, fichero.LastByteToDownload, fichero.Resume, ref localFileSize, ref errorNum, ref errorDescription);
                                    }

                                    // Return codes: 0 means the downloader did not take the file,
                                    // so the slot is freed, the entry is pending again and
                                    // iResultado goes back to -1, which lets a later free slot in
                                    // this loop pick up the same entry. 1 and 3 mean the download
                                    // is running, 2 means the file is already complete on disk,
                                    // and 9 means the download could not start.
                                    if (descargador_retorno == 0)
                                    {
                                        this.liberarDescargador(i);
                                        fichero.State = 0;
                                        iResultado = -1;
                                    }
                                    else if (descargador_retorno == 1)
                                    {
                                        //Nos han llamado otra vez sin que nos haya dado tiempo a descargar nada
                                        iResultado = 1;
                                    }
                                    else if (descargador_retorno == 2)
                                    {
                                        // For an already complete file, the slot is freed and the
                                        // bytes on disk are counted into progress. iResultado
                                        // stays 0, so the caller assigns again.
                                        this.liberarDescargador(i);
                                        this.numDownloadedFiles++;
                                        sendMultipleEventsForExistingDownload(localFileSize);
                                    }
                                    else if (descargador_retorno == 3)
                                    {
                                        // The download is running with part of the file already on
                                        // disk. Those bytes are counted now, and the slot stays
                                        // busy.
                                        sendMultipleEventsForExistingDownload(localFileSize);
                                        iResultado = 1;
                                    }
                                    else if (descargador_retorno == 9)
                                    {
                                        //Error en webclientex
                                        liberarDescargador(i);
                                        this.numDownloadedFiles++;

                                        // The entry stays at State 1, so it is not retried. The
                                        // error is reported and the run continues.
                                        DownloadErrorEventArgs e = new DownloadErrorEventArgs();
                                        e.ErrorId = errorNum;
                                        e.Description = errorDescription; 
                                        this.OnResumableDownloadError(e);

                                    }
                                }
                            }
                        }

                    }
                }
            }

            return iResultado;

        }

        /// <summary>
        /// Slots are filled one call at a time until no slot is free or nothing is pending. When
        /// nothing is pending and every slot is free, the run is complete.
        /// </summary>
        private void asignarDescargadores()
        {
            int resultado = asignarDescargador();
            while (resultado >= 0)
            {
                resultado = asignarDescargador();
            }

            // Results -1 and -3 leave the run open. A later downloader completion or error calls
            // this method again and eventually gets -4.
            if (resultado == -4)
                filesDownloadCompleted();
        }

        /// <summary>
        /// Sends the bytes batched by sendMultipleEventsForExistingDownload as one progress event
        /// flagged isCache. It then pumps the Windows Forms message queue so the form can process
        /// pending messages.
        /// </summary>
        private void sendMultipleDownloadEvent()
        {
            if (multipleEventsBytesDownloaded != 0)
            {
                DownloadProgressEventArgs ev = new DownloadProgressEventArgs();
                ev.BytesDownloaded = multipleEventsBytesDownloaded;
                ev.TotalBytesDownloaded = totalBytesDownloaded;
                ev.TotalBytesToDownload = TotalBytesToDownload;
                ev.isCache = true;
                multipleEventsBytesDownloaded = 0;
                this.OnResumableDownloadProgress(ev);
                LastEventDateTime = DateTime.Now;

                Application.DoEvents();
            }
        }

        /// <summary>
        /// Example with 200 ms spacing: present files of 10, 20 and 30 bytes reported 50 ms apart
        /// add 60 to both totals. Only the first call sends an event, if the last one was over 200
        /// ms ago. The remaining 50 bytes wait for the next due call or for the flush when nothing
        /// is pending.
        /// </summary>
        private void sendMultipleEventsForExistingDownload(double localFileSize)
        {
            bool sendEvent = false;
            lock (eventLock)
            {
                this.totalBytesDownloaded = this.totalBytesDownloaded + localFileSize;
                multipleEventsBytesDownloaded = multipleEventsBytesDownloaded + localFileSize;
                if (LastEventDateTime.AddMilliseconds(millisecsBetweenEvents) < DateTime.Now)
                {
                    sendEvent = true;
                }
                if (sendEvent)
                    sendMultipleDownloadEvent();

            }

        }

       /// <summary>
       /// Finds the first local name that occurs in more than one entry, puts it in nombreFichero
       /// and returns 1, or returns 0 if none repeats. Names are compared as stored, with exact
       /// case. Parts of one big file do not clash, because parts after the first carry a numbered
       /// suffix.
       /// </summary>
       private int comprobarFicheros(ref string nombreFichero)
        {
            var ficheros = filesToDownloadList.GroupBy(item => item.LocalFile)
                                      .Where(item2 => item2.Count() > 1)
                                      .Select(item3 => item3.Key);

            if (ficheros.Count() > 0)
            {
                nombreFichero = ficheros.ElementAt(0);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Gives the same result by comparing every pair, which is O(n²) in the queue length.
        /// comenzarDescarga uses the grouping version.
        /// </summary>
        public int comprobarFicherosOld(ref string nombreFichero)
        {
            for (int i = 0; i < this.filesToDownloadList.Count; i++)
            {

                for (int j = 0; j < this.filesToDownloadList.Count; j++)
                {
                    if (j != i && this.filesToDownloadList[i].LocalFile == this.filesToDownloadList[j].LocalFile)
                    {
                        nombreFichero = this.filesToDownloadList[i].LocalFile;
                        return 1;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Only one run at a time: the state changes 0 to 1 under the lock, and any later call gets
        /// error 712 until completion, a failed start or a start with no files sets the state back
        /// to 0.
        /// </summary>
        public void comenzarDescarga()
        {
            bool sacarError = true;
            DownloadErrorEventArgs e = null;
            lock (descargaLock)
            {
                if (state == 0)
                    state = 1;
                else
                {
                    e = new DownloadErrorEventArgs();
                    e.ErrorId = 712;
                    e.Description = "The downloader is busy. Wait until current download is ready";
                    sacarError = false;
                }
            }

            if (!sacarError)
            {
                this.OnResumableDownloadError(e);
                return;
            }

            // Example: a caller total of 1,258,291,200 bytes for one big file with 629,145,600
            // bytes on disk gives a correction of 524,288,000. That leaves 734,003,200, which
            // equals the queued parts of 524,288,000 and 209,715,200.
            totalBytesToDownload = totalBytesToDownload - bytesCorrectedFromBigFile;
            // An empty queue ends the start with the state back to 0 and raises no event.
            if (this.filesToDownloadList.Count > 0)
            {
                if (totalBytesToDownload != calculatedTotalBytesToDownload)
                {
                    e = new DownloadErrorEventArgs();
                    e.ErrorId = 701;
                    e.Description = "Total amount of files bytes (" + calculatedTotalBytesToDownload.ToString() + ") doesn't match full size (" + totalBytesToDownload + ")";
                    state = 0;
                    this.OnResumableDownloadError(e);
                    return;
                }

                lock (descargaLock)
                {
                    // Entries left at 2 by an earlier pause or cancel become pending again. The
                    // slots are cleared without being disposed.
                    for (int i = 0; i < this.filesToDownloadList.Count; i++)
                    {
                        filesToDownloadList[i].State = 0;
                    }
                    this.inicializarDescargadores();
                }

                // The duplicate check runs after the slots are cleared and before any download
                // starts.
                string nombreFichero = "";
                if (comprobarFicheros(ref nombreFichero) != 0)
                {
                    e = new DownloadErrorEventArgs();
                    e.ErrorId = 101;
                    e.Description = "File " + nombreFichero + " is repeated";
                    state = 0;
                    this.OnResumableDownloadError(e);
                    return;
                }

                this.totalBytesDownloaded = 0;

                asignarDescargadores();

            }
            else
                state = 0;
        }

        /// <summary>
        /// Setting every entry to 2 stops asignarDescargador from handing out more work. The
        /// running downloaders are paused but stay in their slots until continuarDescarga frees
        /// them.
        /// </summary>
        public void pausarDescarga()
        {
            lock (descargaLock)
            {
                if (filesToDownloadList != null)
                {
                    for (int i = 0; i < filesToDownloadList.Count; i++)
                    {
                        filesToDownloadList[i].State = 2;
                    }
                }
                for (int i = 0; i < processesUsed; i++)
                {
                    if (downloaders[i] != null)
                    {
                        downloaders[i].Pausar();
                    }
                }
            }

        }

        private void aLog(string cadena)
        {
        }

        /// <summary>
        /// The paused downloaders are freed and every file goes back to pending, including ones
        /// already finished, which the downloader reports as complete (code 2) when the local file
        /// is full. The slots are then filled as comenzarDescarga fills them.
        /// </summary>
        public void continuarDescarga()
        {

            lock (descargaLock)
            {
                liberarDescargadores();
                for (int i = 0; i < filesToDownloadList.Count; i++)
                {
                    filesToDownloadList[i].State = 0;
                }

                asignarDescargadores();

            }
        }

        /// <summary>
        /// Runs without descargaLock. Running downloaders are cancelled and paused ones delete
        /// their local file, but the slots themselves are not freed here.
        /// </summary>
        public void cancelarDescarga()
        {
            if (filesToDownloadList != null)
            {
                for (int i = 0; i < filesToDownloadList.Count; i++)
                {
                    filesToDownloadList[i].State = 2;
                }
            }
            for (int i = 0; i < processesUsed; i++)
            {
                if (downloaders[i] != null)
                {
                    downloaders[i].Cancelar();
                }
            }
        }

        protected virtual void OnResumableDownloadCompleted()
        {
            if (this.ResumableDownloadCompleted != null)
            {
                this.ResumableDownloadCompleted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Carries this class's validation errors (101 duplicate name, 102 path outside the
        /// directory, 701 size mismatch, 712 busy) as well as errors forwarded from downloaders and
        /// joiners.
        /// </summary>
        protected virtual void OnResumableDownloadError(DownloadErrorEventArgs e)
        {
            if (this.ResumableDownloadError != null)
            {
                this.ResumableDownloadError(this, e);
            }
        }

        protected virtual void OnResumableDownloadJoiningBigFilesCompleted()
        {
            if (this.ResumableDownloadJoiningBigFilesCompleted != null)
            {
                this.ResumableDownloadJoiningBigFilesCompleted(this, EventArgs.Empty);
            }
        }

        protected virtual void OnResumableDownloadJoiningBigFilesProgress(BigFilePartialJoinEventArgs e)
        {
            if (this.ResumableDownloadJoiningBigFilesProgress != null)
            {
                this.ResumableDownloadJoiningBigFilesProgress(this, e);
            }
        }

        protected virtual void OnResumableDownloadJoiningBigFilesStarted()
        {
            if (this.ResumableDownloadJoiningBigFilesStarted != null)
            {
                this.ResumableDownloadJoiningBigFilesStarted(this, EventArgs.Empty);
            }
        }

        protected virtual void OnResumableDownloadProgress(DownloadProgressEventArgs e)
        {
            if (this.ResumableDownloadProgress != null)
            {
                this.ResumableDownloadProgress(this, e);
            }
        }

        public event EventHandler<DownloadProgressEventArgs> ResumableDownloadProgress;
        public event EventHandler<DownloadErrorEventArgs> ResumableDownloadError;
        public event EventHandler ResumableDownloadCompleted;
        public event EventHandler ResumableDownloadJoiningBigFilesStarted;
        public event EventHandler ResumableDownloadJoiningBigFilesCompleted;
        public event EventHandler<BigFilePartialJoinEventArgs> ResumableDownloadJoiningBigFilesProgress;

        /// <summary>
        /// Sets the process-wide ServicePointManager connection limit to the slot count, so other
        /// HTTP code in the process shares that limit. Then creates an empty queue and an all-free
        /// slot array.
        /// </summary>
        private void initializeDownload()
        {
            System.Net.ServicePointManager.DefaultConnectionLimit = processesUsed;
            this.filesToDownloadList = new List<FileToDownloadClass>();
            downloaders = new TipoDescarga[this.processesUsed];
            this.inicializarDescargadores();

        }

        /// <summary>
        /// Only clears references. Downloaders still in the array are neither disposed nor
        /// detached.
        /// </summary>
        private void inicializarDescargadores()
        {
            for (int i = 0; i < downloaders.Count(); i++)
            {
                downloaders[i] = null;
            }

        }

        /// <summary>
        /// Disposes every busy downloader without detaching this class's handlers, and leaves the
        /// queue as it is.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < downloaders.Count(); i++)
            {
                if (downloaders[i] != null)
                {
                    downloaders[i].Dispose();
                    downloaders[i] = null;
                }
            }
        }

        /// <summary>
        /// Creates a fresh TipoDescarga for each assignment. Its three handlers route events back
        /// to this class, which finds the slot from the download id.
        /// </summary>
        private void inicializarDescargador(int i)
        {
            if ((i >= 0) && (i < downloaders.Count()))
            {
                downloaders[i] = new TipoDescarga();
                downloaders[i].ResumableDownloadCompleted += new EventHandler<ResumableDownloadCompletedEventArgs>(downloader_OnDownloadComplete);
                downloaders[i].ResumableDownloadProgress += new EventHandler<ResumableDownloadProgressEventArgs>(downloader_OnBytesReceived);
                downloaders[i].ResumableDownloadError += new EventHandler<ResumableDownloadErrorEventArgs>(downloader_OnDownloadError);
            }


        }


        /// <summary>
        /// Detaching before Dispose keeps a disposed downloader from calling back into this class.
        /// The null slot then counts as free.
        /// </summary>
        private void liberarDescargador(int i)
        {
            if (downloaders[i] != null)
            {
                if ((i >= 0) && (i < downloaders.Count()))
                {
                    downloaders[i].ResumableDownloadCompleted -= new EventHandler<ResumableDownloadCompletedEventArgs>(downloader_OnDownloadComplete);
                    downloaders[i].ResumableDownloadProgress -= new EventHandler<ResumableDownloadProgressEventArgs>(downloader_OnBytesReceived);
                    downloaders[i].ResumableDownloadError -= new EventHandler<ResumableDownloadErrorEventArgs>(downloader_OnDownloadError);
                }

                downloaders[i].Dispose();
                downloaders[i] = null;
            }
        }

        private void liberarDescargadores()
        {
            for (int i = 0; i < downloaders.Count(); i++)
            {

                liberarDescargador(i);
            }
        }

        /// <summary>
        /// Appends the whole of file2 to the end of file1 in 1 MiB reads, then deletes file2. If
        /// either file is missing, nothing changes.
        /// </summary>
        private void JoinFiles(string file1, string file2)
        {
            if (File.Exists(file1) && File.Exists(file2))
            {
                if (file2.Length == 0)
                    return;

                BinaryReader reader = new BinaryReader(File.OpenRead(file2));
                BinaryWriter writer = new BinaryWriter(File.OpenWrite(file1));
                writer.Seek(0, SeekOrigin.End);

                int bytesRead;
                byte[] buffer = new byte[1048576];
                bytesRead = 1;
                while (bytesRead > 0)
                {
                    bytesRead = reader.Read(buffer, 0, buffer.Length);
                    if (bytesRead > 0)
                        writer.Write(buffer, 0, bytesRead);
                }

                reader.Close();
                writer.Close();
                File.Delete(file2);
            }
        }

        /// <summary>
        /// Called when nothing is pending and every slot is free. If a big-file join starts,
        /// completion is left to the join handlers. Otherwise, including when no big file is
        /// pending, the run ends here: the queue is cleared and ResumableDownloadCompleted is
        /// raised.
        /// </summary>
        private void filesDownloadCompleted()
        {
            bool joinFilesOfFirstPendingBigFileResult = false;

            if (bigFilesList != null && bigFilesList.Count > 0)
            {
                this.OnResumableDownloadJoiningBigFilesStarted();

                joinFilesOfFirstPendingBigFileResult = joinFilesOfFirstPendingBigFile();
                if (!joinFilesOfFirstPendingBigFileResult)
                {
                    this.OnResumableDownloadJoiningBigFilesCompleted();
                    clearBigFilesList();
                }
            }
            
            if (!joinFilesOfFirstPendingBigFileResult)
            {
                state = 0;
                clearFilesList();
                this.OnResumableDownloadCompleted();
            }
        }

        /// <summary>
        /// e.DownloadId is the slot index passed to descargar, so this frees exactly the slot that
        /// finished. Messages are pumped before the slots are refilled, and the refill may end the
        /// run when nothing is left.
        /// </summary>
        private void downloader_OnDownloadComplete(object sender, ResumableDownloadCompletedEventArgs e)
        {
            liberarDescargador(e.DownloadId);
            this.numDownloadedFiles++;

            Application.DoEvents();
            asignarDescargadores();

        }

        /// <summary>
        /// Starts a new thread that joins the parts of the first big file with State 0 and returns
        /// true, or returns false when none is pending. The choice rests on BigFileClass.State,
        /// which this class never sets. Handlers are attached here and detached when that file
        /// reports completion or an error.
        /// </summary>
        private bool joinFilesOfFirstPendingBigFile()
        {

            var bigFilePendingProcessing = bigFilesList.Where(bigFile => bigFile.State == 0);
            if (bigFilePendingProcessing.Count() != 0)
            {
                BigFileClass bigFile = bigFilePendingProcessing.First();
                bigFile.FileJoinerProgress += new EventHandler<PartialJoinEventArgs>(bigFile_OnPartialJoin);
                bigFile.FileJoinerCompleted += new EventHandler<JoinCompletedEventArgs>(bigFile_OnJoinCompleted);
                bigFile.FileJoinerError += new EventHandler<JoinErrorEventArgs>(bigFile_OnJoinError);

                bigFile.FileJoinerThread = new Thread(new ThreadStart(bigFile.JoinAllFileParts));
                bigFile.FileJoinerThread.Start();
                return true;
            }

            else
            {
                return false;
            }

        }

        /// <summary>
        /// Joins run one after another: each completion detaches from the finished file and starts
        /// the next. After the last one, the big-file list is cleared, the state goes back to 0 and
        /// completion is raised.
        /// </summary>
        private void bigFile_OnJoinCompleted(object sender, JoinCompletedEventArgs e)
        {
            var bigFile = bigFilesList.Where(bigFileAux => bigFileAux.FileId == e.FileId);
            if (bigFile.Count() > 0)
            {
                BigFileClass fichero = bigFile.First();
                fichero.FileJoinerProgress -= new EventHandler<PartialJoinEventArgs>(bigFile_OnPartialJoin);
                fichero.FileJoinerCompleted -= new EventHandler<JoinCompletedEventArgs>(bigFile_OnJoinCompleted);
                fichero.FileJoinerError -= new EventHandler<JoinErrorEventArgs>(bigFile_OnJoinError);
            }
            if (!joinFilesOfFirstPendingBigFile())
            {
                clearBigFilesList();
                this.OnResumableDownloadJoiningBigFilesCompleted();
                state = 0;
                clearFilesList();
                this.OnResumableDownloadCompleted();
            }
        }

        /// <summary>
        /// A failed join is reported and its thread reference cleared. The remaining big files are
        /// still joined, so the run still ends with the completed event.
        /// </summary>
        private void bigFile_OnJoinError(object sender, JoinErrorEventArgs e)
        {
            var bigFile = bigFilesList.Where(bigFileAux => bigFileAux.FileId == e.FileId);
            if (bigFile.Count() > 0)
            {
                BigFileClass fichero = bigFile.First();
                fichero.FileJoinerProgress -= new EventHandler<PartialJoinEventArgs>(bigFile_OnPartialJoin);
                fichero.FileJoinerCompleted -= new EventHandler<JoinCompletedEventArgs>(bigFile_OnJoinCompleted);
                fichero.FileJoinerError -= new EventHandler<JoinErrorEventArgs>(bigFile_OnJoinError);
                fichero.FileJoinerThread = null;
            }

            DownloadErrorEventArgs ev = new DownloadErrorEventArgs();
            ev.ErrorId = e.ErrorId;
            ev.Description = e.Description;
            this.OnResumableDownloadError(ev);

            if (!joinFilesOfFirstPendingBigFile())
            {
                clearBigFilesList();
                this.OnResumableDownloadJoiningBigFilesCompleted();
                state = 0;
                clearFilesList();
                this.OnResumableDownloadCompleted();
            }

        }

        /// <summary>
        /// The total, filesToJoin, counts the parts after the first of every big file added,
        /// including parts skipped because they were already on disk.
        /// </summary>
        private void bigFile_OnPartialJoin(object sender, PartialJoinEventArgs e)
        {
            filesJoined = e.FilesJoined;

            BigFilePartialJoinEventArgs ev = new BigFilePartialJoinEventArgs();
            ev.FilesJoined = filesJoined;
            ev.TotalFiles = filesToJoin;
            this.OnResumableDownloadJoiningBigFilesProgress(ev);
        }

        /// <summary>
        /// The slot is freed and the file is not put back to pending. As with a download that fails
        /// to start, the run goes on: the free slots are refilled and completion follows the last
        /// file.
        /// </summary>
        private void downloader_OnDownloadError(object sender, ResumableDownloadErrorEventArgs e)
        {

            liberarDescargador(e.DownloadId);
            DownloadErrorEventArgs ev = new DownloadErrorEventArgs();
            ev.ErrorId = e.ErrorId;
            ev.Description = e.Description;
            this.OnResumableDownloadError(ev);

            asignarDescargadores();
        }

        /// <summary>
        /// Adds each event's BytesDownloaded to the running total and forwards it with the file
        /// name and the cache flag.
        /// </summary>
        private void downloader_OnBytesReceived(object sender, ResumableDownloadProgressEventArgs e)
        {
            totalBytesDownloaded = totalBytesDownloaded + e.BytesDownloaded;

            DownloadProgressEventArgs ev = new DownloadProgressEventArgs();
            ev.BytesDownloaded = e.BytesDownloaded;
            ev.TotalBytesDownloaded = totalBytesDownloaded;
            ev.TotalBytesToDownload = TotalBytesToDownload;
            ev.isCache = e.isCache;
            ev.FileName = e.FileName;
            
            this.OnResumableDownloadProgress(ev);

        }

        /// <summary>
        /// Every queued entry, whole file or part, enters here. Its FileSize adds to the total that
        /// comenzarDescarga checks.
        /// </summary>
        private void addFileToFilesList(string url, string localFile, double fileSize, int fileId, int partId, double firstByteToDownload, double lastByteToDownload, bool resume)
        {
            FileToDownloadClass file = new FileToDownloadClass();
            file.FileId = fileId;
            file.PartId = partId;
            file.State = 0;
            file.Url = url;
            file.FileSize = fileSize;
            file.LocalFile = localFile;
            file.FirstByteToDownload = firstByteToDownload;
            file.LastByteToDownload = lastByteToDownload;
            file.Resume = resume;

            this.filesToDownloadList.Add(file);
            calculatedTotalBytesToDownload = calculatedTotalBytesToDownload + file.FileSize;

        }

        /// <summary>
        /// The list is emptied in place rather than replaced. TotalBytesToDownload and the
        /// downloaded total are kept.
        /// </summary>
        public void clearFilesList()
        {
            this.filesToDownloadList.Clear();
            this.calculatedTotalBytesToDownload = 0;
            this.bytesCorrectedFromBigFile = 0;
        }

        /// <summary>
        /// Sets the list to null after clearing, so filesDownloadCompleted skips joining until
        /// addBigFile creates a new list.
        /// </summary>
        public void clearBigFilesList()
        {
            this.bigFilesList.Clear();
            this.bigFilesList = null;
            this.filesToJoin = 0;
        }

        public int getFileId()
        {
            fileIdCounter++;
            return fileIdCounter;
        }

        /// <summary>
        /// Splits a file into parts of bigFilePartMaximumLength bytes and queues them with byte
        /// ranges. Example with 524,288,000-byte parts and a 1,258,291,200-byte file: ceil(2.4)
        /// gives 3 parts and filesToJoin rises by 2.
        /// </summary>
        public void addBigFile(string url, string localFile, double fileSize, bool resume)
        {

            
            int correccionFicheros = 0;

            // Normalized only for the directory check and the target path. The queued entries keep
            // the name as passed.
            string sLocalFileNameAux = localFile.Replace("/", @"\");
            if ((sLocalFileNameAux.Substring(0, 1) == @"\") && (this.DownloadDirectory.Substring(downloadDirectory.Length - 1, 1) == @"\"))
            {
                sLocalFileNameAux = sLocalFileNameAux.Substring(1);
            }
            if (!isInsideDownloadDirectory(sLocalFileNameAux))
            {
                DownloadErrorEventArgs e = new DownloadErrorEventArgs();
                e.ErrorId = 102;
                e.Description = "File " + localFile + " is outside the download directory";
                this.OnResumableDownloadError(e);
                return;
            }

            double FirstByteToDownload;
            double LastByteToDownload;
            double PartLength;
            // When called from addFile, the size is always above the part length, so there are at
            // least 2 parts.
            int PartsNumber = Decimal.ToInt32(Math.Ceiling((decimal)(fileSize / bigFilePartMaximumLength)));
            filesToJoin += PartsNumber - 1;
            double bytesLocalFile = 0;

            int FileId = getFileId();
            BigFileClass bigFile = new BigFileClass(bigFilePartMaximumLength);
            bigFile.LocalFile = this.DownloadDirectory + sLocalFileNameAux;
            // Only whole parts of an existing file count. getLocalFileSize gives -1 if the length
            // can't be read.
            if (File.Exists(bigFile.LocalFile))
            {

                bytesLocalFile = this.getLocalFileSize(bigFile.LocalFile);
                // Example: 629,145,600 bytes on disk gives (629,145,600 − 104,857,600) /
                // 524,288,000 = 1, so part 1 counts as present and only parts 2 and 3 are queued.
                correccionFicheros = (int)((bytesLocalFile - (bytesLocalFile % bigFilePartMaximumLength)) / bigFilePartMaximumLength);
            }
            bigFile.Parts = PartsNumber;
            bigFile.FileId = FileId;
            if (this.bigFilesList == null)
                this.bigFilesList = new List<BigFileClass>();
            this.bigFilesList.Add(bigFile);

            if (correccionFicheros > 0)
            {
                // The skipped bytes of every big file add up here, and comenzarDescarga subtracts
                // them from the expected total.
                this.bytesCorrectedFromBigFile += bytesLocalFile - (bytesLocalFile % bigFilePartMaximumLength);
            }

            for (int j = 1 + correccionFicheros; j <= PartsNumber; j++)
            {
                string localFileNew;

                // Part 1 writes to the target name itself and later parts go to "<name>.ralmetec.<n>",
                // which is what the joiner appends onto part 1.
                if (j == 1)
                    localFileNew = localFile;
                else
                    localFileNew = localFile + ".ralmetec." + j.ToString();

                // Part j starts at (j − 1) times the part length. Part 2 of the example runs from
                // 524,288,000 to 1,048,575,999.
                FirstByteToDownload = (j - 1) * bigFilePartMaximumLength;

                // The last part takes whatever is left, 209,715,200 bytes in the example, and its
                // LastByteToDownload is set to fileSize.
                if (j == PartsNumber)
                {
                    LastByteToDownload = fileSize;
                    PartLength = fileSize - FirstByteToDownload;
                }
                else
                {
                    LastByteToDownload = (j * bigFilePartMaximumLength) - 1;
                    PartLength = bigFilePartMaximumLength;
                }

                addFileToFilesList(url, localFileNew, PartLength, FileId, j, FirstByteToDownload, LastByteToDownload, resume);
            }
        }

        /// <summary>
        /// Returns the length in bytes, or -1 when it can't be read, for example when the file does
        /// not exist.
        /// </summary>
        private double getLocalFileSize(string filePath)
        {
            long bytes = -1;

            try { bytes = (new FileInfo(filePath)).Length; }
            catch (Exception ex) { };
            return bytes;

        }

        /// <summary>
        /// Resolves the directory and the joined path to full paths. The result must be strictly
        /// longer than the directory and start with it, ignoring case. Example: "..\x.dat" under
        /// c:\temp\Downloads\ resolves to c:\temp\x.dat and fails, and the directory itself fails
        /// on length. Any exception during resolution counts as outside. An empty directory stands
        /// for the current directory.
        /// </summary>
        private bool isInsideDownloadDirectory(string localFile)
        {
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(this.downloadDirectory) ? "." + Path.DirectorySeparatorChar : this.downloadDirectory);
                string fullPath = Path.GetFullPath(this.downloadDirectory + localFile);
                return fullPath.Length > basePath.Length && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the size on disk equals fileSize exactly. A missing file gives -1 and so
        /// returns false.
        /// </summary>
        private bool bigFileIsFullyDownloaded(string localFile, double fileSize)
        {
            if (getLocalFileSize(this.DownloadDirectory + localFile) == fileSize)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Unlike the other paths, this strips a leading backslash whatever the directory ends
        /// with. A file larger than one part is split into parts, except when splitting is off, or
        /// when resume is on and the file is already complete on disk; then it is queued as one
        /// whole entry.
        /// </summary>
        public void addFile(string url, string localFile, double fileSize, bool resume)
        {

            int iFileId;
            localFile = localFile.Replace("/", @"\");
            if ((localFile.Substring(0, 1) == @"\"))
                localFile = localFile.Substring(1);

            if (!isInsideDownloadDirectory(localFile))
            {
                DownloadErrorEventArgs e = new DownloadErrorEventArgs();
                e.ErrorId = 102;
                e.Description = "File " + localFile + " is outside the download directory";
                this.OnResumableDownloadError(e);
                return;
            }

            if ((fileSize > this.bigFilePartMaximumLength) && this.splitBigFiles)
            {
                if (resume)
                {
                    if (this.bigFileIsFullyDownloaded(localFile, fileSize))
                    {
                        iFileId = getFileId();
                        addFileToFilesList(url, localFile, fileSize, iFileId, 1, -1, -1, resume);
                    }
                    else
                    {
                        addBigFile(url, localFile, fileSize, resume);
                    }

                }
                else
                    addBigFile(url, localFile, fileSize, resume);
            }
            else
            {
                iFileId = getFileId();
                addFileToFilesList(url, localFile, fileSize, iFileId, 1, -1, -1, resume);
            }
        }

        private delegate void SafeOnBigFileJoinCompleted();
        private delegate void SafeOnBigFilePartialJoin();

        /// <summary>
        /// One queue entry. It is a whole file when FirstByteToDownload is -1; otherwise it is one
        /// byte-range part with PartId 1 or higher and the FileId shared by its file.
        /// </summary>
        private class FileToDownloadClass
        {
            private int fileId;
            private int partId;
            public int FileId
            {
                get { return this.fileId; }
                set { this.fileId = value; }
            }

            public int PartId
            {
                get { return this.partId; }
                set { this.partId = value; }
            }

            private int state;

            private bool resume;
            private double firstByteToDownload;
            private double lastByteToDownload;

            private string url;
            private string localFile;
            private double fileSize;

            public bool Resume
            {
                get { return resume; }
                set { resume = value; }

            }
            public double FirstByteToDownload
            {
                get { return firstByteToDownload; }
                set { firstByteToDownload = value; }

            }
            public double LastByteToDownload
            {
                get { return lastByteToDownload; }
                set { lastByteToDownload = value; }
            }

            /// <summary>
            /// 0 means pending, 1 handed to a slot, and 2 paused or cancelled, as set by
            /// DownloadClass.
            /// </summary>
            public int State
            {
                get { return this.state; }
                set { this.state = value; }
            }

            public double FileSize
            {
                get { return this.fileSize; }
                set { this.fileSize = value; }
            }

            public string Url
            {
                get { return this.url; }
                set { this.url = value; }
            }

            public string LocalFile
            {
                get { return this.localFile; }
                set { this.localFile = value; }
            }


            private long size;

            public long Size
            {
                get { return this.size; }
                set { this.size = value; }
            }
        }


        /// <summary>
        /// Wraps one WebClientEx for one slot and forwards its completion, progress and error
        /// events. Its state is 0 when idle, 1 when downloading and 2 when paused, and this decides
        /// what Pausar and Cancelar do.
        /// </summary>
        private class TipoDescarga
        {
            private int state = 0;
            private double downloadedBytes;
            private double totalBytesToDownload;
            private bool resumable = true;
            private string urlDescarga = "";
            private string localFile = "";
            private bool isDead = false;

            private WebClientEx fileDownloader;

            public bool IsDead
            {
                get { return isDead; }
            }

            /// <summary>
            /// Detaches and disposes the WebClientEx and marks the wrapper dead, swallowing any
            /// exceptions. A second call finds the field null and does nothing more.
            /// </summary>
            public void Dispose()
            {
                isDead = true;
                try
                {
                    if (fileDownloader != null)
                    {
                        fileDownloader.ResumableDownloadCompleted -= new EventHandler<ResumableDownloadCompletedEventArgs>(downloader_DownloadFileCompleted);
                        fileDownloader.ResumableDownloadProgress -= new EventHandler<ResumableDownloadProgressEventArgs>(downloader_DownloadProgressChanged);
                        fileDownloader.ResumableDownloadError -= new EventHandler<ResumableDownloadErrorEventArgs>(downloader_DownloadFileError);

                        fileDownloader.Dispose();
                        fileDownloader = null;
                    }
                }
                catch (Exception ex) { };

            }

            /// <summary>
            /// Each instance creates its own WebClientEx and subscribes to its three events.
            /// </summary>
            public TipoDescarga()
            {
                isDead = false;
                if (fileDownloader != null)
                {
                    fileDownloader.ResumableDownloadCompleted -= new EventHandler<ResumableDownloadCompletedEventArgs>(downloader_DownloadFileCompleted);
                    fileDownloader.ResumableDownloadProgress -= new EventHandler<ResumableDownloadProgressEventArgs>(downloader_DownloadProgressChanged);
                    fileDownloader.ResumableDownloadError -= new EventHandler<ResumableDownloadErrorEventArgs>(downloader_DownloadFileError);

                    fileDownloader.Dispose();
                    fileDownloader = null;
                }
                fileDownloader = new WebClientEx();
                fileDownloader.ResumableDownloadCompleted += new EventHandler<ResumableDownloadCompletedEventArgs>(downloader_DownloadFileCompleted);
                fileDownloader.ResumableDownloadProgress += new EventHandler<ResumableDownloadProgressEventArgs>(downloader_DownloadProgressChanged);
                fileDownloader.ResumableDownloadError += new EventHandler<ResumableDownloadErrorEventArgs>(downloader_DownloadFileError);
            }

            public bool Resumable
            {
                get { return fileDownloader.Resumable; }
                set { fileDownloader.Resumable = value; }
            }


            /// <summary>
            /// Example: "a/b/c.zip" gives "c.zip", and a path with no '/' comes back unchanged.
            /// </summary>
            private string cogerNombreFichero(string path)
            {
                string[] arrayString = path.Split('/');
                string sFileName = "";
                if (arrayString.Length != 0)
                    sFileName = arrayString[arrayString.Length - 1];
                else
                    sFileName = path;
                return sFileName;
            }

            public void procesoDescarga(string cUrl, string StrFileName, int lStartPos)
            {
            }

            protected virtual void OnResumableDownloadCompleted(ResumableDownloadCompletedEventArgs e)
            {
                if (this.ResumableDownloadCompleted != null)
                {
                    this.ResumableDownloadCompleted(this, e);
                }
            }

            protected virtual void OnResumableDownloadError(ResumableDownloadErrorEventArgs e)
            {
                if (this.ResumableDownloadError != null)
                {
                    this.ResumableDownloadError(this, e);
                }
            }

            protected virtual void OnResumableDownloadProgress(ResumableDownloadProgressEventArgs e)
            {
                if (this.ResumableDownloadProgress != null)
                {
                    this.ResumableDownloadProgress(this, e);
                }

            }

            public event EventHandler<ResumableDownloadCompletedEventArgs> ResumableDownloadCompleted;

            public event EventHandler<ResumableDownloadCompletedEventArgs> ResumableDownloadStart;

            public event EventHandler<ResumableDownloadProgressEventArgs> ResumableDownloadProgress;
            public event EventHandler<ResumableDownloadErrorEventArgs> ResumableDownloadError;

            /// <summary>
            /// Treats BytesDownloaded as a running count for this download: events of 100 then 250
            /// give 100 and then 150 new bytes, leaving downloadedBytes at 250. The event itself is
            /// forwarded unchanged.
            /// </summary>
            private void downloader_DownloadProgressChanged(object sender, ResumableDownloadProgressEventArgs e)
            {
                double bytesIn = e.BytesDownloaded;

                double newBytesDownloaded = bytesIn - downloadedBytes;

                downloadedBytes = downloadedBytes + newBytesDownloaded;

                OnResumableDownloadProgress(e);
            }

            /// <summary>
            /// The WebClientEx is detached and disposed before the event is raised. So when
            /// DownloadClass frees the slot and disposes this wrapper, the field is already null.
            /// </summary>
            private void downloader_DownloadFileCompleted(object sender, ResumableDownloadCompletedEventArgs eventArgs)
            {
                state = 0;

                urlDescarga = "";

                if (fileDownloader != null)
                {
                    fileDownloader.ResumableDownloadCompleted -= new EventHandler<ResumableDownloadCompletedEventArgs>(downloader_DownloadFileCompleted);

                    fileDownloader.ResumableDownloadProgress -= new EventHandler<ResumableDownloadProgressEventArgs>(downloader_DownloadProgressChanged);

                    fileDownloader.ResumableDownloadError -= new EventHandler<ResumableDownloadErrorEventArgs>(downloader_DownloadFileError);

                    fileDownloader.Dispose();
                    fileDownloader = null;
                }

                this.OnResumableDownloadCompleted(eventArgs);
            }

            /// <summary>
            /// The error is raised first. When the download id names this slot, DownloadClass's
            /// handler frees it, which disposes this wrapper and nulls the field, so the cleanup
            /// below is skipped on that path.
            /// </summary>
            private void downloader_DownloadFileError(object sender, ResumableDownloadErrorEventArgs eventArgs)
            {
                this.OnResumableDownloadError(eventArgs);
                if (fileDownloader != null)
                {
                    fileDownloader.ResumableDownloadCompleted -= new EventHandler<ResumableDownloadCompletedEventArgs>(downloader_DownloadFileCompleted);

                    fileDownloader.ResumableDownloadProgress -= new EventHandler<ResumableDownloadProgressEventArgs>(downloader_DownloadProgressChanged);

                    fileDownloader.ResumableDownloadError -= new EventHandler<ResumableDownloadErrorEventArgs>(downloader_DownloadFileError);

                    fileDownloader.Dispose();
                    fileDownloader = null;
                }
            }

            /// <summary>
            /// Any exception while starting the download becomes return code 9 with error 493 and
            /// the exception text. asignarDescargador reports that as an error and counts the entry
            /// as done.
            /// </summary>
            public int comenzarDescargaWebClientEx(string cUrl, string localFile, double fileSize, int iDownloadId, bool resume, ref double localFileSize, ref int errorNum, ref string errorDescription)
            {

                try
                {
                    return this.fileDownloader.downloadFile(cUrl, localFile, fileSize, iDownloadId, resume, ref localFileSize, ref errorNum, ref errorDescription);
                }

                catch (Exception ex)
                {
                    errorDescription = ex.ToString();
                    errorNum = 493;
                    return 9;
                }

            }

            /// <summary>
            /// Same as the whole-file case, but for a byte range and with error 497.
            /// </summary>
            public int comenzarDescargaExWebClientEx(string cUrl, string localFile, double fileSize, int iDownloadId, double iFirstByteToDownload, double iLastByteToDownload, bool resume, ref double localFileSize, ref int errorNum, ref string errorDescription)
            {

                try
                {
                    return this.fileDownloader.downloadFileEx(cUrl, localFile, fileSize, iDownloadId, iFirstByteToDownload, iLastByteToDownload, resume, ref localFileSize, ref errorNum, ref errorDescription);
                }

                catch (Exception ex)
                {
                    errorDescription = ex.ToString();
                    errorNum = 497;
                    return 9;
                }

            }

            /// <summary>
            /// Records the target before starting, so Cancelar can delete the local file later.
            /// Only this path stores the resume flag.
            /// </summary>
            public int descargar(string url, string filePath, double fileSize, int iDownloadId, bool resume, ref double localFileSize, ref int errorNum, ref string errorDescription)
            {
                state = 1;
                resumable = resume;
                downloadedBytes = 0;

                urlDescarga = url;

                localFile = filePath;

                totalBytesToDownload = fileSize;


                return this.comenzarDescargaWebClientEx(urlDescarga, localFile, fileSize, iDownloadId, resume, ref localFileSize, ref errorNum, ref errorDescription);
            }

            public int descargarEx(string url, string filePath, double fileSize, int iDownloadId, double iFirstByteToDownload, double iLastByteToDownload, bool resume, ref double localFileSize, ref int errorNum, ref string errorDescription)
            {
                state = 1;
                downloadedBytes = 0;

                urlDescarga = url;

                localFile = filePath;

                totalBytesToDownload = fileSize;

                return this.comenzarDescargaExWebClientEx(urlDescarga, localFile, fileSize, iDownloadId, iFirstByteToDownload, iLastByteToDownload, resume, ref localFileSize, ref errorNum, ref errorDescription);

            }


            /// <summary>
            /// Clears the target and URL and returns to idle without touching the WebClientEx.
            /// </summary>
            public void Initialize()
            {

                localFile = "";
                urlDescarga = "";
                state = 0;


            }

            /// <summary>
            /// The WebClientEx is paused only when a download is running, but the state becomes 2
            /// in every case. A later Cancelar then deletes the local file.
            /// </summary>
            public void Pausar()
            {
                if (state == 1)
                {
                    fileDownloader.Pause();
                }
                state = 2;
            }

            /// <summary>
            /// Deletes the file at the path from the last descargar or descargarEx, if it exists.
            /// </summary>
            private void eliminarDescarga()
            {
                if (System.IO.File.Exists(localFile))
                {
                    System.IO.File.Delete(localFile);
                }
            }

            /// <summary>
            /// A running download is cancelled. A paused one has its local file deleted and the
            /// wrapper returns to idle. An idle one is left alone.
            /// </summary>
            public void Cancelar()
            {
                if (state == 1)
                    fileDownloader.Cancel();
                else if (state == 2)
                {
                    eliminarDescarga();
                    state = 0;
                }
            }

            public bool Disponible()
            {
                if (state == 0)
                    return true;
                else
                    return false;
            }
        }
    }
}
