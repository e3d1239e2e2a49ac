/*
 * The updater window. On load it reads the instruction file, fills in the title, subtitle and
 * rendered release notes, and, when the action is 'update', runs UpdateRunner on a worker thread.
 * The runner reports back through Log, ShowFiles and ShowBytes, which switch to the UI thread via
 * OnUi because they are called from that background task. The Close button stays disabled until
 * loading fails, a non-update action finishes setup, or the run ends. Closing the form triggers
 * the runner's pending self-replacement.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Markdig;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalmeNix
{
    public class UpdaterForm : Form
    {
        private readonly string instructionPath;
        private readonly UpdateRunner runner;
        /// <summary>
        /// Null until the load succeeds; Log reads it.
        /// </summary>
        private StartupInstruction instruction;

        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel rootLayoutPanel;
        private Panel headerPanel;
        private Label titleLabel;
        private Label subtitleLabel;
        private Panel progressPanel;
        private Label statusCaptionLabel;
        private Label statusLabel;
        private Label progressCaptionLabel;
        private Label fileProgressLabel;
        private Label percentLabel;
        private ProgressBar bytesProgressBar;
        private SplitContainer contentSplitContainer;
        private GroupBox notesGroupBox;
        private WebBrowser markdownBrowser;
        private GroupBox logGroupBox;
        private RichTextBox logTextBox;
        private Panel footerPanel;
        private Label footerHintLabel;
        private Button closeButton;

        public UpdaterForm(string instructionPath)
        {
            this.instructionPath = instructionPath;
            runner = new UpdateRunner(this);
            InitializeComponent();
        }

        private async void UpdaterForm_Load(object sender, EventArgs e)
        {
            try
            {
                instruction = StartupInstruction.Load(instructionPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                statusLabel.Text = "Cannot read the instruction " + instructionPath + ": " + ex.Message;
                closeButton.Enabled = true;
                return;
            }
            Text = titleLabel.Text = instruction.Title;
            // A null template gives an empty subtitle. For example, 'Version {version}' with
            // Version '2.1' becomes 'Version 2.1'.
            subtitleLabel.Text = (instruction.SubtitleTemplate ?? "").Replace("{version}", instruction.Version);
            markdownBrowser.DocumentText = Markdown.ToHtml(instruction.Notes ?? "");
            // Panel1 holds the notes and Panel2 the log, so each switch hides one side.
            contentSplitContainer.Panel1Collapsed = !instruction.ShowNotes;
            contentSplitContainer.Panel2Collapsed = !instruction.ShowDetailsByDefault;
            if (instruction.Action != "update")
            {
                closeButton.Enabled = true;
                return;
            }
            statusLabel.Text = "Updating...";
            try
            {
                // Task.Run moves the whole run, manifest fetch included, off the UI thread. Its
                // exceptions reach this await, which resumes on the UI thread.
                await Task.Run(() => runner.RunAsync(instruction.Manifest));
            }
            catch (Exception ex)
            {
                Log("Error: " + ex.Message);
                statusLabel.Text = "Failed: " + ex.Message;
                closeButton.Enabled = true;
                return;
            }
            Log("Update done.");
            statusLabel.Text = "Done";
            closeButton.Enabled = true;
            if (instruction.AutoClose)
            {
                // Counts down once per second, so 3 shows 3 s, 2 s, then 1 s; a value of zero or
                // less closes at once.
                for (int seconds = instruction.AutoCloseDelaySeconds; seconds > 0; seconds--)
                {
                    footerHintLabel.Text = "Closing in " + seconds + " s";
                    await Task.Delay(1000);
                }
                Close();
            }
        }

        /// <summary>
        /// Runs the action synchronously on the UI thread, so a background caller waits until the
        /// control update finishes.
        /// </summary>
        private void OnUi(Action action)
        {
            if (InvokeRequired)
            {
                Invoke(action);
            }
            else
            {
                action();
            }
        }

        internal void Log(string line)
        {
            OnUi(() => logTextBox.AppendText(line + Environment.NewLine));
            if (instruction.WriteLogFile)
            {
                // Appends to update.log in the current directory with a sortable local timestamp.
                // This runs on the calling thread, not through OnUi.
                File.AppendAllText("update.log", DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
        }

        internal void ShowFiles(int done, int total)
        {
            OnUi(() => fileProgressLabel.Text = done + "/" + total);
        }

        internal void ShowBytes(long received, long total)
        {
            // Computed on the caller's thread and capped at 100; 40960 of 163840 bytes gives 25. A
            // total of 0 shows 0%.
            int percent = total > 0 ? (int)Math.Min(100, received * 100 / total) : 0;
            OnUi(() =>
            {
                bytesProgressBar.Value = percent;
                percentLabel.Text = percent + "%";
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Called after the base handler has raised FormClosed, so any pending executable swap
            // happens last.
            runner.CompleteSelfReplace();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            rootLayoutPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            headerPanel = new Panel { Dock = DockStyle.Fill };
            titleLabel = new Label { Dock = DockStyle.Top, Height = 28, Font = new Font(Font.FontFamily, 14F, FontStyle.Bold) };
            subtitleLabel = new Label { Dock = DockStyle.Top, Height = 20 };
            progressPanel = new Panel { Dock = DockStyle.Fill };
            statusCaptionLabel = new Label { Text = "Status:", Location = new Point(0, 4), Width = 70 };
            statusLabel = new Label { Text = "Starting...", Location = new Point(70, 4), Width = 600 };
            progressCaptionLabel = new Label { Text = "Files:", Location = new Point(0, 28), Width = 70 };
            fileProgressLabel = new Label { Text = "0/0", Location = new Point(70, 28), Width = 80 };
            percentLabel = new Label { Text = "0%", Location = new Point(150, 28), Width = 50 };
            bytesProgressBar = new ProgressBar { Location = new Point(200, 26), Width = 460, Maximum = 100 };
            contentSplitContainer = new SplitContainer { Dock = DockStyle.Fill };
            notesGroupBox = new GroupBox { Text = "Release notes", Dock = DockStyle.Fill };
            markdownBrowser = new WebBrowser { Dock = DockStyle.Fill };
            logGroupBox = new GroupBox { Text = "Log", Dock = DockStyle.Fill };
            logTextBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };
            footerPanel = new Panel { Dock = DockStyle.Fill };
            footerHintLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            closeButton = new Button { Text = "Close", Dock = DockStyle.Right, Enabled = false };
            closeButton.Click += (sender, e) => Close();

            headerPanel.Controls.Add(subtitleLabel);
            headerPanel.Controls.Add(titleLabel);
            progressPanel.Controls.AddRange(new Control[] { statusCaptionLabel, statusLabel, progressCaptionLabel, fileProgressLabel, percentLabel, bytesProgressBar });
            notesGroupBox.Controls.Add(markdownBrowser);
            logGroupBox.Controls.Add(logTextBox);
            contentSplitContainer.Panel1.Controls.Add(notesGroupBox);
            contentSplitContainer.Panel2.Controls.Add(logGroupBox);
            footerPanel.Controls.Add(footerHintLabel);
            footerPanel.Controls.Add(closeButton);
            rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            rootLayoutPanel.Controls.Add(headerPanel, 0, 0);
            rootLayoutPanel.Controls.Add(progressPanel, 0, 1);
            rootLayoutPanel.Controls.Add(contentSplitContainer, 0, 2);
            rootLayoutPanel.Controls.Add(footerPanel, 0, 3);
            ClientSize = new Size(680, 460);
            Controls.Add(rootLayoutPanel);
            Load += UpdaterForm_Load;
        }
    }
}
