/*
 * Reads the JSON instruction file that drives the updater window: its title, subtitle template,
 * display and auto-close switches, the action to take, and the manifest URL and release notes.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalmeNix
{
    [JsonObject(MemberSerialization.Fields)]
    internal sealed class StartupInstruction
    {
        /// <summary>
        /// Keeps the whole parsed document so that Manifest and Notes are read from it on each
        /// access; a missing key gives null. Only Load sets it, so it stays null in an instance
        /// built any other way.
        /// </summary>
        private JObject root;
        private string action;
        private string version;
        private string title;
        private string subtitleTemplate;
        private bool writeLogFile;
        private bool autoClose;
        private bool showNotes;
        private bool showDetailsByDefault;
        private int autoCloseDelaySeconds;

        public string Action => action;
        public string Version => version;
        public string Title => title;
        public string SubtitleTemplate => subtitleTemplate;
        public bool WriteLogFile => writeLogFile;
        public bool AutoClose => autoClose;
        public bool ShowNotes => showNotes;
        public bool ShowDetailsByDefault => showDetailsByDefault;
        public int AutoCloseDelaySeconds => autoCloseDelaySeconds;
        /// <summary>
        /// The http(s) URL of the manifest.
        /// </summary>
        public string Manifest => (string)root["manifest"];
        /// <summary>
        /// The release notes, in Markdown.
        /// </summary>
        public string Notes => (string)root["notes"];

        /// <summary>
        /// Parses the file once into a JObject, fills the fields from that object, then attaches
        /// the same JObject; read and parse exceptions pass to the caller.
        /// </summary>
        public static StartupInstruction Load(string path)
        {
            JObject root = JObject.Parse(File.ReadAllText(path));
            StartupInstruction instruction = root.ToObject<StartupInstruction>();
            instruction.root = root;
            return instruction;
        }
    }
}
