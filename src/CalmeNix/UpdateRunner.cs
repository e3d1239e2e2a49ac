using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace CalmeNix
{
    internal sealed class UpdateRunner
    {
        private readonly UpdaterForm form;
        /// <summary>
        /// Set when the updater must replace its own executable, which cannot be overwritten while
        /// running.
        /// </summary>
        private string pendingSelfReplaceSourcePath;
        private string pendingSelfReplaceTargetPath;
    }
}
