using CalvaTo.JsonModels;

namespace CalvaTo.Managers
{
    /// <summary>
    /// The message models DatabaseManager stores (`CalvaTo.Managers.MessagingMngr.Message`); the
    /// rest of MessagingMngr is its own part.
    /// </summary>
    public partial class MessagingMngr
    {
        public class Message
        {
            public JsonMessage JsonMessage { get; set; }
            public MsgMeta MetaData { get; set; }
        }

        /// <summary>
        /// What the device knows of a message besides its JSON: read or not, and for whom it is.
        /// </summary>
        public class MsgMeta
        {
            public bool? Read { get; set; }
            public AppType AppType { get; set; }
            public MsgType Type { get; set; }
        }

        public enum AppType
        {
            All,
            Driver,
            Terminal
        }

        /// <summary>
        /// None for a message to every user of the app, else whom its target names.
        /// </summary>
        public enum MsgType
        {
            None,
            Route,
            User
        }
    }
}
