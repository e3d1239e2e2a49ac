/*
 * Plain data shapes that Newtonsoft.Json fills from the manifest JSON. A manifest lists file
 * operations to apply and files to download, and each file carries the SHA-256 its downloaded
 * bytes must match. MemberSerialization.Fields makes Json.NET read the private fields rather than
 * the read-only properties, so manifest keys are matched against the field names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalmeNix
{
    [JsonObject(MemberSerialization.Fields)]
    internal sealed class ManifestModel
    {
        private string schemaVersion;
        private List<ManifestOperationItem> operations;
        private List<ManifestFileItem> files;

        public List<ManifestOperationItem> Operations => operations;
        public List<ManifestFileItem> Files => files;
    }

    [JsonObject(MemberSerialization.Fields)]
    internal sealed class ManifestOperationItem
    {
        private string type;
        private string path;
        private string replacePath;
        private bool createBackup;

        public string Type => type;
        public string Path => path;
        public string ReplacePath => replacePath;
        public bool CreateBackup => createBackup;
    }

    [JsonObject(MemberSerialization.Fields)]
    internal sealed class ManifestFileItem
    {
        private string relativePath;
        private string downloadUrl;
        private string sha256;

        public string RelativePath => relativePath;
        public string DownloadUrl => downloadUrl;
        public string Sha256 => sha256;
    }
}
