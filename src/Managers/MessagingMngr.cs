using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Views;
using CalvaTo.BackendConnection.Sender;
using CalvaTo.JsonModels;
using CalvaTo.NLog;

namespace CalvaTo.Managers
{
    /// <summary>
    /// The messages of the backend: the poll reply names them by header, new and changed ones are
    /// fetched and stored, those no longer named are removed. The toolbar badge shows the unread
    /// count, route rows their route's messages, and the list opens from either.
    /// </summary>
    public partial class MessagingMngr
    {
        private static MessagingMngr instance;

        public static MessagingMngr Instance => instance ??= new MessagingMngr();

        /// <summary>
        /// The stored messages, loaded at start and replaced after each change.
        /// </summary>
        public List<Message> Messages { get; private set; }

        public MessageUpdateMngr MsgUpdateMngr { get; }

        public AlertMessageMngr AlertMsgMngr { get; }

        /// <summary>
        /// Raised with a route's ident when its messages change or are read.
        /// </summary>
        public event Action<string> RouteSpcMsgsChanged;

        private MessagingMngr()
        {
            Messages = DatabaseManager.GetDatabaseManager().LoadMessages();
            MsgUpdateMngr = new MessageUpdateMngr(this);
            AlertMsgMngr = new AlertMessageMngr();
        }

        /// <summary>
        /// The messages the side in use shows: for every app or its own app.
        /// </summary>
        private List<Message> AppMessages()
        {
            lock (this)
            {
                return Messages.Where(IsForThisApp).ToList();
            }
        }

        private static bool IsForThisApp(Message m)
        {
            return m.MetaData?.AppType != (LoginFragment.LoggedInToTerminalSide ? AppType.Driver : AppType.Terminal);
        }

        private static bool IsRouteMessage(Message m, string routeIdent)
        {
            return m.JsonMessage?.Target?.RouteIds?.Contains(routeIdent) == true;
        }

        private static bool IsNew(Message m)
        {
            return m.MetaData?.Read != true;
        }

        public bool HasRouteMessages(string routeIdent)
        {
            return AppMessages().Any(m => IsRouteMessage(m, routeIdent));
        }

        public bool HasNewRouteMessages(string routeIdent)
        {
            return AppMessages().Any(m => IsRouteMessage(m, routeIdent) && IsNew(m));
        }

        public int NewMsgCount(string routeIdent)
        {
            return AppMessages().Count(m => IsRouteMessage(m, routeIdent) && IsNew(m));
        }

        /// <summary>
        /// The route screen keeps the count of its route's messages.
        /// </summary>
        public void SetSelectedRouteFragMessages(string routeIdent)
        {
            SelectedRouteFragment.MsgCount = AppMessages().Count(m => IsRouteMessage(m, routeIdent));
        }

        /// <summary>
        /// The unread count on the toolbar badge of the side in use; empty when all are read.
        /// </summary>
        public void RefreshMessagesToToolbar()
        {
            Android.App.Activity act = LoginFragment.LoggedInToTerminalSide ? TerminalActivity.Current : RoutesActivity.Current;
            var badge = act is TerminalActivity trm ? trm.MsgCountBadge : (act as RoutesActivity)?.MsgCountBadge;
            if (badge == null)
            {
                return;
            }
            int unread = AppMessages().Count(IsNew);
            act.RunOnUiThread(() =>
            {
                badge.Text = unread > 0 ? unread.ToString() : "";
                badge.Visibility = unread > 0 ? ViewStates.Visible : ViewStates.Gone;
            });
        }

