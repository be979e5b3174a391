using System.Collections.Generic;
using System.Globalization;

namespace Start.Cloud
{
    public static class ChatService
    {
        /// <summary>
        /// Fetches the group chat messages after afterId; a negative afterId is sent as 0, so -5
        /// produces after=0. On a failed response the snapshot carries only Error, taken from the
        /// response message or, when that is null, from the status, as in "HTTP 500"; Ok keeps the
        /// value it was constructed with.
        /// </summary>
        public static ChatSnapshot Load(long afterId)
        {
            var r = CloudClient.Get("/chat?after=" + System.Math.Max(0L, afterId), CloudSession.Token, 8000);
            var s = new ChatSnapshot();
            if (!r.Ok)
            {
                s.Error = r.Message ?? ("HTTP " + r.Status);
                return s;
            }

            s.Ok = true;
            var group = r.Get("group");
            // A missing or empty group leaves the snapshot's own Group value in place.
            if (!string.IsNullOrEmpty(group)) s.Group = group;
            var me = r.Obj("me");
            if (me != null)
            {
                s.No = ToInt(me, "no");
                s.Label = Get(me, "label");
                // Get returns "" rather than null, so this test catches both a missing and an
                // empty label; member number 7 with no label becomes "Start_7".
                if (string.IsNullOrEmpty(s.Label)) s.Label = "Start_" + s.No;
                // Only indexes 0 and 1 survive ClampAvatar, matching the two built-in images in
                // PixelAvatar; any other value becomes 0.
                s.Avatar = ClampAvatar(ToInt(me, "avatar"));
                s.AvatarUrl = Get(me, "avatarUrl");
                s.ChatEnabled = ToBool(me, "chatEnabled");
                s.ChatAdmin = ToBool(me, "chatAdmin");
                s.IsExec = ToBool(me, "isExec");
                s.CanFriend = ToBool(me, "canFriend");
                s.ClearBefore = ToLong(me, "clearBefore");
            }
            var arr = r.Arr("messages");
            if (arr != null)
            {
                foreach (var o in arr)
                {
                    // Array entries that are not JSON objects are skipped without error.
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    var m = new ChatMessage
                    {
                        Id = ToLong(d, "id"),
                        No = ToInt(d, "no"),
                        Label = Get(d, "label"),
                        Avatar = ClampAvatar(ToInt(d, "avatar")),
                        AvatarUrl = Get(d, "avatarUrl"),
                        Text = Get(d, "text"),
                        CreatedAt = Get(d, "createdAt"),
                        Mine = ToBool(d, "mine"),
                        IsAdmin = ToBool(d, "isAdmin"),
                        CanRecall = ToBool(d, "canRecall"),
                        Kind = Get(d, "kind"),
                        MediaUrl = Get(d, "mediaUrl"),
                        MediaName = Get(d, "mediaName"),
                        MediaSize = ToLong(d, "mediaSize"),
                        Duration = ToDouble(d, "duration"),
                        AccountId = ToLong(d, "accountId"),
                        CanViewIdentity = ToBool(d, "canViewIdentity"),
                        CanFriend = ToBool(d, "canFriend"),
                        CanDirectOfficial = ToBool(d, "canDirectOfficial")
                    };
                    // A message with no kind is treated as plain text, and an unlabeled sender
                    // gets the same Start_ plus number label as the member record above.
                    if (string.IsNullOrEmpty(m.Kind)) m.Kind = "text";
                    if (string.IsNullOrEmpty(m.Label)) m.Label = "Start_" + m.No;
                    // ToLong returns 0 for a missing or non-numeric id, so this drops those
                    // messages along with any whose id is not positive.
                    if (m.Id <= 0) continue;
                    // A message with neither text nor a media URL has nothing to show and is
                    // dropped; since Get never returns null, comparing with "" also covers missing
                    // fields.
                    if (m.Text == "" && m.MediaUrl == "") continue;
                    s.Messages.Add(m);
                }
            }

            return s;
        }

