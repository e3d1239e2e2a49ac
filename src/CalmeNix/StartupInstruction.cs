using Newtonsoft.Json.Linq;

namespace CalmeNix
{
    /// <summary>
    /// Startup settings read from the instruction JSON; root keeps the whole object for values
    /// without their own field.
    /// </summary>
    internal sealed class StartupInstruction
    {
        private JObject root;
        private string action;
        private string version;
        private string title;
        private string subtitleTemplate;
        private bool writeLogFile;
        private bool autoClose;
        private bool showNotes;
        private bool showDetailsByDefault;
        /// <summary>
        /// Seconds to wait before closing when autoClose is set.
        /// </summary>
        private int autoCloseDelaySeconds;
    }
}
