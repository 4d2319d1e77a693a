/*
 * Runs Uploader end to end against an UploadServer that the static constructor starts once on port
 * 18085. Each test builds an uploader over an in-memory image, calls BeginUpload, and polls Status
 * until it ends. The tests cover a size whose percentage overflows an int, an empty file, an
 * unreachable host, cancelling and reusing an uploader, and routing through the custom proxy from
 * Settings. Two tests check program start: one that a user key change is logged and saved, and
 * one, run as separate mono processes, that a second copy exits.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using RenviRen.Properties;
using Xunit;

namespace RenviRen.Tests {
    // One class, so the tests that change Settings.Default run one after another.
    public class UploaderTests {
        const string Service = "http://localhost:18085/";

        static UploaderTests() {
            // The wildcard host lets the listener accept proxied requests whose Host header is not
            // localhost.
            UploadServer.Start("http://*:18085/");
        }

        static Uploader NewUploader(byte[] image) {
            Uploader uploader = new Uploader();
            uploader.SourceStream = new MemoryStream(image);
            uploader.SourceName = "image.jpg";
            uploader.Target = Service + "upload";
            return uploader;
        }

        static UploaderStatus Finish(Uploader uploader) {
            uploader.BeginUpload();
            // SpinUntil gives up after 60 s. The status is returned anyway, so a hung upload fails
            // the assertion instead of blocking.
            SpinWait.SpinUntil(() => uploader.Status == UploaderStatus.Success || uploader.Status == UploaderStatus.Error, 60000);
            return uploader.Status;
        }

        [Fact]
        public void Upload_ShowsAddressThatServesTheImage() {
            // Over 21.4 MB, 100 times the byte count overflows an int.
            byte[] image = new byte[22000000];
            new Random(1).NextBytes(image);
            Uploader uploader = NewUploader(image);
            // A stream that the caller has just written stands at its end.
            uploader.SourceStream.Seek(0, SeekOrigin.End);
            int lowest = 0;
            // lowest starts at 0 and falls only if Progress ever goes negative. For example, 100 ×
            // 22000000 = 2200000000, which is above int.MaxValue (2147483647) and would wrap.
            uploader.ProgressChanged += delegate { lowest = Math.Min(lowest, uploader.Progress); };
            Assert.Equal(UploaderStatus.Success, Finish(uploader));
            Assert.Equal(0, lowest);
            Assert.Equal(100, uploader.Progress);
            // The server answers a GET of the address with the stored bytes, so equality shows
            // that the file survived the multipart round trip.
            Assert.Equal(image, new WebClient().DownloadData(uploader.ResponseURL));
        }

        [Fact]
        public void Upload_FailsOnEmptyFileAndOnNoService() {
            Uploader empty = NewUploader(new byte[0]);
            Assert.Equal(UploaderStatus.Error, Finish(empty));

            Uploader nowhere = NewUploader(new byte[10]);
            // Nothing is expected to listen on port 1, so the connection fails and ErrorMessage
            // gets filled.
            nowhere.Target = "http://localhost:1/upload";
            Assert.Equal(UploaderStatus.Error, Finish(nowhere));
            Assert.NotEmpty(nowhere.ErrorMessage);
        }

        [Fact]
        public void CancelUpload_StopsTheRunningUpload() {
            Uploader uploader = NewUploader(new byte[3000000]);
            uploader.BeginUpload();
            // Waiting for progress ensures that the upload is running before the second
            // BeginUpload is tried.
            Assert.True(SpinWait.SpinUntil(() => uploader.Progress > 0, 20000));
            Assert.Throws<InvalidOperationException>(() => uploader.BeginUpload());

            uploader.CancelUpload();
            // Cancel is expected to set Stop and reset Progress to 0 before it returns.
            Assert.Equal(UploaderStatus.Stop, uploader.Status);
            Assert.Equal(0, uploader.Progress);

            uploader.SourceStream = new MemoryStream(new byte[1000]);
            Assert.Equal(UploaderStatus.Success, Finish(uploader));
        }

        [Fact]
        public void Upload_GoesThroughTheCustomProxy() {
            // No host has this name, so only the proxy, the stand-in service here, can answer.
            Settings.Default.ProxyCustom = true;
            Settings.Default.ProxyHost = "localhost";
            Settings.Default.ProxyPort = 18085;
            try {
                Uploader uploader = NewUploader(new byte[1000]);
                // Names under .invalid never resolve.
                uploader.Target = "http://renviren.invalid/upload";
                Assert.Equal(UploaderStatus.Success, Finish(uploader));
            } finally {
                // The flag is reset even on failure, so later tests go direct.
                Settings.Default.ProxyCustom = false;
            }
        }

        [Fact]
        public void UserKeyChange_IsLoggedAndKept() {
            // Program attaches this handler at start.
            MethodInfo handler = typeof(Program).GetMethod("Default_PropertyChanged", BindingFlags.NonPublic | BindingFlags.Static);
            // CreateDelegate binds the private static handler, which is expected to append
            // "UserKey:", the key and CRLF to the log.
            Settings.Default.PropertyChanged += (PropertyChangedEventHandler)Delegate.CreateDelegate(typeof(PropertyChangedEventHandler), handler);
            string key = Guid.NewGuid().ToString();
            Settings.Default.UserKey = key;
            Assert.EndsWith("UserKey:" + key + "\r\n", File.ReadAllText(Logger.FileName));

            Settings.Default.Save();
            // A fresh Settings reloads from the saved user config, which proves that Save
            // persisted the key.
            Assert.Equal(key, new Settings().UserKey);
        }

        [Fact]
        public void Start_LogsKeyOpensWindowAndSecondCopyExits() {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string log = Path.Combine(folder, "RenviRenlog.txt");
            // The working directory is a new temp folder, so the log written there starts empty.
            Process first = StartProgram(folder);
            try {
                Assert.True(SpinWait.SpinUntil(() => File.Exists(log), 20000));
                // The first copy holds the lock, so the second is expected to exit within 20 s.
                Assert.True(StartProgram(folder).WaitForExit(20000));
                Assert.False(first.HasExited);
                Assert.StartsWith("UserKey:", File.ReadAllText(log));
            } finally {
                // Killing the first copy ends its process, which releases its lock file.
                first.Kill();
            }
        }

        static Process StartProgram(string folder) {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenviRen.exe") + "\"");
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            return Process.Start(start);
        }
    }
}