        /// <summary>
        /// Fetches the identity details of one member account. An id of zero or below is rejected
        /// locally before any request is sent. A successful response that has no identity object is
        /// still reported as an error, with Ok left unset.
        /// </summary>
        public static ChatIdentity LoadIdentity(long accountId)
        {
            var s = new ChatIdentity { AccountId = accountId };
            if (accountId <= 0)
            {
                s.Error = "成员账号无效";
                return s;
            }

            var r = CloudClient.Get("/chat/identity?id=" + accountId, CloudSession.Token, 8000);
            if (!r.Ok)
            {
                s.Error = r.Message ?? ("HTTP " + r.Status);
                return s;
            }

            var d = r.Obj("identity");
            if (d == null)
            {
                s.Error = "服务端没有返回身份资料";
                return s;
            }

            s.Ok = true;
            s.No = ToInt(d, "no");
            s.Label = Get(d, "label");
            s.AvatarUrl = Get(d, "avatarUrl");
            s.Phone = Get(d, "phone");
            s.Nickname = Get(d, "nickname");
            s.Role = Get(d, "role");
            s.RoleText = Get(d, "roleText");
            s.Location = Get(d, "location");
            s.Contact = Get(d, "contact");
            s.Plan = Get(d, "plan");
            s.PlanText = Get(d, "planText");
            s.Exp = Get(d, "exp");
            s.ExpText = Get(d, "expText");
            s.Status = Get(d, "status");
            s.StatusText = Get(d, "statusText");
            s.CreatedAt = Get(d, "createdAt");
            return s;
        }

        public static CloudClient.Resp Send(string text)
        {
            // The body is built by concatenation, so the text must pass through Esc; otherwise
            // quotes, backslashes or line breaks would end the JSON string early.
            var body = "{\"text\":\"" + Esc(text) + "\"}";
            return CloudClient.Post("/chat/send", body, CloudSession.Token, 10000);
        }

        public static CloudClient.Resp SendMedia(string kind, string mediaId, double duration, string caption = "")
        {
            // The duration uses the invariant culture so the decimal separator is always a dot,
            // which keeps the body valid JSON; the 0.## pattern keeps at most two decimals, so
            // 3.14159 becomes 3.14 and 2.0 becomes 2.
            var body = "{\"kind\":\"" + Esc(kind) + "\",\"mediaId\":\"" + Esc(mediaId) + "\",\"text\":\"" + Esc(caption) + "\",\"duration\":" + duration.ToString("0.##", CultureInfo.InvariantCulture) + "}";
            return CloudClient.Post("/chat/send", body, CloudSession.Token, 12000);
        }

        public static CloudClient.Resp Upload(string filePath, string mime)
        {
            return CloudClient.PostFile("/chat/upload", filePath, mime, CloudSession.Token, 60000);
        }

        public static CloudClient.Resp Clear()
        {
            return CloudClient.Post("/chat/clear", "{}", CloudSession.Token, 10000);
        }

        public static CloudClient.Resp Recall(long id)
        {
            var body = "{\"id\":" + id + "}";
            return CloudClient.Post("/chat/recall", body, CloudSession.Token, 8000);
        }

        public static CloudClient.Resp Transcribe(string mediaId)
        {
            var body = "{\"mediaId\":\"" + Esc(mediaId) + "\"}";
            return CloudClient.Post("/chat/transcribe", body, CloudSession.Token, 30000);
        }

        public static CloudClient.Resp SetAvatar(int index)
        {
            // The index is clamped before sending, so SetAvatar(5) posts avatar 0.
            var body = "{\"avatar\":" + ClampAvatar(index) + "}";
            return CloudClient.Post("/chat/avatar", body, CloudSession.Token, 8000);
        }

        public static CloudClient.Resp SetAvatarMedia(string mediaId)
        {
            var body = "{\"avatarMedia\":\"" + Esc(mediaId) + "\"}";
            return CloudClient.Post("/chat/avatar", body, CloudSession.Token, 10000);
        }

