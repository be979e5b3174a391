/*
 * Plain mutable data classes hold what the chat calls return: a group snapshot with its message
 * list, a member's identity, friends with pending friend requests, and a private conversation with
 * its peer. Every string field starts as an empty string and every list as an empty list, so a
 * freshly built object can be read without null checks, apart from Error, which stays null unless
 * something sets it. The snapshot and identity classes share an Ok/Error pair for reporting
 * whether the call succeeded.
 */
using System.Collections.Generic;

namespace Start.Cloud
{
    /// <summary>群聊快照（/chat）。</summary>
    public class ChatSnapshot
    {
        public bool Ok;
        public string Error;
        public string Group = "";
        public int No;
        public string Label = "";
        public int Avatar;
        public string AvatarUrl = "";
        public bool ChatEnabled;
        public bool ChatAdmin;
        public bool IsExec;
        public bool CanFriend;
        public long ClearBefore;
        public List<ChatMessage> Messages = new List<ChatMessage>();
    }

    /// <summary>
    /// One chat message, used by both the group snapshot and the private snapshot message lists.
    /// Kind starts as "text", so a message whose kind is never set is treated as plain text.
    /// </summary>
    public class ChatMessage
    {
        public long Id;
        public int No;
        public string Label = "";
        public int Avatar;
        public string AvatarUrl = "";
        public string Text = "";
        public string CreatedAt = "";
        public bool Mine;
        public bool IsAdmin;
        public bool CanRecall;
        public string Kind = "text";
        public string MediaUrl = "";
        public string MediaName = "";
        public long MediaSize;
        public double Duration;
        public long AccountId;
        public bool CanViewIdentity;
        public bool CanFriend;
        public bool CanDirectOfficial;
    }

    /// <summary>成员身份资料（/chat/identity）。</summary>
    public class ChatIdentity
    {
        public bool Ok;
        public string Error;
        public long AccountId;
        public int No;
        public string Label = "";
        public string AvatarUrl = "";
        public string Phone = "";
        public string Nickname = "";
        public string Role = "";
        public string RoleText = "";
        public string Location = "";
        public string Contact = "";
        public string Plan = "";
        public string PlanText = "";
        public string Exp = "";
        public string ExpText = "";
        public string Status = "";
        public string StatusText = "";
        public string CreatedAt = "";
    }

    /// <summary>好友列表与好友申请（/chat/friends）。</summary>
    public class ChatFriendsSnapshot
    {
        public bool Ok;
        public string Error;
        public List<ChatFriend> Friends = new List<ChatFriend>();
        public List<ChatFriendRequest> Requests = new List<ChatFriendRequest>();
    }

    public class ChatFriend
    {
        public long Id;
        public int PeerNo;
        public string Label = "";
        public string Remark = "";
        public string Name = "";
        public int Avatar;
        public string AvatarUrl = "";
        public long Unread;
        public string LastText = "";
        public string LastAt = "";
        public string UpdatedAt = "";
    }

    public class ChatFriendRequest
    {
        public long Id;
        public int PeerNo;
        public string Label = "";
        public int Avatar;
        public string AvatarUrl = "";
        /// <summary>
        /// Defaults to "in", so a request whose direction is never set counts as incoming.
        /// </summary>
        public string Direction = "in";
        /// <summary>
        /// Only the exact lowercase string "in" counts as incoming; "IN", "out" or an empty string
        /// all give false.
        /// </summary>
        public bool Incoming { get { return Direction == "in"; } }
        public string CreatedAt = "";
    }

    /// <summary>私聊快照（/chat/private）。</summary>
    public class ChatPrivateSnapshot
    {
        public bool Ok;
        public string Error;
        public long FriendId;
        /// <summary>
        /// Created up front so Peer is not null even when no peer data is filled in.
        /// </summary>
        public ChatPeer Peer = new ChatPeer();
        public List<ChatMessage> Messages = new List<ChatMessage>();
    }

    /// <summary>私聊对方。</summary>
    public class ChatPeer
    {
        public long Id;
        public long PairId;
        public int No;
        public string Label = "";
        public string Remark = "";
        public string Name = "";
        public int Avatar;
        public string AvatarUrl = "";
    }
}
