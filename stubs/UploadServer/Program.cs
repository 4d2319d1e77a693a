// Stand-in for the image-hosting service, which can't be had here. A POST of the multipart form
// that Uploader writes (fields MAX_FILE_SIZE and UserKey, file part uploadedfile) stores the file's
// bytes under a new name in a folder and answers <response><result>OK</result><image>ADDRESS
// </image></response>; a GET of ADDRESS serves the bytes back. A form with no file or an empty
// one gets a result other than OK.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenviRen {
    public static class UploadServer {
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "UploadServer");

        static void Main(string[] args) {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:8085/";
            Start(prefix);
            Console.WriteLine("Listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts serving on the prefix, each request on a pool thread; Stop() on the listener ends it.
        /// </summary>
        public static HttpListener Start(string prefix) {
            Directory.CreateDirectory(Folder);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Thread thread = new Thread(delegate () {
                while (true) {
                    HttpListenerContext context;
                    try {
                        context = listener.GetContext();
                    } catch (Exception) {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        static void Answer(HttpListenerContext context) {
            try {
                HttpListenerRequest request = context.Request;
                byte[] reply;
                if (request.HttpMethod == "POST") {
                    reply = Encoding.UTF8.GetBytes(Store(request));
                } else {
                    string path = Path.Combine(Folder, Path.GetFileName(request.Url.AbsolutePath));
                    if (!File.Exists(path)) {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        return;
                    }
                    reply = File.ReadAllBytes(path);
                }
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            } catch (Exception e) {
                // An upload that the client cancelled ends here.
                Console.WriteLine("Request failed: " + e.Message);
            }
        }

        static string Store(HttpListenerRequest request) {
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            // Latin-1 keeps one char for each byte, so the file's bytes come back unchanged.
            string form = Latin1.GetString(body.ToArray());
            string boundary = "--" + Regex.Match(request.ContentType, "boundary=(.+)").Groups[1].Value;
            string userKey = "";
            string fileName = null;
            byte[] file = null;
            foreach (string part in form.Split(new string[] { boundary }, StringSplitOptions.None)) {
                // A part is CRLF, its headers, an empty line, its content, then CRLF.
                int headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd < 0 || !part.EndsWith("\r\n")) continue;
                string headers = part.Substring(0, headerEnd);
                string content = part.Substring(headerEnd + 4, part.Length - headerEnd - 6);
                string name = Regex.Match(headers, "name=\"([^\"]*)\"").Groups[1].Value;
                if (name == "UserKey") {
                    userKey = Encoding.UTF8.GetString(Latin1.GetBytes(content));
                } else if (name == "uploadedfile") {
                    fileName = Regex.Match(headers, "filename=\"([^\"]*)\"").Groups[1].Value;
                    file = Latin1.GetBytes(content);
                }
            }
            if (file == null || file.Length == 0) {
                Console.WriteLine("UserKey:" + userKey + " sent no file");
                return "<response><result>No file</result></response>";
            }
            string stored = Guid.NewGuid().ToString("N") + Path.GetExtension(fileName);
            File.WriteAllBytes(Path.Combine(Folder, stored), file);
            Console.WriteLine("UserKey:" + userKey + " stored " + stored);
            return "<response><result>OK</result><image>" + request.Url.GetLeftPart(UriPartial.Authority) + "/" + stored + "</image></response>";
        }
    }
}