        /// <summary>
        /// Fetches the friend list and the pending friend requests in one call, filling two
        /// separate lists from the friends and requests arrays of the same response.
        /// </summary>
        public static ChatFriendsSnapshot LoadFriends()
        {
            var s = new ChatFriendsSnapshot();
            var r = CloudClient.Get("/chat/friends", CloudSession.Token, 8000);
            if (!r.Ok)
            {
                s.Error = r.Message ?? ("HTTP " + r.Status);
                return s;
            }

            s.Ok = true;
            var arr = r.Arr("friends");
            if (arr != null)
            {
                foreach (var o in arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    var f = new ChatFriend
                    {
                        Id = ToLong(d, "id"),
                        PeerNo = ToInt(d, "peerNo"),
                        Label = Get(d, "label"),
                        Remark = Get(d, "remark"),
                        Name = Get(d, "name"),
                        Avatar = ClampAvatar(ToInt(d, "avatar")),
                        AvatarUrl = Get(d, "avatarUrl"),
                        Unread = ToLong(d, "unread"),
                        LastText = Get(d, "lastText"),
                        LastAt = Get(d, "lastAt"),
                        UpdatedAt = Get(d, "updatedAt")
                    };
                    if (string.IsNullOrEmpty(f.Label)) f.Label = "Start_" + f.PeerNo;
                    // The display name falls back to the remark, then to the label; Remark.Length
                    // cannot fail because Get never returns null. Peer 12 with no name and an
                    // empty remark ends up named "Start_12".
                    if (string.IsNullOrEmpty(f.Name)) f.Name = f.Remark.Length > 0 ? f.Remark : f.Label;
                    // Friends without a positive id are left out.
                    if (f.Id > 0) s.Friends.Add(f);
                }
            }

            var reqs = r.Arr("requests");
            if (reqs != null)
            {
                foreach (var o in reqs)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    var q = new ChatFriendRequest
                    {
                        Id = ToLong(d, "id"),
                        PeerNo = ToInt(d, "peerNo"),
                        Label = Get(d, "label"),
                        Avatar = ClampAvatar(ToInt(d, "avatar")),
                        AvatarUrl = Get(d, "avatarUrl"),
                        Direction = Get(d, "direction"),
                        CreatedAt = Get(d, "createdAt")
                    };
                    if (string.IsNullOrEmpty(q.Label)) q.Label = "Start_" + q.PeerNo;
                    // A request that gives no direction is treated as an incoming one.
                    if (string.IsNullOrEmpty(q.Direction)) q.Direction = "in";
                    if (q.Id > 0) s.Requests.Add(q);
                }
            }

            return s;
        }

        public static CloudClient.Resp RequestFriend(int targetNo)
        {
            // A negative target number is sent as 0.
            var body = "{\"targetNo\":" + System.Math.Max(0, targetNo) + "}";
            return CloudClient.Post("/chat/friend/request", body, CloudSession.Token, 8000);
        }

        public static CloudClient.Resp AcceptFriend(long id)
        {
            return CloudClient.Post("/chat/friend/accept", "{\"id\":" + id + "}", CloudSession.Token, 8000);
        }

        public static CloudClient.Resp RejectFriend(long id)
        {
            return CloudClient.Post("/chat/friend/reject", "{\"id\":" + id + "}", CloudSession.Token, 8000);
        }

        public static CloudClient.Resp SetRemark(long id, string remark)
        {
            var body = "{\"id\":" + id + ",\"remark\":\"" + Esc(remark ?? "") + "\"}";
            return CloudClient.Post("/chat/friend/remark", body, CloudSession.Token, 8000);
        }

        /// <summary>
        /// Fetches the private conversation of the friend pair pairId after afterId, clamping
        /// afterId at 0 as Load does. Unlike the group feed, messages here keep only content fields
        /// and are not dropped for empty text or media. Only a missing kind is defaulted, and
        /// non-positive ids are skipped.
        /// </summary>
        public static ChatPrivateSnapshot LoadPrivate(long pairId, long afterId)
        {
            var s = new ChatPrivateSnapshot { FriendId = pairId };
            var r = CloudClient.Get("/chat/private?friendId=" + pairId + "&after=" + System.Math.Max(0L, afterId), CloudSession.Token, 8000);
            if (!r.Ok)
            {
                s.Error = r.Message ?? ("HTTP " + r.Status);
                return s;
            }

            s.Ok = true;
            var peer = r.Obj("peer");
            if (peer != null)
            {
                s.Peer.Id = ToLong(peer, "id");
                s.Peer.PairId = ToLong(peer, "pairId");
                s.Peer.No = ToInt(peer, "no");
                s.Peer.Label = Get(peer, "label");
                s.Peer.Remark = Get(peer, "remark");
                s.Peer.Name = Get(peer, "name");
                s.Peer.Avatar = ClampAvatar(ToInt(peer, "avatar"));
                s.Peer.AvatarUrl = Get(peer, "avatarUrl");
                if (string.IsNullOrEmpty(s.Peer.Label)) s.Peer.Label = "Start_" + s.Peer.No;
                // Same fallback order as in LoadFriends: name, then remark, then label.
                if (string.IsNullOrEmpty(s.Peer.Name)) s.Peer.Name = s.Peer.Remark.Length > 0 ? s.Peer.Remark : s.Peer.Label;
            }

            var arr = r.Arr("messages");
            if (arr != null)
            {
                foreach (var o in arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    var m = new ChatMessage
                    {
                        Id = ToLong(d, "id"),
                        Text = Get(d, "text"),
                        CreatedAt = Get(d, "createdAt"),
                        Mine = ToBool(d, "mine"),
                        Kind = Get(d, "kind"),
                        MediaUrl = Get(d, "mediaUrl"),
                        MediaName = Get(d, "mediaName"),
                        MediaSize = ToLong(d, "mediaSize"),
                        Duration = ToDouble(d, "duration")
                    };
                    if (string.IsNullOrEmpty(m.Kind)) m.Kind = "text";
                    if (m.Id <= 0) continue;
                    s.Messages.Add(m);
                }
            }
            return s;
        }