        /// <summary>
        /// The list of messages, newest first, all of them or a route's; shown messages count as
        /// read.
        /// </summary>
        public void ShowUI(string routeIdent = null)
        {
            Android.App.Activity act = LoginFragment.LoggedInToTerminalSide ? TerminalActivity.Current : RoutesActivity.CurrentRoutesAct;
            var shown = AppMessages()
                .Where(m => routeIdent == null || IsRouteMessage(m, routeIdent))
                .OrderByDescending(m => m.JsonMessage.ModifiedDt)
                .ToList();
            var items = shown.Select(m => (IsNew(m) ? "Uusi: " : "") + ShownTime(m.JsonMessage.ModifiedDt) + " " + m.JsonMessage.Text).ToArray();
            act.RunOnUiThread(() =>
            {
                var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(act);
                builder.SetTitle(routeIdent == null ? "Viestit" : "Reitin viestit");
                if (items.Length == 0)
                {
                    builder.SetMessage("Ei viestejä.");
                }
                else
                {
                    builder.SetItems(items, (s, e) => { });
                }
                builder.SetPositiveButton(act.GetString(Resource.String.closeButtonText), (s, e) => { });
                builder.Show();
            });
            MarkRead(shown.Where(IsNew).ToList());
        }

        private static string ShownTime(string backendTime)
        {
            var (_, dt) = Utils.ParseDateTimeFormat(backendTime);
            return dt.HasValue ? Utils.DateTime2String2(dt.Value) : "";
        }

        private void MarkRead(List<Message> msgs)
        {
            if (msgs.Count == 0)
            {
                return;
            }
            var db = DatabaseManager.GetDatabaseManager();
            foreach (var m in msgs)
            {
                m.MetaData.Read = true;
                db.SaveMessage(m);
            }
            Changed(msgs);
        }

        /// <summary>
        /// Tells the toolbar and the rows of the routes named by the changed messages.
        /// </summary>
        private void Changed(IEnumerable<Message> msgs)
        {
            RefreshMessagesToToolbar();
            foreach (var routeIdent in msgs.SelectMany(m => m.JsonMessage?.Target?.RouteIds ?? new List<string>()).Distinct().ToList())
            {
                RouteSpcMsgsChanged?.Invoke(routeIdent);
            }
        }

        /// <summary>
        /// Brings the stored messages in line with the headers of a poll reply.
        /// </summary>
        public class MessageUpdateMngr
        {
            private readonly MessagingMngr mMngr;
            private string mLastTag;

            public MessageUpdateMngr(MessagingMngr mngr)
            {
                mMngr = mngr;
            }

            /// <summary>
            /// A tag seen before means the same headers, unless forceUpdate. Messages whose ident or
            /// version is new are fetched, those not among the headers removed; the tag is kept
            /// only when every fetch succeeded, so a failed one is tried again at the next poll.
            /// </summary>
            public async Task ProcessMessagesFromPollResp(List<JsonMessageHeaders> headers, string tag, bool forceUpdate)
            {
                if (headers == null || (!forceUpdate && tag != null && tag == mLastTag))
                {
                    return;
                }
                var db = DatabaseManager.GetDatabaseManager();
                var known = mMngr.Messages.ToList();
                var removed = known.Where(m => !headers.Any(h => h.Ident == m.JsonMessage?.messageIdent)).ToList();
                var toFetch = headers.Where(h => !known.Any(m => m.JsonMessage?.messageIdent == h.Ident && m.JsonMessage?.Version == h.Version)).ToList();
                var fetched = new List<Message>();
                bool allFetched = true;
                foreach (var h in toFetch)
                {
                    try
                    {
                        var jm = await new MessageRequest().GetMessage(h.Ident);
                        if (jm != null)
                        {
                            fetched.Add(new Message { JsonMessage = jm, MetaData = new MsgMeta { Read = false } });
                        }
                    }
                    catch (Exception ex)
                    {
                        allFetched = false;
                        Utils.Log(ex, $"MessageUpdateMngr - fetching message {h.Ident} failed");
                    }
                }
                if (removed.Count > 0)
                {
                    db.RemoveMessages(removed.Select(m => new JsonMessageHeaders { Ident = m.JsonMessage.messageIdent }).ToList());
                }
                foreach (var m in fetched)
                {
                    db.SaveMessage(m);
                }
                if (allFetched)
                {
                    mLastTag = tag;
                }
                if (removed.Count == 0 && fetched.Count == 0)
                {
                    return;
                }
                var loaded = db.LoadMessages();
                lock (mMngr)
                {
                    mMngr.Messages = loaded;
                }
                Utils.Log(Level.INFO, $"Messages: {fetched.Count} new or changed, {removed.Count} removed");
                mMngr.AlertMsgMngr.Alert(loaded.Where(m => fetched.Any(f => f.JsonMessage.messageIdent == m.JsonMessage.messageIdent) && IsForThisApp(m)).ToList());
                mMngr.Changed(removed.Concat(fetched));
            }
        }

