using System.Collections.Generic;

namespace CalmeNix
{
    /// <summary>
    /// Holds a parsed manifest: file operations to run and files to download, each list possibly
    /// empty.
    /// </summary>
    internal sealed class ManifestModel
    {
        private string schemaVersion;
        private List<ManifestOperationItem> operations;
        private List<ManifestFileItem> files;
    }

    /// <summary>
    /// One file operation; replacePath and createBackup only matter for operation types that use
    /// them.
    /// </summary>
    internal sealed class ManifestOperationItem
    {
        private string type;
        private string path;
        private string replacePath;
        private bool createBackup;
    }

    internal sealed class ManifestFileItem
    {
        private string relativePath;
        private string downloadUrl;
        /// <summary>
        /// Expected SHA-256 of the downloaded file, compared after download.
        /// </summary>
        private string sha256;
    }
}
