/*
 * Turns parsed cloud responses (nested dictionaries and lists) into LibraryTargets or a list of
 * LibraryAttr categories, each holding LibraryAccount entries, and builds the JSON body for saving
 * a selection across several categories. ParseTargets and ParseLibraries both hand each account
 * object to ParseAccount and rely on AsList and BoolVal to read loosely typed values. Missing or
 * malformed pieces are skipped or left at their defaults rather than raising errors. All members
 * are static and share no state, so the calls can be made in any order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Start.Cloud {

    /// <summary>一个库账号及其各资料价格。self 账号排在前面。</summary>
    public class LibraryAccount {
        public long    Id;
        public string  Nickname = "";
        public string  Phone = "";
        public string  Location = "";
        public string  Contact = "";
        public string  Attribute = "";      // 该账号所属分类
        public string  AttributeName = "";
        public bool    IsSelf;
        public string  CreatedAt = "";
        /// <summary>materialId → 完整价格行</summary>
        public Dictionary<string, Dictionary<string, object>> Prices = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Example: Nickname "" with Id 42 and AttributeName "X" gives "X · 账号 42"; with an empty
        /// AttributeName it gives just "账号 42".
        /// </summary>
        public string DisplayName {
            get {
                string n = string.IsNullOrEmpty(Nickname) ? ("账号 " + Id) : Nickname;
                return string.IsNullOrEmpty(AttributeName) ? n : (AttributeName + " · " + n);
            }
        }
    }

    /// <summary>一个分类(资料类型)及其下账号列表。</summary>
    public class LibraryAttr {
        /// <summary>
        /// Filled from "id" by ParseTargets but from "attribute" by ParseLibraries.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public bool   IsOwn;                 // 是否我自己属性下的账号
        /// <summary>
        /// Only ParseLibraries fills this; ParseTargets leaves it empty.
        /// </summary>
        public List<object> Groups = new List<object>();   // 分类原始 groups
        public List<LibraryAccount> Accounts = new List<LibraryAccount>();
    }

    /// <summary>
    /// Result of ParseTargets; its accounts never have Prices filled.
    /// </summary>
    public class LibraryTargets {
        public long   AccountId;             // 我自己的账号 id
        public string MyAttribute = "";
        public string MyAttributeName = "";
        public List<LibraryAttr> Attributes = new List<LibraryAttr>();
    }

    public static class LibraryApi {
        /// <summary>
        /// ?action=get_method_library_targets
        /// → {accountId, attribute, attributeName, attributes:[{id,name,isOwn,accounts:[...]}]}
        /// </summary>
        public static LibraryTargets ParseTargets(CloudClient.Resp r) {
            var t = new LibraryTargets();
            // A null or failed response yields an empty object, never null, so callers can iterate
            // Attributes directly.
            if (r == null || !r.Ok) return t;
            // Any conversion exception is swallowed, leaving AccountId at 0.
            try { t.AccountId = Convert.ToInt64(r.Get("accountId")); } catch { }
            t.MyAttribute = r.Get("attribute") ?? "";
            t.MyAttributeName = r.Get("attributeName") ?? "";
            // Without an "attributes" array, only the top-level fields are returned.
            var arr = r.Arr("attributes"); if (arr == null) return t;
            foreach (var o in arr) {
                // Entries that are not JSON objects are silently dropped.
                var a = o as Dictionary<string, object>; if (a == null) continue;
                var cat = new LibraryAttr {
                    Id = a.ContainsKey("id") && a["id"] != null ? Convert.ToString(a["id"]) : "",
                    Name = a.ContainsKey("name") && a["name"] != null ? Convert.ToString(a["name"]) : "",
                    IsOwn = BoolVal(a.ContainsKey("isOwn") ? a["isOwn"] : null)
                };
                // A missing, null or non-list "accounts" value becomes an empty list through
                // AsList.
                foreach (var ao in (a.ContainsKey("accounts") ? AsList(a["accounts"]) : new List<object>())) {
                    var d = ao as Dictionary<string, object>; if (d == null) continue;
                    cat.Accounts.Add(ParseAccount(d));
                }
                t.Attributes.Add(cat);
            }
            return t;
        }

        /// <summary>
        /// ?action=get_method_library_all
        /// → {libraries:[{attribute,attributeName,groups[],accounts[{...,prices[]}],isOwn}]} 全部分类拍平返回。
        /// </summary>
        public static List<LibraryAttr> ParseLibraries(CloudClient.Resp r) {
            var list = new List<LibraryAttr>();
            // A null or failed response yields an empty list rather than null.
            if (r == null || !r.Ok) return list;
            var arr = r.Arr("libraries"); if (arr == null) return list;
            foreach (var o in arr) {
                var a = o as Dictionary<string, object>; if (a == null) continue;
                var attr = new LibraryAttr {
                    Id = a.ContainsKey("attribute") && a["attribute"] != null ? Convert.ToString(a["attribute"]) : "",
                    Name = a.ContainsKey("attributeName") && a["attributeName"] != null ? Convert.ToString(a["attributeName"]) : "",
                    IsOwn = BoolVal(a.ContainsKey("isOwn") ? a["isOwn"] : null),
                    Groups = a.ContainsKey("groups") ? AsList(a["groups"]) : new List<object>()
                };
                foreach (var ao in (a.ContainsKey("accounts") ? AsList(a["accounts"]) : new List<object>())) {
                    var d = ao as Dictionary<string, object>; if (d == null) continue;
                    var acc = ParseAccount(d);
                    // Prices are read only here, so accounts from ParseTargets keep an empty
                    // Prices map.
                    foreach (var po in (d.ContainsKey("prices") ? AsList(d["prices"]) : new List<object>())) {
                        var p = po as Dictionary<string, object>; if (p == null) continue;
                        string mid = (p.ContainsKey("materialId") && p["materialId"] != null) ? Convert.ToString(p["materialId"]) : "";
                        // Rows are keyed by materialId, so a later row with the same id replaces
                        // an earlier one, and rows without an id are dropped; the row dictionary
                        // itself is stored, not a copy.
                        if (mid.Length > 0) acc.Prices[mid] = p;   // 保留完整价格行
                    }
                    attr.Accounts.Add(acc);
                }
                // Categories are not merged, so two entries with the same attribute produce two
                // separate columns.
                list.Add(attr);   // 每个属性独立一栏(可能同名也分别展示)
            }
            return list;
        }

        private static LibraryAccount ParseAccount(Dictionary<string, object> d) {
            var acc = new LibraryAccount();
            // A missing id converts 0, and a value that fails to convert also leaves Id at 0.
            try { acc.Id = Convert.ToInt64(d.ContainsKey("id") ? d["id"] : 0); } catch { }
            acc.Nickname = d.ContainsKey("nickname") && d["nickname"] != null ? Convert.ToString(d["nickname"]) : "";
            acc.Phone = d.ContainsKey("phone") && d["phone"] != null ? Convert.ToString(d["phone"]) : "";
            acc.Location = d.ContainsKey("location") && d["location"] != null ? Convert.ToString(d["location"]) : "";
            acc.Contact = d.ContainsKey("contact") && d["contact"] != null ? Convert.ToString(d["contact"]) : "";
            acc.Attribute = d.ContainsKey("attribute") && d["attribute"] != null ? Convert.ToString(d["attribute"]) : "";
            acc.AttributeName = d.ContainsKey("attributeName") && d["attributeName"] != null ? Convert.ToString(d["attributeName"]) : "";
            acc.IsSelf = BoolVal(d.ContainsKey("isSelf") ? d["isSelf"] : null);
            acc.CreatedAt = d.ContainsKey("createdAt") && d["createdAt"] != null ? Convert.ToString(d["createdAt"]) : "";
            return acc;
        }

        /// <summary>构造 save_method_for_multiple_attributes 的原生 JSON body。selections = [(attribute, accountIds[])]。</summary>
        public static string BuildMultiBody(IEnumerable<KeyValuePair<string, List<long>>> selections) {
            var sb = new StringBuilder();
            sb.Append("{\"selections\":[");
            bool first = true;
            foreach (var s in selections) {
                // The first flag places commas between items only, never before the first item.
                if (!first) sb.Append(',');
                first = false;
                // Only the attribute string needs escaping; account ids are written as bare
                // numbers.
                sb.Append("{\"attribute\":\"").Append(Esc(s.Key)).Append("\",\"accounts\":[");
                sb.Append(string.Join(",", new List<string>(System.Linq.Enumerable.Select(s.Value, x => x.ToString())).ToArray()));
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns "" for null.
        /// </summary>
        public static string Esc(string s) {
            if (s == null) return "";
            // Backslashes are doubled before quotes are escaped; in the reverse order, the
            // backslash added before each quote would be doubled again, so a"b would become a\\"b
            // instead of a\"b.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        public static List<object> AsList(object v) {
            var r = new List<object>();
            // Strings are excluded because a string is enumerable and would otherwise be split
            // into single characters.
            if (v == null || v is string) return r;
            var e = v as System.Collections.IEnumerable;
            if (e == null) return r;
            foreach (var x in e) r.Add(x);
            return r;
        }

        /// <summary>
        /// Accepts "true", "1" or "yes" in any case, ignoring surrounding spaces. A boxed bool true
        /// prints as "True" and so counts as true, while null or any other value gives false.
        /// </summary>
        private static bool BoolVal(object v) {
            if (v == null) return false;
            string s = v.ToString().Trim().ToLowerInvariant();
            return s == "true" || s == "1" || s == "yes";
        }
    }
}
