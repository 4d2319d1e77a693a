/*
 * Builds the window: a property grid over Settings.Default, Upload and Cancel buttons, a progress
 * bar, a status label and a read-only box for the returned address. Upload asks for a JPEG, copies
 * its bytes into memory, points the one shared Uploader at the configured upload URL and starts
 * it. The Uploader's progress and status events are sent back to the form's thread, where they
 * update the bar, the label and the address box. Closing the form saves the settings.
 */
using System;
using System.IO;
using System.Windows.Forms;
using RenviRen.Properties;

namespace RenviRen {
    /// <summary>
    /// The main window: the settings, an upload of a JPEG file with its progress and status, and
    /// the address that the service gives back.
    /// </summary>
    public class MainForm : Form {
        /// <summary>
        /// The one Uploader for the form's life: each click sets its source, name and target again
        /// before BeginUpload, and its events are subscribed once in the constructor.
        /// </summary>
        Uploader uploader = new Uploader();
        ProgressBar progressBar = new ProgressBar();
        Label statusLabel = new Label();
        TextBox urlBox = new TextBox();

        public MainForm() {
            this.Text = "RenviRen";
            this.ClientSize = new System.Drawing.Size(420, 400);

            // An edit in the grid reaches Settings.Default at once, so Program logs a new UserKey.
            PropertyGrid settingsGrid = new PropertyGrid();
            settingsGrid.SelectedObject = Settings.Default;
            settingsGrid.SetBounds(0, 0, 420, 260);
            Button uploadButton = new Button();
            uploadButton.Text = "Upload";
            uploadButton.SetBounds(10, 270, 90, 25);
            uploadButton.Click += new EventHandler(UploadButton_Click);
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.SetBounds(110, 270, 90, 25);
            cancelButton.Click += new EventHandler(CancelButton_Click);
            this.progressBar.SetBounds(10, 305, 400, 20);
            this.statusLabel.SetBounds(10, 335, 400, 20);
            this.urlBox.SetBounds(10, 365, 400, 20);
            this.urlBox.ReadOnly = true;
            this.Controls.AddRange(new Control[] { settingsGrid, uploadButton, cancelButton, this.progressBar, this.statusLabel, this.urlBox });

            this.uploader.ProgressChanged += new EventHandler(Uploader_ProgressChanged);
            this.uploader.StatusChanged += new EventHandler(Uploader_StatusChanged);
            this.FormClosed += new FormClosedEventHandler(MainForm_FormClosed);
        }

        private void UploadButton_Click(object sender, EventArgs e) {
            // A running upload still reads SourceStream, so it is left alone.
            if (this.uploader.Status == UploaderStatus.Uploading) return;
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "JPEG files|*.jpg;*.jpeg";
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The file is read whole when the user picks it, so the upload works from this
            // in-memory copy and not from the file on disk.
            this.uploader.SourceStream = new MemoryStream(File.ReadAllBytes(dialog.FileName));
            this.uploader.SourceName = Path.GetFileName(dialog.FileName);
            // The target is read from the settings at each click, so an address edited in the grid
            // applies from the next upload on.
            this.uploader.Target = Settings.Default.UploadURL;
            this.uploader.BeginUpload();
        }

        private void CancelButton_Click(object sender, EventArgs e) {
            this.uploader.CancelUpload();
        }

        // Uploader raises its events on its own thread, so the controls are changed on the form's.
        private void Uploader_ProgressChanged(object sender, EventArgs e) {
            this.BeginInvoke(new MethodInvoker(delegate {
                this.progressBar.Value = this.uploader.Progress;
            }));
        }

        private void Uploader_StatusChanged(object sender, EventArgs e) {
            this.BeginInvoke(new MethodInvoker(delegate {
                // The label shows the enum member's name, with the error message added after a
                // colon on Error.
                this.statusLabel.Text = this.uploader.Status.ToString();
                if (this.uploader.Status == UploaderStatus.Error) {
                    this.statusLabel.Text += ": " + this.uploader.ErrorMessage;
                }
                if (this.uploader.Status == UploaderStatus.Success) {
                    // The box changes only on Success, so after a failed or cancelled upload it
                    // still shows the last address received.
                    this.urlBox.Text = this.uploader.ResponseURL;
                }
            }));
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e) {
            // Saving here keeps the grid's edits for the next run.
            Settings.Default.Save();
        }
    }
}
