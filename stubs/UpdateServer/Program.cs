// Stand-in for the servers that launcherUpdate reaches and that cannot be reached here: the
// release and update server (files over HTTP, with byte ranges) and the notification server
// (POST /unilogin/launcherinfo.php). It serves one folder on 127.0.0.1 and appends to a log one
// line for each file asked for ("GET <path> <status>") and the plain text of each notification.
// Usage: UpdateServer.exe <folder> <port> <log file>
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace UpdateServer
{
    class Program
    {
        // The key and IV that FormUpdater.encodeLauncherInfoString hands to FormUpdater.encrypt.
        const string SecretKey = "ENCRYPTION_KEY_PLACEHOLDER";
        const string InitVector = "IV_PLACEHOLDER";

        static string folder;
        static string logFile;
        static readonly object logLock = new object();

        static void Main(string[] args)
        {
            folder = Path.GetFullPath(args[0]);
            logFile = Path.GetFullPath(args[2]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Serving " + folder + " on 127.0.0.1:" + args[1]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => answer(context));
            }
        }

        static void answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/unilogin/launcherinfo.php")
                {
                    response.StatusCode = notification(context.Request) ? 200 : 400;
                }
                else
                {
                    sendFile(context.Request, response);
                    log("GET " + context.Request.Url.AbsolutePath + " " + response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Reads the form field p whatever the Content-Type says, decrypts it as
        /// FormUpdater.encrypt encrypted it and logs the plain text. False when it can't.
        /// </summary>
        static bool notification(HttpListenerRequest request)
        {
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string p = HttpUtility.ParseQueryString(body)["p"];
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = fixedLength(SecretKey, 32);
                    aes.IV = fixedLength(InitVector, 16);
                    byte[] data = Convert.FromBase64String(p);
                    byte[] plain = aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
                    log(Encoding.UTF8.GetString(plain));
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Notification not read: " + ex.Message);
                return false;
            }
        }

        static byte[] fixedLength(string text, int length)
        {
            byte[] bytes = new byte[length];
            byte[] source = Encoding.UTF8.GetBytes(text);
            Buffer.BlockCopy(source, 0, bytes, 0, Math.Min(length, source.Length));
            return bytes;
        }

        /// <summary>
        /// Sends the file under the folder that the path names: whole, or the byte range that a
        /// "Range: bytes=first-[last]" header asks for (a last byte past the end means the end).
        /// </summary>
        static void sendFile(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/')));
            if (!path.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            using (FileStream file = File.OpenRead(path))
            {
                long first = 0;
                long last = file.Length - 1;
                string range = request.Headers["Range"];
                if (range != null && range.StartsWith("bytes="))
                {
                    string[] bounds = range.Substring(6).Split('-');
                    first = long.Parse(bounds[0]);
                    if (bounds[1] != "")
                    {
                        last = Math.Min(last, long.Parse(bounds[1]));
                    }
                    if (first > last)
                    {
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", "bytes */" + file.Length);
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + first + "-" + last + "/" + file.Length);
                }
                response.ContentLength64 = last - first + 1;
                file.Position = first;
                byte[] buffer = new byte[65536];
                long left = response.ContentLength64;
                while (left > 0)
                {
                    int count = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    response.OutputStream.Write(buffer, 0, count);
                    left -= count;
                }
            }
        }

        static void log(string line)
        {
            lock (logLock)
            {
                File.AppendAllText(logFile, line + Environment.NewLine);
            }
        }
    }
}