        /// <summary>
        /// A new message is told to the driver at once, or after scanning when it came during
        /// scanning.
        /// </summary>
        public class AlertMessageMngr
        {
            private readonly List<Message> mBuffered = new List<Message>();

            private static bool Scanning()
            {
                return MLKit.MLKitScannFragment.Current?.IsVisible == true || HwScannerFragment.Current?.IsVisible == true;
            }

            internal void Alert(List<Message> msgs)
            {
                if (msgs.Count == 0)
                {
                    return;
                }
                lock (mBuffered)
                {
                    mBuffered.AddRange(msgs);
                }
                if (!Scanning())
                {
                    CheckBufferedMsg();
                }
            }

            /// <summary>
            /// Tells the buffered messages, if any.
            /// </summary>
            public void CheckBufferedMsg()
            {
                List<Message> msgs;
                lock (mBuffered)
                {
                    msgs = mBuffered.ToList();
                    mBuffered.Clear();
                }
                if (msgs.Count == 0)
                {
                    return;
                }
                string text = msgs.Count == 1 ? msgs[0].JsonMessage.Text : $"{msgs.Count} uutta viestiä";
                Utils.ShowToast("Uusi viesti: " + text);
            }
        }

        /// <summary>
        /// Messages made on the device for trying the messaging out.
        /// </summary>
        public static class Stub
        {
            public enum Mode
            {
                None,
                SecondPollDelay,
                ModMsgs2
            }

            public static Mode StubMode { get; set; } = Mode.None;

            public static List<Message> StubMsgs { get; } = new List<Message>();

            /// <summary>
            /// Two messages for every mobile app.
            /// </summary>
            public static void GenerateStubData()
            {
                for (int i = 1; i <= 2; i++)
                {
                    StubMsgs.Add(NewStub($"STUB-{i}", $"Testiviesti {i}", new JsonTarget { AllMobile = true, RouteIds = new List<string>(), UserIdents = new List<string>() }));
                }
            }

            /// <summary>
            /// A stored message for the route, shown on its row.
            /// </summary>
            public static void CreateMsg4Route(string routeIdent)
            {
                var msg = NewStub($"STUB-{routeIdent}-{StubMsgs.Count + 1}", $"Testiviesti reitille {routeIdent}",
                    new JsonTarget { DriverApp = true, RouteIds = new List<string> { routeIdent }, UserIdents = new List<string>() });
                StubMsgs.Add(msg);
                var db = DatabaseManager.GetDatabaseManager();
                db.SaveMessage(msg);
                Instance.Messages = db.LoadMessages();
                Instance.Changed(new[] { msg });
            }

            private static Message NewStub(string ident, string text, JsonTarget target)
            {
                return new Message
                {
                    JsonMessage = new JsonMessage { messageIdent = ident, Version = "1", Text = text, ModifiedDt = Utils.GetDateNow(), Target = target },
                    MetaData = new MsgMeta { Read = false }
                };
            }
        }

        public static class Debug
        {
            public static void Print(List<Message> msgs, string title)
            {
                Utils.Log(Level.DEBUG, $"{title}: {msgs.Count} messages");
                foreach (var m in msgs)
                {
                    Utils.Log(Level.DEBUG, $"{m.JsonMessage?.messageIdent} v{m.JsonMessage?.Version} read={m.MetaData?.Read} {m.MetaData?.AppType}/{m.MetaData?.Type} {m.JsonMessage?.Text}");
                }
            }
        }
    }
}
