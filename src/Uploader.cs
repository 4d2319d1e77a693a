/*
 * Uploads one image as a multipart/form-data POST on a background thread and parses the XML reply.
 * BeginUpload starts the worker, which streams SourceStream to Target while updating Progress,
 * then reads the result and image elements to set ResponseURL and Status. Status and Progress
 * raise their events only when the value actually changes.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Specialized;
using System.Xml;
using System.Windows.Forms;
using RenviRen.Properties;

namespace RenviRen {
    /// <summary>
    /// Runs one upload on a background thread and reports progress and status through events raised
    /// on that thread (Uploading on the caller's), so UI handlers need to marshal back to the form
    /// thread.
    /// </summary>
    public class Uploader {
        event EventHandler onProgressChanged;
        event EventHandler onStatusChanged;
        /// <summary>
        /// Held so CancelUpload can abort the request that the worker is writing or waiting on.
        /// </summary>
        HttpWebRequest oRequest;
        UploaderStatus status = UploaderStatus.Stop;
        int progress = 0;
        Thread thread;
        public string Target {
            get;
            set;
        }
        public string SourceName {
            get;
            set;
        }
        public Stream SourceStream {
            get;
            set;
        }
        public string ResponseURL { get; private set; }
        public UploaderStatus Status {
            get {
                return status;
            }
            // ErrorMessage is cleared on any change to a non-Error status, so it must be assigned
            // before Status becomes Error for StatusChanged handlers to see it.
            private set {
                if (status != value) {
                    status = value;
                    if (status != UploaderStatus.Error) {
                        this.ErrorMessage = "";
                    }
                    if (onStatusChanged != null) {
                        onStatusChanged(this, EventArgs.Empty);
                    }
                }
            }
        }
        public int Progress {
            get {
                return progress;
            }
            private set {
                if (progress != value) {
                    progress = value;
                    if (onProgressChanged != null)
                        onProgressChanged(this, EventArgs.Empty);
                }
            }
        }
        public string ErrorMessage { get; private set; }
        public event EventHandler ProgressChanged {
            add { onProgressChanged += value; }
            remove { onProgressChanged -= value; }
        }

        public event EventHandler StatusChanged {
            add { onStatusChanged += value; }
            remove { onStatusChanged -= value; }
        }
        public void BeginUpload() {
            if (this.Status == UploaderStatus.Uploading) {
                throw new InvalidOperationException("Can not call BeginUpload while Uploader.Status == Uploading");
            }
            // Set on the calling thread, so the first StatusChanged fires there; the worker's own
            // assignment to Uploading then raises nothing.
            this.Status = UploaderStatus.Uploading;
            thread = new Thread(new ThreadStart(Upload));
            thread.IsBackground = true;
            thread.Start();
        }
        public void CancelUpload() {
            // Exceptions from aborting or joining are swallowed, so Progress and Status may not be
            // reset.
            try {
                if (this.Status == UploaderStatus.Uploading) {
                    if (this.oRequest != null) {
                        this.oRequest.Abort();
                    }
                    this.thread.Abort();
                    // The aborted thread's catch sets Error, so Stop is set only once it has ended.
                    this.thread.Join();

                    this.Progress = 0;
                    this.Status = UploaderStatus.Stop;
                }
            } catch { }
        }
        private void Upload() {
            try {
                this.Progress = 0;
                this.Status = UploaderStatus.Uploading;

                string oRes = this.Upload(this.Target, SourceStream, SourceName);
                XmlDocument doc = new XmlDocument();
                // A null resolver stops the reply from loading external DTDs or entities.
                doc.XmlResolver = null;
                doc.LoadXml(oRes);
                // A reply without a result or image element makes SelectSingleNode return null,
                // and the resulting exception ends in Error with its message.
                if (doc.SelectSingleNode("//result").InnerText == "OK") {
                    this.Progress = 100;
                    this.ResponseURL = doc.SelectSingleNode("//image").InnerText;
                    this.Status = UploaderStatus.Success;
                }
                else {
                    // A reply whose result is not OK gives Error with an empty ErrorMessage,
                    // cleared when Uploading was set.
                    this.Status = UploaderStatus.Error;
                }
            } catch (Exception e) {
                this.ErrorMessage = e.Message;
                this.Status = UploaderStatus.Error;
            }
        } //thread upload
        /// <summary>
        /// Builds the body as the text fields, then the file part header, then the raw bytes of
        /// mem, then the closing boundary, and returns the reply text.
        /// </summary>
        private string Upload(string url, Stream mem, string filename) {
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("MAX_FILE_SIZE", "20000000");
            nvc.Add("UserKey", Settings.Default.UserKey);

            oRequest = (HttpWebRequest)WebRequest.Create(url);
            if (Settings.Default.ProxyCustom) {
                // A bad host or port throws here; a message box then blocks the worker until
                // dismissed and the upload continues.
                try {
                    oRequest.Proxy = new WebProxy(Settings.Default.ProxyHost, Settings.Default.ProxyPort);
                    oRequest.Proxy.Credentials = new NetworkCredential(Settings.Default.ProxyUsername, Settings.Default.ProxyPassword);
                } catch (Exception) {
                    MessageBox.Show("Proxy settings is not correct", "Note", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            // The boundary is the GUID's 32 hex digits, so it is unlikely to appear in the image
            // bytes.
            string boundary = Guid.NewGuid().ToString().Replace("-", "");
            oRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            oRequest.Method = "POST";

            string CrLf = "\r\n";
            string sFileForm = "--" + boundary + CrLf;
            sFileForm += string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"{2}",
                                                "uploadedfile", filename, CrLf);
            sFileForm += "Content-Type: image/jpeg " + CrLf + CrLf;
            string sForm = "";
            foreach (string key in nvc.Keys) {
                sForm += "--" + boundary + CrLf;
                sForm += string.Format("Content-Disposition: form-data; name=\"{0}\"; {1}", key, CrLf);
                sForm += CrLf + nvc[key] + CrLf;
            }
            byte[] buffer = Encoding.UTF8.GetBytes(sForm + sFileForm);
            string endStr = CrLf;
            endStr += string.Format("--{0}--{1}", boundary, CrLf);
            byte[] endBuffer = Encoding.UTF8.GetBytes(endStr);
            // The length is fixed before the stream is opened, and the loop reads all mem.Length
            // bytes of SourceStream from position zero.
            mem.Position = 0;
            // ContentLength must match the bytes written exactly and be set before
            // GetRequestStream. Example: 400 header bytes, a 1,000,000-byte file and 40 end bytes
            // give 1,000,440.
            oRequest.ContentLength = buffer.Length  + mem.Length + endBuffer.Length;
            int req_len = (int)oRequest.ContentLength;
            int sent_size = 0;
            Stream stream = oRequest.GetRequestStream();
            stream.Write(buffer, 0, buffer.Length);
            sent_size = buffer.Length;
            this.Progress = 100 * sent_size / req_len;
            byte[] buf = new byte[1024];
            while (true) {
                int size = this.SourceStream.Read(buf, 0, buf.Length);
                if (size == 0) break;
                stream.Write(buf, 0, size);
                sent_size += size;
                // Pauses at least a millisecond per 1024-byte chunk, about 1,000 pauses for a 1 MB
                // file.
                Thread.Sleep(1);
                // Floating-point here avoids overflowing 100*sent_size as int for bodies over
                // about 21 MB.
                this.Progress = Convert.ToInt32(100.0 * sent_size / req_len);
            }
            stream.Write(endBuffer, 0, endBuffer.Length);
            sent_size += endBuffer.Length;

            // The closing bytes bring sent_size to req_len, so Progress ends at 100; rounding may
            // reach 100 earlier, e.g. 99.996 after the file.
            this.Progress = Convert.ToInt32(100.0 * sent_size / req_len);

            
            // The request stream is closed before GetResponse so the body is complete.
            stream.Close();
            using (WebResponse response = oRequest.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                return reader.ReadToEnd();
            }
        }
    }
    /// <summary>
    /// Describes the Status of a Uploader.
    /// </summary>
    public enum UploaderStatus {
        Stop,
        Uploading,
        /// <summary>
        /// Set only after the reply's result is OK, with ResponseURL filled and Progress at 100.
        /// </summary>
        Success,
        Error
    }
}