        public static CloudClient.Resp SendPrivate(long pairId, string text)
        {
            // The kind is fixed to text here, while SendPrivateMedia sends whatever kind the
            // caller passes.
            var body = "{\"friendId\":" + pairId + ",\"text\":\"" + Esc(text) + "\",\"kind\":\"text\"}";
            return CloudClient.Post("/chat/private/send", body, CloudSession.Token, 10000);
        }

        public static CloudClient.Resp SendPrivateMedia(long pairId, string kind, string mediaId, double duration, string caption = "")
        {
            var body = "{\"friendId\":" + pairId + ",\"kind\":\"" + Esc(kind) + "\",\"mediaId\":\"" + Esc(mediaId) + "\",\"text\":\"" + Esc(caption) + "\",\"duration\":" + duration.ToString("0.##", CultureInfo.InvariantCulture) + "}";
            return CloudClient.Post("/chat/private/send", body, CloudSession.Token, 12000);
        }

        public static CloudClient.Resp MarkPrivateRead(long pairId, long lastId)
        {
            // A negative lastId is sent as 0.
            var body = "{\"friendId\":" + pairId + ",\"lastId\":" + System.Math.Max(0L, lastId) + "}";
            return CloudClient.Post("/chat/private/read", body, CloudSession.Token, 8000);
        }

        /// <summary>
        /// Escapes a string for use inside a JSON string literal, turning null into "". Backslashes
        /// are replaced first because the later replacements insert backslashes that must not be
        /// doubled again. For example, a"b becomes a\"b and a line break becomes \n. Only these
        /// seven characters are rewritten.
        /// </summary>
        public static string Esc(string s)
        {
            return (s ?? "")
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t")
                .Replace("\b", "\\b")
                .Replace("\f", "\\f");
        }

        private static string Get(Dictionary<string, object> d, string key)
        {
            object v;
            // A null dictionary, an absent key and a null value all give "", so callers never
            // receive null.
            if (d == null || !d.TryGetValue(key, out v) || v == null) return "";
            return v.ToString();
        }

        private static int ToInt(Dictionary<string, object> d, string key)
        {
            // Any failure gives 0, including a missing key, a null dictionary, a non-numeric
            // string or a value outside the int range. Convert.ToInt32 rounds a fractional number,
            // with ties going to the even integer, so 2.5 gives 2 and 3.5 gives 4.
            try { return System.Convert.ToInt32(d[key]); } catch { return 0; }
        }

        private static long ToLong(Dictionary<string, object> d, string key)
        {
            try { return System.Convert.ToInt64(d[key]); } catch { return 0; }
        }

        private static double ToDouble(Dictionary<string, object> d, string key)
        {
            // Strings are parsed with the invariant culture, so "1.5" reads as 1.5 whatever the
            // machine's locale; failures give 0.
            try { return System.Convert.ToDouble(d[key], CultureInfo.InvariantCulture); } catch { return 0; }
        }

        private static bool ToBool(Dictionary<string, object> d, string key)
        {
            try
            {
                var v = d[key];
                // JSON booleans are used as they are.
                if (v is bool) return (bool)v;
                // Anything else counts as true when it converts to a nonzero number, so 1 gives
                // true and 0 gives false. A string such as "true" fails the Int64 conversion and
                // ends up false through the catch.
                return System.Convert.ToInt64(v) != 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Keeps avatar indexes within 0..1, the range covered by PixelAvatar.Count and its
        /// embedded images; every other value maps to 0.
        /// </summary>
        public static int ClampAvatar(int v)
        {
            return (v >= 0 && v <= 1) ? v : 0;
        }
    }
}
