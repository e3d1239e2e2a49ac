/*
 * Runs UpdaterForm on an instruction file written to the temp folder, whose manifest URL points at
 * the local server. The form fetches the manifest, applies its delete and replace operations, then
 * downloads each listed file, checks it against its SHA-256 and writes it under its relative path.
 * The tests check the resulting files, labels and log, and that a hash mismatch stops the run and
 * keeps the existing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CalmeNix.Tests
{
    public class UpdaterFormTests
    {
        /// <summary>
        /// Gives uppercase hex without dashes. The first test sends one hash lowercased and one
        /// uppercase, so the form must accept either case.
        /// </summary>
        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            }
        }

        /// <summary>
        /// autoClose true with a zero delay lets Application.Run return by itself. With false, the
        /// test instead waits for closeButton.
        /// </summary>
        private static string WriteInstruction(bool autoClose)
        {
            // The {version} in subtitleTemplate is filled from version, giving To 2.3.0, and
            // writeLogFile makes update.log appear.
            File.WriteAllText("update.json", "{\"action\": \"update\", \"version\": \"2.3.0\", \"title\": \"CalmeNix\", \"subtitleTemplate\": \"To {version}\","
                + " \"writeLogFile\": true, \"autoClose\": " + autoClose.ToString().ToLowerInvariant() + ", \"autoCloseDelaySeconds\": 0,"
                + " \"showNotes\": true, \"notes\": \"# New\", \"manifest\": \"" + Ui.Server + "manifest.json\"}");
            return Path.GetFullPath("update.json");
        }

        [Fact]
        public void RunsOperationsThenDownloadsAndClosesByItself()
        {
            string dir = Ui.EnterTempFolder();
            // The manifest deletes old.dll and replaces app.ini with app.ini.next. Because
            // createBackup is true, the old content is kept as app.ini.bak.
            File.WriteAllText("old.dll", "old");
            File.WriteAllText("app.ini", "mode=old");
            File.WriteAllText("app.ini.next", "mode=new");
            byte[] alpha = Encoding.UTF8.GetBytes("alpha"), beta = Encoding.UTF8.GetBytes("beta");
            string manifest = "{\"schemaVersion\": \"1\", \"operations\": [{\"type\": \"delete\", \"path\": \"old.dll\"},"
                + " {\"type\": \"replace\", \"path\": \"app.ini\", \"replacePath\": \"app.ini.next\", \"createBackup\": true}],"
                + " \"files\": [{\"relativePath\": \"alpha.txt\", \"downloadUrl\": \"" + Ui.Server + "alpha\", \"sha256\": \"" + Sha256(alpha).ToLowerInvariant() + "\"},"
                + " {\"relativePath\": \"plugins/beta.txt\", \"downloadUrl\": \"" + Ui.Server + "beta\", \"sha256\": \"" + Sha256(beta) + "\"}]}";
            using (Ui.Serve(new Dictionary<string, byte[]> { { "/manifest.json", Encoding.UTF8.GetBytes(manifest) }, { "/alpha", alpha }, { "/beta", beta } }))
            {
                UpdaterForm form = new UpdaterForm(WriteInstruction(true));
                Application.Run(form);

                Assert.Equal("To 2.3.0", Ui.Control<Label>(form, "subtitleLabel").Text);
                // 2/2 counts both downloaded files.
                Assert.Equal("2/2", Ui.Control<Label>(form, "fileProgressLabel").Text);
                Assert.False(File.Exists(Path.Combine(dir, "old.dll")));
                Assert.Equal("mode=new", File.ReadAllText(Path.Combine(dir, "app.ini")));
                Assert.Equal("mode=old", File.ReadAllText(Path.Combine(dir, "app.ini.bak")));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "alpha.txt")));
                Assert.Equal("beta", File.ReadAllText(Path.Combine(dir, "plugins", "beta.txt")));
                // The log names the nested file with a forward slash, as the manifest gives it.
                Assert.Contains("Downloading plugins/beta.txt", File.ReadAllText(Path.Combine(dir, "update.log")));
            }
        }

        [Fact]
        public void ADownloadWithTheWrongSha256StopsTheRunAndKeepsTheOldFile()
        {
            Ui.EnterTempFolder();
            File.WriteAllText("alpha.txt", "old alpha");
            // The manifest's hash is not the hash of the served body, so the check of alpha.txt
            // fails.
            string manifest = "{\"operations\": [], \"files\": [{\"relativePath\": \"alpha.txt\", \"downloadUrl\": \"" + Ui.Server + "alpha\", \"sha256\": \"" + Sha256(new byte[0]) + "\"}]}";
            using (Ui.Serve(new Dictionary<string, byte[]> { { "/manifest.json", Encoding.UTF8.GetBytes(manifest) }, { "/alpha", Encoding.UTF8.GetBytes("alpha") } }))
            using (UpdaterForm form = new UpdaterForm(WriteInstruction(false)))
            {
                form.Show();
                // Waits for closeButton to become enabled before reading the status.
                Ui.WaitFor(() => Ui.Control<Button>(form, "closeButton").Enabled);
                Assert.StartsWith("Failed: SHA-256 of alpha.txt does not match", Ui.Control<Label>(form, "statusLabel").Text);
                // The old content survives, so a file that fails the hash check is not written
                // over alpha.txt.
                Assert.Equal("old alpha", File.ReadAllText("alpha.txt"));
            }
        }
    }
}
