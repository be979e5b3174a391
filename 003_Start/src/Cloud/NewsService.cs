/*
 * Combines the latest news list from the server, held in memory, with per-machine state saved as
 * JSON: read, hidden, already-shown warn and force ids, and votes. Refresh replaces the list.
 * Queries filter it against the state: visible items are those not hidden, unread counts skip read
 * ids, and the NewXxxId methods return the first matching item in server order. State loads lazily
 * on first use and is rewritten in full on every change. Changed fires when unread counts move or
 * an item is newly read or hidden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Start.Cloud
{
    /// <summary>
    /// 情报：GET /news 的列表缓存 + 本机已读/删除/已弹/投票记录（news_state.json）。
    /// 级别 level：mustread 必读弹窗、force 强弹、warn 提醒，其余为普通公告。
    /// </summary>
    public static class NewsService
    {
        /// <summary>
        /// Guards both _items and the state. The lock is re-entrant, which lets NewForceId hold it
        /// while FirstNew and Visible take it again.
        /// </summary>
        private static readonly object _lock = new object();
        private static List<Dictionary<string, object>> _items = new List<Dictionary<string, object>>();
        private static State _state;

        /// <summary>已读/删除/弹出状态变化时触发（可能在后台线程）。</summary>
        public static event Action Changed;

        private class State
        {
            public List<int> Read = new List<int>();
            public List<int> Hidden = new List<int>();
            public List<int> WarnShown = new List<int>();
            public List<int> ForceShown = new List<int>();
            /// <summary>
            /// Vote keys are id strings because the JSON serializer needs string dictionary keys.
            /// </summary>
            public Dictionary<string, int> Votes = new Dictionary<string, int>();
        }

        private static string StatePath { get { return Path.Combine(CloudConfig.Dir, "news_state.json"); } }

        private static State S
        {
            get
            {
                // The state file is read once. A missing or unreadable file gives an empty state,
                // which the next Save then writes over the file.
                if (_state != null) return _state;
                try
                {
                    if (File.Exists(StatePath))
                        _state = new JavaScriptSerializer().Deserialize<State>(File.ReadAllText(StatePath, Encoding.UTF8));
                }
                catch { }
                return _state ?? (_state = new State());
            }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(CloudConfig.Dir);
                File.WriteAllText(StatePath, new JavaScriptSerializer().Serialize(S), new UTF8Encoding(false));
            }
            catch { }
        }

        private static void Raise()
        {
            // An exception thrown by a subscriber is swallowed, so it cannot break Refresh or the
            // Mark calls.
            try { var h = Changed; if (h != null) h(); } catch { }
        }

        /// <summary>拉取情报列表；返回条数，失败返回 -1（保留上次的列表）。</summary>
        public static int Refresh()
        {
            var r = CloudClient.Get("/news", CloudSession.Token, 8000);
            // On failure _items is left untouched, so the previous list stays available.
            if (!r.Ok) return -1;
            var list = new List<Dictionary<string, object>>();
            var arr = r.Arr("news");
            if (arr != null)
                foreach (var o in arr)
                {
                    var d = o as Dictionary<string, object>;
                    // Entries without a positive numeric id are dropped.
                    if (d != null && Id(d) > 0) list.Add(d);
                }
            int unread, warn;
            lock (_lock)
            {
                unread = Unread; warn = WarnUnread;
                _items = list;
            }
            // The counts are compared before and after the swap. For example, if unread goes from
            // 2 to 3, Changed fires, while an identical list fires nothing.
            if (unread != Unread || warn != WarnUnread) Raise();
            return list.Count;
        }

        private static int Id(Dictionary<string, object> d)
        {
            object v;
            // A missing or non-numeric id becomes 0, so the item is filtered out.
            try { return d != null && d.TryGetValue("id", out v) && v != null ? Convert.ToInt32(v) : 0; }
            catch { return 0; }
        }

        private static string Level(Dictionary<string, object> d)
        {
            object v;
            // Lower-casing makes "Force" and "FORCE" match "force".
            return d.TryGetValue("level", out v) && v != null ? v.ToString().ToLowerInvariant() : "";
        }

        // 未删除的条目（快照）
        private static List<Dictionary<string, object>> Visible()
        {
            lock (_lock)
            {
                var list = new List<Dictionary<string, object>>();
                foreach (var d in _items) if (!S.Hidden.Contains(Id(d))) list.Add(d);
                return list;
            }
        }

        private static int FirstNew(string level, List<int> shown)
        {
            foreach (var d in Visible())
            {
                int id = Id(d);
                // Returns the first match in server order, or 0 when none matches. Passing null
                // for shown skips the already-shown test.
                if (Level(d) == level && !IsRead(id) && (shown == null || !shown.Contains(id))) return id;
            }
            return 0;
        }

        /// <summary>尚未强弹过、未读的 force 情报；没有返回 0。</summary>
        public static int NewForceId() { lock (_lock) return FirstNew("force", S.ForceShown); }

        /// <summary>尚未提醒过、未读的 warn 情报；没有返回 0。</summary>
        public static int NewWarnId() { lock (_lock) return FirstNew("warn", S.WarnShown); }

        /// <summary>未读的必读公告（读了才不再弹）；没有返回 0。</summary>
        public static int NewMustReadId() { lock (_lock) return FirstNew("mustread", null); }

        public static int Unread
        {
            get { int n = 0; foreach (var d in Visible()) if (!IsRead(Id(d))) n++; return n; }
        }

        public static int WarnUnread
        {
            get { int n = 0; foreach (var d in Visible()) if (Level(d) == "warn" && !IsRead(Id(d))) n++; return n; }
        }

        public static Dictionary<string, object> Item(int id)
        {
            lock (_lock)
                foreach (var d in _items) if (Id(d) == id) return d;
            return null;
        }

        /// <summary>
        /// Recording an id as shown updates the state but does not raise Changed.
        /// </summary>
        public static void MarkWarnShown(int id) { Remember(S.WarnShown, id); }
        public static void MarkForceShown(int id) { Remember(S.ForceShown, id); }
        public static void MarkRead(int id) { if (Remember(S.Read, id)) Raise(); }
        public static void Hide(int id) { if (Remember(S.Hidden, id)) Raise(); }

        private static bool Remember(List<int> set, int id)
        {
            // Ids of zero or below are ignored. A duplicate returns false with no save and no
            // event, so Changed fires only on a real change.
            if (id <= 0) return false;
            lock (_lock)
            {
                if (set.Contains(id)) return false;
                set.Add(id);
                Save();
            }
            return true;
        }

        public static bool IsHidden(int id) { lock (_lock) return S.Hidden.Contains(id); }
        public static bool IsRead(int id) { lock (_lock) return S.Read.Contains(id); }
        public static bool IsRead(Dictionary<string, object> d) { return IsRead(Id(d)); }

        /// <summary>配图地址（image 字段；相对路径按服务器地址补全）。</summary>
        public static string ImageUrl(Dictionary<string, object> d)
        {
            object v;
            if (d == null || !d.TryGetValue("image", out v) || v == null || v.ToString().Length == 0) return null;
            return UpdateService.ResolveUrl(v.ToString());
        }

        /// <summary>投票选项（voteOptions 字段）。</summary>
        public static List<string> VoteOptions(Dictionary<string, object> d)
        {
            var list = new List<string>();
            object v;
            if (d != null && d.TryGetValue("voteOptions", out v) && v is ArrayList)
                foreach (var o in (ArrayList)v) list.Add(o == null ? "" : o.ToString());
            return list;
        }

        /// <summary>本机记录的投票；没有返回 -1。</summary>
        public static int MyVote(Dictionary<string, object> d)
        {
            int v;
            // Returns -1 when no vote has been recorded for this id.
            lock (_lock) return S.Votes.TryGetValue(Id(d).ToString(), out v) ? v : -1;
        }

        public static void SetVote(int id, int choice)
        {
            lock (_lock)
            {
                // A new choice replaces any earlier vote. It is saved but does not raise Changed.
                S.Votes[id.ToString()] = choice;
                Save();
            }
        }
    }
}
