/*
 * Shows locally saved release notes and a version tag read from them, and when the notes file is
 * missing it runs a self-update. The update asks a release-info URL from the app settings for its
 * JSON, saves that response as the notes file, and picks the first .zip asset link. It then
 * downloads the archive through the mirror host chosen in the combo box, extracts it under Temp,
 * copies every file over the working directory and exits. A timer and a progress callback drive
 * the progress bar, speed and host list while the download runs. RunCmd is a separate helper that
 * returns a shell command's combined output.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using WgetPipelines;

namespace CalmeNix
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // When the notes file is missing, this starts Download without awaiting it, so
            // FetchNewVersion runs before the new notes file is written.
            LoadReleaseNotes();
            FetchNewVersion();
        }

        public void LoadReleaseNotes()
        {
            // Relative path, so it resolves against the current working directory rather than the
            // executable's folder.
            if (File.Exists("release_notes.txt"))
            {
                progressBarFile.Visible = false;
                richTextBox1.Text = File.ReadAllText("release_notes.txt");
            }
            else
            {
                MessageBox.Show("当前目录下未找到更新文件，请重新获取", "更新关键文件丢失", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Download();
            }
        }

        public void FetchNewVersion()
        {
            try
            {
                string text = File.ReadAllText("release_notes.txt");
                // Takes 8 characters from the last "v" in the text, e.g. "...v1.10.20" gives
                // "v1.10.20"; no "v" or fewer than 8 following characters throws, which the catch
                // turns into "N/A".
                tb_version_cur.Text = text.Substring(text.LastIndexOf("v"), 8);
            }
            catch (Exception ex)
            {
                tb_version_cur.Text = "N/A";
                MessageBox.Show("加载本地关键文件失败，可能丢失文件。\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Async void, so callers can't await it and every failure must be handled by the catch
        /// below.
        /// </summary>
        private async void Download()
        {
            label_node.Visible = true;
            label_node.Text = "Fetching Manifest...";
            try
            {
                // Besides returning the archive link, this call overwrites release_notes.txt with
                // the release JSON.
                string url = await GetGitHubDownloadUrl();
                label_node.Text = "Fetching Manifest...OK";
                await DownloadLoop(url);
            }
            catch (Exception)
            {
                label_node.ForeColor = Color.Red;
                label_node.Text = "Fetching Manifest...Failed!";
                // Yes opens the repository page in the browser; No or closing the dialog does
                // nothing.
                switch (MessageBox.Show("自动更新本页面时遇到问题，以下列出两个解决方案\n" +
                    "· 重新下载压缩包并替换整个软件目录\n" +
                    "· 点击Yes LanveTiaManager连接对应的Github仓库\n" +
                    "· 按No或直接关闭该弹窗不执行任何操作", "错误", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                {
                    case DialogResult.Yes:
                        // UseShellExecute lets the OS open the URL with its default handler
                        // instead of treating it as an executable.
                        new Process
                        {
                            StartInfo = new ProcessStartInfo(@"https://github.com/sample-owner/sample-updater")
                            {
                                UseShellExecute = true
                            }
                        }.Start();
                        break;
                }
            }
        }

        public void ReportVersion()
        {
            try
            {
                // A missing "version" key yields a null token, so ToString throws and the catch
                // shows the placeholder.
                string text = ((JObject)JsonConvert.DeserializeObject(File.ReadAllText("./package.json")))["version"].ToString();
                tb_version_cur.Text = "v" + text;
            }
            catch (Exception ex)
            {
                tb_version_cur.Text = "v1.x.x";
                MessageBox.Show("无法读取本地的package.json：\n" + ex.Message);
            }
        }

        private async Task<string> GetGitHubDownloadUrl()
        {
            using (HttpClient http = new HttpClient())
            {
                // The GitHub API rejects requests that lack a User-Agent header.
                http.DefaultRequestHeaders.Add("User-Agent", "UpdateManager/1.0");
                HttpResponseMessage resp = await http.GetAsync(ConfigurationManager.AppSettings["ReleaseInfoUrl"]);
                // A non-success status throws here, which reaches Download's catch and its failure
                // dialog.
                resp.EnsureSuccessStatusCode();
                // FileMode.Create truncates any existing notes file before the response body is
                // written.
                using (FileStream fs = new FileStream("release_notes.txt", FileMode.Create, FileAccess.Write))
                {
                    await resp.Content.CopyToAsync(fs);
                }
                // The body is read a second time; GetAsync buffers content by default, so this
                // works. If no asset name ends in ".zip", FirstOrDefault returns null and the
                // indexer throws.
                return JObject.Parse(await resp.Content.ReadAsStringAsync())["assets"].FirstOrDefault(a => a["name"].ToString().EndsWith(".zip"))["browser_download_url"].ToString();
            }
        }

        private async Task DownloadLoop(string downloadUrl)
        {
            await Task.Delay(100);
            System.Threading.Timer updateTimer = null;
            try
            {
                pnlFile.Visible = true;
                progressBarFile.Maximum = 100;
                progressBarFile.Value = 0;
                bool hasError = false;
                // Ticks every 25 ms on a pool thread and posts to the UI thread; with 2 added per
                // tick, the bar is cosmetic and fills in about 1.25 s, 50 ticks, whatever the real
                // progress.
                updateTimer = new System.Threading.Timer(delegate
                {
                    bool invokeRequired = progressBarFile.InvokeRequired;
                    progressBarFile.BeginInvoke((Action)delegate
                    {
                        progressBarFile.Value = ((hasError || !invokeRequired) ? 100 : Math.Min(100, progressBarFile.Value + 2));
                        progressBarFile.Refresh();
                    });
                }, null, 0, 25);
                // One line is added per completed part and shown in lb_Nodes by the progress
                // handler.
                List<string> list = new List<string>();
                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromMinutes(10.0);
                    http.DefaultRequestHeaders.Add("User-Agent", "UpdateManager");
                    // Plain text substitution: every "github.com" in the URL becomes the selected
                    // mirror; no selection makes SelectedItem null and throws into the catch.
                    downloadUrl = downloadUrl.Replace("github.com", mirrorSelectCombobox.SelectedItem.ToString());
                    Pipeline session = Pipeline.ForHttpClient(http, 4).WithOnPart(async delegate (HttpRequestMessage req, HttpResponseMessage res, HttpContent con, Chain chain, int index)
                    {
                        list.Add(string.Format("Host: {0}, Speed: {1}/s", req.RequestUri.Host.PadRight(20), FormatBytes(chain.Progress.BytesPerSecond)));
                    }).WithProgress(new Progress<ProgressSnapshot>(delegate (ProgressSnapshot p)
                    {
                        string speed = FormatBytes(p.BytesPerSecond);
                        label_speed.Text = speed + "/s";
                        string downloaded = FormatBytes(p.BytesDownloaded);
                        string target = FormatBytes(p.TargetBytes);
                        int percent = (int)p.Percent;
                        // Holds bytes per second first, then is replaced by remaining seconds: 50
                        // MB left at 5 MB/s gives 10, shown as "00:10"; a speed of 0 leaves it 0.
                        long secondsLeft = p.BytesPerSecond;
                        if (secondsLeft > 0)
                        {
                            long bytesLeft = p.TargetBytes - p.BytesDownloaded;
                            secondsLeft = Math.Max(0L, bytesLeft) / secondsLeft;
                        }
                        TimeSpan timeLeft = TimeSpan.FromSeconds(secondsLeft);
                        // "mm\:ss" drops hours, so an estimate of 61 minutes shows as "01:00".
                        label_progress.Text = timeLeft.ToString("mm\\:ss") + " [" + percent.ToString().PadLeft(3) + "%] " + downloaded + "(" + target + ")";
                        lb_Nodes.Items.Clear();
                        lb_Nodes.Items.AddRange(list.ToArray());
                    })).Build();
                    if (!Directory.Exists("Temp"))
                    {
                        Directory.CreateDirectory("Temp");
                    }
                    await Pipeline.DownloadFileAsync(session, downloadUrl, "Temp/release.zip");
                }
                // The timer is stopped before the bar is forced to 100 so a late tick can't
                // overwrite it.
                updateTimer.Dispose();
                progressBarFile.Value = 100;
                progressBarFile.Refresh();
                await Task.Delay(500);
                label_node.ForeColor = Color.DarkGreen;
                label_node.Text = "Download complete!";
                label_node.Text = "Extracting...";
                string zipPath = Path.Combine("Temp", "release.zip");
                string destDir = "./";
                string tempExtract = Path.Combine("Temp", "extracted");
                // ExtractToDirectory throws when a target file already exists, so leftovers from
                // an earlier run are removed first.
                if (Directory.Exists(tempExtract))
                {
                    Directory.Delete(tempExtract, recursive: true);
                }
                ZipFile.ExtractToDirectory(zipPath, tempExtract);
                string[] files = Directory.GetFiles(tempExtract, "*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    label_node.Text = "Updating " + Path.GetDirectoryName(file).Replace("./", "");
                    // Strips "Temp/extracted" plus its separator, e.g. "Temp\extracted\bin\a.dll"
                    // becomes "bin\a.dll", then roots it at "./".
                    string destFilePath = Path.Combine(destDir, file.Substring(tempExtract.Length + 1));
                    string destPath = Path.GetDirectoryName(destFilePath);
                    if (!Directory.Exists(destPath))
                    {
                        Directory.CreateDirectory(destPath);
                    }
                    // Files that already exist are overwritten, so the update replaces the
                    // installed copies in place.
                    if (!File.Exists(destFilePath))
                    {
                        File.Copy(file, destFilePath);
                    }
                    else
                    {
                        File.Copy(file, destFilePath, overwrite: true);
                    }
                }
                Directory.Delete(tempExtract, recursive: true);
                File.Delete(zipPath);
                label_node.Text = "Update Complete";
                // Refreshes the notes view and reads the version from the package.json that may
                // have just been copied in.
                LoadReleaseNotes();
                ReportVersion();
                MessageBox.Show("Update Done. Click OK to exit");
                // Exit asks the message loop to close and returns, so the statements below still
                // run in this method.
                Application.Exit();
                string npmBinDir = Path.Combine(destDir, "npm");
                // Changes PATH for this process only; other processes don't see it.
                Environment.SetEnvironmentVariable("PATH", npmBinDir + ";" + Environment.GetEnvironmentVariable("PATH"));
                updateTimer.Dispose();
                progressBarFile.Value = 100;
                progressBarFile.Refresh();
                await Task.Delay(800);
                pnlFile.Visible = false;
            }
            catch (Exception ex)
            {
                // The timer is null if the failure happened before it was created.
                updateTimer?.Dispose();
                MessageBox.Show("Setup failed:\n" + ex.Message, "Error");
                Application.Exit();
            }

            // Divides by 1024 until below 1024 or at TB with at most one decimal, e.g. 1536 gives
            // "1.5KB" and 0 gives "0B".
            string FormatBytes(long bytes)
            {
                double size = bytes;
                string[] units = { "B", "KB", "MB", "GB", "TB" };
                int unit = 0;
                while (size >= 1024.0 && unit < units.Length - 1)
                {
                    size /= 1024.0;
                    unit++;
                }
                return size.ToString("0.#") + units[unit];
            }
        }

        /// <summary>
        /// Runs the command through "cmd /c" without a window and returns stdout followed by
        /// stderr.
        /// </summary>
        public static string RunCmd(string command, bool waitForExit)
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c " + command,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process p = Process.Start(psi))
            {
                // Stderr is drained asynchronously while stdout is read synchronously, so a full
                // stderr pipe can't stall the child while stdout is read.
                Task<string> errors = p.StandardError.ReadToEndAsync();
                // ReadToEnd returns once stdout closes, so output is complete even when
                // waitForExit is false.
                string result = p.StandardOutput.ReadToEnd() + errors.Result;
                if (waitForExit)
                {
                    p.WaitForExit();
                }
                return result;
            }
        }


    }
}
