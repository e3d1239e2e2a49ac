/*
 * Performs the update described by a remote manifest and reports each step through the owning
 * UpdaterForm. RunAsync downloads the manifest, applies its delete and replace operations in
 * manifest order, then streams each listed file to a '.new' sibling while hashing it. A file is
 * moved over its target only when its SHA-256 matches. A file whose path resolves to the running
 * executable is not moved; its two paths wait in fields until the form closes and calls
 * CompleteSelfReplace. Any exception leaves RunAsync and stops the remaining steps, while steps
 * already done stay in effect.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalmeNix
{
    internal sealed class UpdateRunner
    {
        private readonly UpdaterForm form;
        /// <summary>
        /// Set only by DownloadAsync when a verified file targets this executable; while the source
        /// is null there is nothing to swap on close.
        /// </summary>
        private string pendingSelfReplaceSourcePath;
        private string pendingSelfReplaceTargetPath;

        public UpdateRunner(UpdaterForm form)
        {
            this.form = form;
        }

        /// <summary>
        /// Fetches the manifest, runs its operations in order, then downloads its files. Paths are
        /// relative to the working folder.
        /// </summary>
        public async Task RunAsync(string manifestUrl)
        {
            // One client serves the manifest request and every file download, and is disposed when
            // the run ends.
            using (HttpClient http = new HttpClient())
            {
                form.Log("Fetching manifest " + manifestUrl);
                ManifestModel manifest = JsonConvert.DeserializeObject<ManifestModel>(await http.GetStringAsync(manifestUrl));
                foreach (ManifestOperationItem operation in manifest.Operations)
                {
                    Apply(operation);
                }
                // Progress counts files finished so far, so the label shows 0/3 before the first
                // of three downloads.
                for (int i = 0; i < manifest.Files.Count; i++)
                {
                    form.ShowFiles(i, manifest.Files.Count);
                    await DownloadAsync(http, manifest.Files[i]);
                }
                // Final report, e.g. 3/3; without it the label would stop at 2/3.
                form.ShowFiles(manifest.Files.Count, manifest.Files.Count);
            }
        }

        /// <summary>
        /// Paths resolve against the current directory. An unrecognised type throws, which ends the
        /// run before any file is downloaded.
        /// </summary>
        private void Apply(ManifestOperationItem operation)
        {
            form.Log(operation.Type + " " + operation.Path);
            switch (operation.Type)
            {
                case "delete":
                    File.Delete(operation.Path);
                    break;
                case "replace":
                    if (operation.CreateBackup)
                    {
                        // The backup overwrites any earlier .bak. The old file is then deleted,
                        // because File.Move throws when the destination exists, and ReplacePath is
                        // moved into place, so ReplacePath no longer exists afterwards.
                        File.Copy(operation.Path, operation.Path + ".bak", true);
                    }
                    File.Delete(operation.Path);
                    File.Move(operation.ReplacePath, operation.Path);
                    break;
                default:
                    throw new InvalidOperationException("Unknown operation type: " + operation.Type);
            }
        }

        private async Task DownloadAsync(HttpClient http, ManifestFileItem file)
        {
            form.Log("Downloading " + file.RelativePath);
            // The full path is also what the self-replace check below compares.
            string target = Path.GetFullPath(file.RelativePath);
            // Bytes land in a '.new' sibling, so the existing target keeps its content until the
            // hash has been checked.
            string received = target + ".new";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                using (HttpResponseMessage response = await http.GetAsync(file.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
                using (Stream input = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                using (FileStream output = File.Create(received))
                using (CryptoStream hashing = new CryptoStream(output, sha, CryptoStreamMode.Write))
                {
                    // Without a Content-Length header the total is 0, which ShowBytes shows as 0%.
                    long length = response.Content.Headers.ContentLength ?? 0;
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        // Writing through the CryptoStream feeds the hash and the file in a single
                        // pass.
                        hashing.Write(buffer, 0, read);
                        form.ShowBytes(output.Length, length);
                    }
                }
                // sha.Hash is read only after the CryptoStream has been disposed, which finalises
                // the hash. The hex pairs are joined without dashes, so 'AB-CD' becomes 'ABCD'.
                hash = BitConverter.ToString(sha.Hash).Replace("-", "");
            }
            // The comparison ignores case, so upper- or lowercase hex in the manifest both match.
            // On a mismatch the '.new' file is removed and the target keeps its old content.
            if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(received);
                throw new InvalidDataException("SHA-256 of " + file.RelativePath + " does not match: " + hash);
            }
            // The verified file stays at its '.new' path and both paths are recorded for
            // CompleteSelfReplace; if several files match, only the last is kept.
            if (string.Equals(target, Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase))
            {
                pendingSelfReplaceSourcePath = received;
                pendingSelfReplaceTargetPath = target;
                form.Log("The running updater is replaced when this window closes.");
                return;
            }
            // File.Move throws when the destination exists, so the old target is deleted first.
            File.Delete(target);
            File.Move(received, target);
        }

        /// <summary>
        /// Moves the running executable aside and the downloaded one into its place.
        /// </summary>
        public void CompleteSelfReplace()
        {
            // Does nothing unless a download targeted the running executable.
            if (pendingSelfReplaceSourcePath == null)
            {
                return;
            }
            // Clearing any earlier '.old' lets the rename below succeed. The running file is moved
            // aside, then the new one takes its path.
            File.Delete(pendingSelfReplaceTargetPath + ".old");
            File.Move(pendingSelfReplaceTargetPath, pendingSelfReplaceTargetPath + ".old");
            File.Move(pendingSelfReplaceSourcePath, pendingSelfReplaceTargetPath);
        }
    }
}
