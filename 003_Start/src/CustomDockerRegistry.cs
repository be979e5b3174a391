/*
 * Rewrites the custom item and docker entries inside AppUI.xslt to match the DLLs in the plugin's
 * custom folder. Synchronize scans each DLL for a concrete CustomDockerBase subclass and an
 * ICustomFunction with an Id. Each match becomes one itemData block and one dockerData block, with
 * GUIDs from CustomDockerIds. Only the text between the marker comments is replaced. The file is
 * written only when its text changes, and any exception leaves it as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Start
{
    /// <summary>
    /// 与 custom/*.dll 同步：在 AppUI.xslt 内写入 itemData + dockerData 块（只改占位区之间）。
    /// </summary>
    public static class CustomDockerRegistry
    {
        private const string ItemBegin = "<!--CUSTOM_ITEMS_BEGIN-->";
        private const string ItemEnd = "<!--CUSTOM_ITEMS_END-->";
        private const string DockerBegin = "<!--CUSTOM_DOCKERS_BEGIN-->";
        private const string DockerEnd = "<!--CUSTOM_DOCKERS_END-->";

        public static void Synchronize(string pluginDir)
        {
            try
            {
                if (string.IsNullOrEmpty(pluginDir)) return;
                string xslt = Path.Combine(pluginDir, "AppUI.xslt");
                if (!File.Exists(xslt)) return;

                var infos = Scan(pluginDir);
                string itemsInner = BuildItemsFragment(infos);
                string dockersInner = BuildDockersFragment(infos);

                string xml = File.ReadAllText(xslt, Encoding.UTF8);
                string before = xml;
                xml = ReplaceRegion(xml, ItemBegin, ItemEnd, itemsInner);
                xml = ReplaceRegion(xml, DockerBegin, DockerEnd, dockersInner);
                // Skipping the write when nothing changed leaves the file alone; when it is
                // written, it is saved as UTF-8 without a byte order mark.
                if (xml != before)
                    File.WriteAllText(xslt, xml, new UTF8Encoding(false));
            }
            catch { }
        }

        private static List<CustomDockerInfo> Scan(string pluginDir)
        {
            var list = new List<CustomDockerInfo>();
            string customDir = Path.Combine(pluginDir, "custom");
            if (!Directory.Exists(customDir)) return list;

            foreach (var file in Directory.GetFiles(customDir, "*.dll"))
            {
                try
                {
                    Assembly asm = Assembly.LoadFrom(file);
                    Type[] types;
                    // When some types fail to load, the ones that did load are still used; the
                    // failed slots are null and are skipped below.
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = ex.Types ?? Type.EmptyTypes; }

                    string entry = null;
                    ICustomFunction func = null;
                    foreach (var t in types)
                    {
                        if (t == null || t.IsAbstract || t.IsInterface) continue;
                        // Only the first docker type and the first ICustomFunction that can be
                        // constructed count; later ones in the same DLL are ignored.
                        if (entry == null && IsDockerType(t))
                            entry = t.FullName;
                        if (func == null && typeof(ICustomFunction).IsAssignableFrom(t))
                        {
                            try { func = (ICustomFunction)Activator.CreateInstance(t); }
                            catch { }
                        }
                    }
                    // A DLL contributes an entry only when it has both a docker type and a
                    // function with a non-empty Id.
                    if (func == null || string.IsNullOrEmpty(func.Id) || entry == null) continue;

                    list.Add(new CustomDockerInfo
                    {
                        Id = func.Id,
                        Name = func.Name,
                        DllFile = Path.GetFileName(file),
                        EntryFullName = entry
                    });
                }
                catch { }
            }
            return list;
        }

        private static string BuildItemsFragment(List<CustomDockerInfo> infos)
        {
            var sb = new StringBuilder();
            foreach (var info in infos)
            {
                string itemGuid = CustomDockerIds.ItemGuidStr(info.Id);
                // The hostedType value pairs the DLL path under Addons\Start\custom with the
                // docker's full type name, separated by a comma.
                string hosted = "Addons\\Start\\custom\\" + info.DllFile + "," + info.EntryFullName;
                sb.AppendLine();
                sb.AppendLine("      <itemData guid=\"" + itemGuid + "\"")
                        .AppendLine("                type=\"wpfhost\"")
                        .AppendLine("                hostedType=\"" + XmlEscape(hosted) + "\"")
                        .AppendLine("                enable=\"true\"/>");
                // The trailing spaces indent the end marker that follows; with no infos the
                // fragment is empty and the two markers end up adjacent.
                sb.Append("      ");
            }
            return sb.ToString();
        }

        private static string BuildDockersFragment(List<CustomDockerInfo> infos)
        {
            var sb = new StringBuilder();
            foreach (var info in infos)
            {
                string dockerGuid = CustomDockerIds.DockerGuidStr(info.Id);
                string itemGuid = CustomDockerIds.ItemGuidStr(info.Id);
                sb.AppendLine();
                // The container's item refers to the item block by guidRef, so both blocks for one
                // Id must be built from the same Id-derived GUIDs.
                sb.AppendLine("      <dockerData guid=\"" + dockerGuid + "\"")
                        .AppendLine("                  userCaption=\"" + XmlEscape(info.Name) + "\" noPadding=\"true\" wantReturn=\"true\" focusStyle=\"noThrow\">")
                        .AppendLine("        <container><item dock=\"fill\" margin=\"0,0,0,0\" guidRef=\"" + itemGuid + "\"/></container>")
                        .AppendLine("      </dockerData>");
                sb.Append("      ");
            }
            return sb.ToString();
        }

        private static string ReplaceRegion(string text, string begin, string end, string inner)
        {
            int i0 = text.IndexOf(begin, StringComparison.Ordinal);
            int i1 = text.IndexOf(end, StringComparison.Ordinal);
            // Missing markers, or an end marker found before the begin marker, leave the text
            // unchanged; only the first occurrence of each marker is used.
            if (i0 < 0 || i1 < 0 || i1 < i0) return text;
            int innerStart = i0 + begin.Length;
            // The markers themselves are kept:
            // "A<!--CUSTOM_ITEMS_BEGIN-->old<!--CUSTOM_ITEMS_END-->Z" with inner "new" becomes
            // "A<!--CUSTOM_ITEMS_BEGIN-->new<!--CUSTOM_ITEMS_END-->Z".
            return text.Substring(0, innerStart) + inner + text.Substring(i1);
        }

        private static string XmlEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // The ampersand is replaced first so the entities added by the later replacements are
            // not escaped again; null passes through and concatenates as an empty string.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private static bool IsDockerType(Type t)
        {
            // Starts at the base type, so only subclasses match, and compares full names rather
            // than type identity.
            for (var bt = t.BaseType; bt != null; bt = bt.BaseType)
            {
                if (bt.FullName == "Start.CustomDockerBase") return true;
            }
            return false;
        }
    }

    /// <summary>
    /// One discovered custom docker: the function Id and display name, the DLL file name, and the
    /// full name of the docker type.
    /// </summary>
    internal sealed class CustomDockerInfo
    {
        public string Id;
        public string Name;
        public string DllFile;
        public string EntryFullName;
    }
}
