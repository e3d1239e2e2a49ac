/*
 * Drives Form1 from a fresh temp folder. Load shows release_notes.txt and a version taken from it.
 * Without notes, the form gets release info from the local test server, downloads the zip it lists
 * and extracts it. Failures show message boxes whose captions the Ui helper records. The last test
 * runs the form's command helper with the stubs folder placed first on PATH.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CalmeNix.Tests
{
    public class Form1Tests
    {
        [Fact]
        public void LoadShowsNotesAndTheirVersionOrNAWithAnError()
        {
            // The folder becomes the current directory, so the release_notes.txt written next is
            // the one the form reads.
            Ui.EnterTempFolder();
            File.WriteAllText("release_notes.txt", "CalmeNix v2.10.15\n- faster downloads\n");
            // Started before Show so that any box opened while the form loads is answered and
            // recorded. Here the list must stay empty because the notes carry a version.
            List<string> boxes = Ui.AnswerBoxes();
            using (Form1 form = new Form1())
            {
                form.Show();
                Assert.Equal("CalmeNix v2.10.15\n- faster downloads\n", Ui.Control<RichTextBox>(form, "richTextBox1").Text);
                // Expects the token starting with v from the notes, here v2.10.15.
                Assert.Equal("v2.10.15", Ui.Control<TextBox>(form, "tb_version_cur").Text);
                Assert.Empty(boxes);

                // Notes with no version token make FetchNewVersion show N/A and exactly one box,
                // captioned 错误.
                File.WriteAllText("release_notes.txt", "Fixes only");
                form.FetchNewVersion();
                Assert.Equal("N/A", Ui.Control<TextBox>(form, "tb_version_cur").Text);
                Assert.Equal(new[] { "错误" }, boxes);
            }
        }

        [Fact]
        public void WithoutNotesItDownloadsTheReleaseZipInFourPartsAndExtractsIt()
        {
            string dir = Ui.EnterTempFolder();
            // The release zip is built in memory. leaveOpen true keeps the stream usable after the
            // archive is disposed, and disposing it writes the central directory.
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (KeyValuePair<string, string> entry in new Dictionary<string, string>
                {
                    { "package.json", "{\"version\": \"3.1.4\"}" },
                    { "release_notes.txt", "CalmeNix v3.1.4 is out" },
                    { "lib/app.js", "console.log('updated');" },
                })
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry.Key).Open()))
                    {
                        writer.Write(entry.Value);
                    }
                }
            }
            // The /release body lists two assets. notes.txt is listed but answers 404, because the
            // server holds only /release and /CalmeNix.zip.
            string releaseInfo = "{\"assets\": [{\"name\": \"notes.txt\", \"browser_download_url\": \"" + Ui.Server + "notes.txt\"},"
                + " {\"name\": \"CalmeNix.zip\", \"browser_download_url\": \"" + Ui.Server + "CalmeNix.zip\"}]}";
            using (Ui.Serve(new Dictionary<string, byte[]> { { "/release", Encoding.UTF8.GetBytes(releaseInfo) }, { "/CalmeNix.zip", zip.ToArray() } }))
            {
                List<string> boxes = Ui.AnswerBoxes();
                Form1 form = new Form1();
                // Blocks until the form closes, so this test depends on the form finishing the
                // update and closing by itself.
                Application.Run(form);

                Assert.Equal("CalmeNix v3.1.4 is out", File.ReadAllText(Path.Combine(dir, "release_notes.txt")));
                Assert.Equal("console.log('updated');", File.ReadAllText(Path.Combine(dir, "lib", "app.js")));
                // The archive downloaded under Temp must be removed after extraction.
                Assert.False(File.Exists(Path.Combine(dir, "Temp", "release.zip")));
                Assert.Equal("v3.1.4", Ui.Control<TextBox>(form, "tb_version_cur").Text);
                // Four entries in lb_Nodes, one for each download part.
                Assert.Equal(4, Ui.Control<ListBox>(form, "lb_Nodes").Items.Count);
                // At least one box with an empty caption was shown and answered No.
                Assert.Contains("", boxes);
            }
        }

        [Fact]
        public void UnreachableReleaseInfoShowsFailed()
        {
            Ui.EnterTempFolder();
            // An empty map makes every request answer 404, the release info included.
            using (Ui.Serve(new Dictionary<string, byte[]>()))
            using (Form1 form = new Form1())
            {
                List<string> boxes = Ui.AnswerBoxes();
                form.Show();
                Label label = Ui.Control<Label>(form, "label_node");
                // Pumps the UI loop for up to about 20 seconds, until the label ends with Failed!
                // and three boxes have been answered.
                Ui.WaitFor(() => label.Text.EndsWith("Failed!") && boxes.Count == 3);
                Assert.Equal("Fetching Manifest...Failed!", label.Text);
                Assert.Equal(new[] { "更新关键文件丢失", "错误", "错误" }, boxes);
            }
        }

        [Fact]
        public void RunCmdReturnsOutputAndErrors()
        {
            // Goes five levels up from the test binaries to the repository's stubs folder and puts
            // it first on PATH, so a program RunCmd starts is looked up there before the system's.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The expected text holds both streams, out before err.
            Assert.Equal("out\nerr\n", Form1.RunCmd("echo out; echo err >&2", true));
        }
    }
}
