using System.Security.Cryptography;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalmeNix
{
    public class UpdaterForm : Form
    {
        /// <summary>
        /// Path of the startup instruction file this window reads on start.
        /// </summary>
        private readonly string instructionPath;
        private readonly UpdateRunner runner;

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
        /// <summary>
        /// Tracks downloaded bytes, while fileProgressLabel counts files.
        /// </summary>
        private ProgressBar bytesProgressBar;
        private SplitContainer contentSplitContainer;
        private GroupBox notesGroupBox;
        /// <summary>
        /// Shows release notes rendered from Markdown as HTML.
        /// </summary>
        private WebBrowser markdownBrowser;
        private GroupBox logGroupBox;
        /// <summary>
        /// Receives log lines as the update runs; updates from background work must be marshalled
        /// to the UI thread.
        /// </summary>
        private RichTextBox logTextBox;
        private Panel footerPanel;
        private Label footerHintLabel;
        private Button closeButton;
    }
}
