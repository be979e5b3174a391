/*
 * Finds classes in this assembly that carry StartFeatureAttribute and turn them into
 * FeatureDefinition entries, kept both in a list and in a case-insensitive map by tag.
 * Initialization runs the scan and the catalog merge once, then synchronizes the docker XML on
 * every call that passes a plugin directory. Lookups started from any public member trigger
 * initialization with no directory, which skips the XML step. CreatePanel builds panel instances
 * by reflection. A separate set records the docker GUIDs that FeatureDockerRegistry found in the
 * XML at startup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Start
{
    /// <summary>
    /// 功能属性：把带此标记的 <see cref="FeatureDockerBase"/> 子类注册为一个功能。
    /// 运行时扫描得到的 tag 用于填充功能库并路由启动。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class StartFeatureAttribute : Attribute
    {
        /// <summary>功能唯一 tag。</summary>
        public string Tag { get; private set; }
        /// <summary>功能显示名称（功能库节点、窗口标题）。</summary>
        public string Name { get; private set; }
        /// <summary>功能库分类名（如「工具」「排版」）。</summary>
        public string Category { get; private set; }
        /// <summary>功能面板类型（FrameworkElement），由宿主实例化。</summary>
        public Type Panel { get; private set; }
        /// <summary>随功能库同步的描述，可选。</summary>
        public string Desc { get; set; }
        /// <summary>为 true 时不参与注册。</summary>
        public bool Hidden { get; set; }

        public StartFeatureAttribute(string tag, string name, string category, Type panel)
        {
            // An empty or null category falls back to "通用工具". Tag and name are stored untrimmed;
            // Scan trims them.
            Tag = tag; Name = name; Category = string.IsNullOrEmpty(category) ? "通用工具" : category; Panel = panel;
        }
    }

    /// <summary>从 <see cref="StartFeatureAttribute"/> 元数据生成的单条功能条目。</summary>
    public sealed class FeatureDefinition
    {
        public string Tag;
        public string Name;
        public string Category;
        public string Desc;
        public Type PanelType;
        public Type DockerType;
    }

    /// <summary>功能注册表：扫描带 <see cref="StartFeatureAttribute"/> 的类型并同步到功能库。</summary>
    public static class FeatureRegistry
    {
        private static readonly List<FeatureDefinition> _definitions = new List<FeatureDefinition>();
        private static readonly Dictionary<string, FeatureDefinition> _map =
            new Dictionary<string, FeatureDefinition>(StringComparer.OrdinalIgnoreCase);
        private static bool _initialized;

        /// <summary>所有已注册的功能元数据（只读）。</summary>
        public static IReadOnlyList<FeatureDefinition> Definitions
        {
            // Lazy initialization here passes no directory, so reading this never touches
            // AppUI.xslt.
            get { EnsureInitialized(null); return _definitions; }
        }

        /// <summary>扫描程序集并把功能并入 <see cref="FunctionCatalog"/>，再同步 Docker 注册。</summary>
        public static void Initialize(string pluginDir)
        {
            if (!_initialized)
            {
                // The flag is set before scanning, so when Synchronize reads Definitions during
                // this call it sees an initialized registry and does not recurse. A scan that
                // throws is not retried.
                _initialized = true;
                try { Scan(); } catch { }
                try { RegisterIntoCatalog(); } catch { }
            }
            // Unlike the scan, the XML sync runs on every call with a directory.
            if (!string.IsNullOrEmpty(pluginDir))
            {
                try { FeatureDockerRegistry.Synchronize(pluginDir); } catch { }
            }
        }

        /// <summary>按 tag 查功能元数据（已初始化）。</summary>
        public static bool TryGet(string tag, out FeatureDefinition def)
        {
            EnsureInitialized(null);
            if (string.IsNullOrEmpty(tag)) { def = null; return false; }
            // The map ignores case, so "NestFab" finds "nestfab".
            return _map.TryGetValue(tag, out def);
        }

        public static bool WasDockerRegisteredAtStartup(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return false;
            // The tag is mapped to its docker GUID string, and the set is filled only by
            // Synchronize, so this is false until a sync with a plugin directory has run.
            return _dockerAtStartup.Contains(CustomDockerIds.DockerGuidStr(tag));
        }

        internal static void MarkDockerRegisteredAtStartup(string guid)
        {
            if (!string.IsNullOrEmpty(guid)) _dockerAtStartup.Add(guid);
        }

        /// <summary>创建功能的 WPF 面板实例。</summary>
        public static FrameworkElement CreatePanel(string tag, object app)
        {
            FeatureDefinition def;
            if (!TryGet(tag, out def) || def == null || def.PanelType == null) return null;
            try
            {
                // A constructor taking the host object is tried first. If none exists or it
                // throws, the parameterless constructor is used. A created object that is not a
                // FrameworkElement yields null without trying the fallback.
                ConstructorInfo ctor = def.PanelType.GetConstructor(new Type[] { typeof(object) });
                if (ctor != null) return ctor.Invoke(new object[] { app }) as FrameworkElement;
            }
            catch { }
            try { return Activator.CreateInstance(def.PanelType) as FrameworkElement; } catch { }
            return null;
        }

        private static readonly HashSet<string> _dockerAtStartup =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static void EnsureInitialized(string pluginDir)
        {
            if (_initialized) return;
            Initialize(pluginDir);
        }

        private static void Scan()
        {
            Assembly asm = typeof(FeatureRegistry).Assembly;
            Type[] types;
            // When some types fail to load, the types that did load are still scanned; the null
            // entries are skipped below.
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types ?? Type.EmptyTypes; }
            foreach (Type t in types)
            {
                if (t == null || t.IsAbstract || t.IsInterface) continue;
                StartFeatureAttribute attr = null;
                try { attr = t.GetCustomAttribute<StartFeatureAttribute>(inherit: false); }
                catch { }
                if (attr == null) continue;
                // A type is kept only if it is a concrete FeatureDockerBase subclass with a
                // non-hidden attribute, a non-empty tag and name, a panel type, and an (object)
                // constructor that FeatureDockerBase-style hosting needs.
                if (string.IsNullOrEmpty(attr.Tag) || string.IsNullOrEmpty(attr.Name)) continue;
                if (attr.Hidden) continue;
                if (attr.Panel == null) continue;
                if (!typeof(FeatureDockerBase).IsAssignableFrom(t)) continue;
                if (t.GetConstructor(new Type[] { typeof(object) }) == null) continue;
                var def = new FeatureDefinition
                {
                    Tag = attr.Tag.Trim(),
                    Name = attr.Name.Trim(),
                    Category = attr.Category,
                    Desc = attr.Desc,
                    PanelType = attr.Panel,
                    DockerType = t
                };
                // Duplicates are found on the trimmed tag, ignoring case. The first type in
                // GetTypes order wins, and later ones are dropped silently.
                if (_map.ContainsKey(def.Tag)) continue;
                _definitions.Add(def);
                _map[def.Tag] = def;
            }
        }

        /// <summary>把尚未存在的功能并入全局功能库 <see cref="FunctionCatalog.Categories"/>。</summary>
        private static void RegisterIntoCatalog()
        {
            foreach (FeatureDefinition def in _definitions)
            {
                // This match is case-sensitive (==), unlike the registry map. A catalog tag that
                // differs only in case therefore gets a second entry.
                bool exists = FunctionCatalog.Categories.Any(c => c.Items.Any(f => f.Tag == def.Tag));
                if (exists) continue;
                // Categories match on exact title, and a missing category is appended at the end
                // with no items.
                CategoryDef cat = FunctionCatalog.Categories.FirstOrDefault(c => c.Title == def.Category);
                if (cat == null)
                {
                    cat = new CategoryDef(def.Category, new FunctionDef[0]);
                    FunctionCatalog.Categories.Add(cat);
                }
                // Launch is routed through the "@feature:" prefix. A new feature shows in 最近新增
                // through the function library's seen set, not UpdatedTags.
                cat.Items.Add(new FunctionDef(def.Tag, def.Name, "@feature:" + def.Tag, def.Desc));
            }
        }
    }
}
