/*
 * Drives the Start add-in from xUnit without a host UI. Each test works on fresh temp folders and
 * a copy of the shipped AppUI.xslt, then calls the registries and stores directly. WithAppData
 * points XDG_CONFIG_HOME at a new folder, so every store starts empty and is reloaded from disk.
 * Region and Without split the XML text at marker comments, so the generated regions and the
 * untouched remainder are checked separately. One test compiles a plugin dll at run time, and
 * another injects feature definitions through reflection, removing them afterwards.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CSharp;
using Start;
using Xunit;

namespace Start.Tests
{
    public class ShellTests
    {
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no hyphens) makes each folder unique, so repeated
        /// runs and tests never share state; FullName gives the absolute path of the created
        /// folder.
        /// </summary>
        static string TempDir(string name) =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"))).FullName;

        // The add-in folder as shipped: a copy of AppUI.xslt from beside Start.dll (CodeBase: xunit shadow-copies).
        static string PluginDir()
        {
            string dir = TempDir("start-plugin");
            // If AppUI.xslt is not beside the assembly, File.Copy throws and the test fails before
            // any registry code runs.
            File.Copy(Path.Combine(Path.GetDirectoryName(new Uri(typeof(FunctionCatalog).Assembly.CodeBase).LocalPath), "AppUI.xslt"), Path.Combine(dir, "AppUI.xslt"));
            return dir;
        }

        // The stores and the layout log live in %APPDATA%\Start (XDG_CONFIG_HOME under Mono): keep them in a temp folder.
        static void WithAppData(Action body)
        {
            // A null from an unset variable is restored as null in the finally block, which
            // removes the variable again, so later tests see the original environment even when
            // the body throws.
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir("start-appdata"));
            try { body(); }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
        }

        /// <summary>
        /// Returns the text strictly between the first begin marker and the first end marker. For
        /// example, with "x&lt;!--A--&gt;abc&lt;!--B--&gt;y" and begin "&lt;!--A--&gt;" (8
        /// characters), b = 1 + 8 = 9 and end is found at 12, giving Substring(9, 3) = "abc". If
        /// end is missing, the negative length makes Substring throw.
        /// </summary>
        static string Region(string text, string begin, string end)
        {
            int b = text.IndexOf(begin, StringComparison.Ordinal) + begin.Length;
            return text.Substring(b, text.IndexOf(end, StringComparison.Ordinal) - b);
        }

        /// <summary>
        /// Keeps what precedes begin and everything from end onward, so
        /// "x&lt;!--A--&gt;abc&lt;!--B--&gt;y" becomes "x&lt;!--B--&gt;y". The begin marker is
        /// dropped from both sides of a comparison, while the end marker and all text after it are
        /// still compared.
        /// </summary>
        static string Without(string text, string begin, string end) =>
            text.Substring(0, text.IndexOf(begin, StringComparison.Ordinal)) + text.Substring(text.IndexOf(end, StringComparison.Ordinal));

        // A user's custom-function dll: one ICustomFunction and its docker. WPF does not load under
        // Mono, so the docker's base is named Start.CustomDockerBase in the dll itself (the registry
        // matches the base by name).
        static void BuildCustomDll(string path)
        {
            // The Name contains "&" so the escaping in the written XSLT can be checked, and
            // "demo_fn" is the key used for the catalog entry and both GUIDs.
            const string src = @"
namespace Start { public abstract class CustomDockerBase { } }
namespace Demo
{
    public class DemoFunction : Start.ICustomFunction
    {
        public string Id { get { return ""demo_fn""; } }
        public string Name { get { return ""演示 & 定制""; } }
        public string IconName { get { return ""demo""; } }
        public object CreateUI(object app) { return null; }
    }
    public class DemoDocker : Start.CustomDockerBase { }
}";
            // Writing to disk rather than memory is needed because CustomFunctionLoader and the
            // registry look for the dll inside the plugin's custom folder.
            var opts = new CompilerParameters { OutputAssembly = path, GenerateInMemory = false };
            // Referencing Start's own assembly lets the source implement Start.ICustomFunction.
            opts.ReferencedAssemblies.Add(typeof(ICustomFunction).Assembly.Location);
            var res = new CSharpCodeProvider().CompileAssemblyFromSource(opts, src);
            // The compiler errors are joined into the assertion message, so a build failure shows
            // its cause.
            Assert.False(res.Errors.HasErrors, string.Join("\n", res.Errors.Cast<CompilerError>()));
        }

        [Fact]
        public void Custom_dll_is_listed_in_its_category_and_its_docker_lands_between_the_markers()
        {
            string dir = PluginDir();
            Directory.CreateDirectory(Path.Combine(dir, "custom"));
            BuildCustomDll(Path.Combine(dir, "custom", "Demo.dll"));
            // The shipped text is captured before Synchronize so that both the untouched remainder
            // and the later full restore can be compared against it.
            string before = File.ReadAllText(Path.Combine(dir, "AppUI.xslt"));

            // What ControlUI.LoadCustomFunctions does at start.
            CustomDockerRegistry.Synchronize(dir);
            foreach (var fn in CustomFunctionLoader.Load(dir)) FunctionCatalog.RegisterCustom(fn);

            Assert.True(FunctionCatalog.CustomFunctions.ContainsKey("demo_fn"));
            Assert.Contains(FunctionCatalog.Categories.Single(c => c.Title == "功能定制").Items, f => f.Tag == "demo_fn" && f.Name == "演示 & 定制");

            string after = File.ReadAllText(Path.Combine(dir, "AppUI.xslt"));
            string items = Region(after, "<!--CUSTOM_ITEMS_BEGIN-->", "<!--CUSTOM_ITEMS_END-->");
            string dockers = Region(after, "<!--CUSTOM_DOCKERS_BEGIN-->", "<!--CUSTOM_DOCKERS_END-->");
            string itemGuid = CustomDockerIds.ItemGuidStr("demo_fn");
            // The item's GUID reappears as guidRef in the docker entry, which links the docker to
            // its hosted item.
            Assert.Contains("<itemData guid=\"" + itemGuid + "\"", items);
            Assert.Contains("hostedType=\"Addons\\Start\\custom\\Demo.dll,Demo.DemoDocker\"", items);
            Assert.Contains("<dockerData guid=\"" + CustomDockerIds.DockerGuidStr("demo_fn") + "\"", dockers);
            // The ampersand in the function name must appear as &amp; inside the XML attribute.
            Assert.Contains("userCaption=\"演示 &amp; 定制\"", dockers);
            Assert.Contains("guidRef=\"" + itemGuid + "\"", dockers);
            // Everything outside the two regions is as shipped, and the file is still well-formed.
            Assert.Equal(Without(Without(before, "<!--CUSTOM_ITEMS_BEGIN-->", "<!--CUSTOM_ITEMS_END-->"), "<!--CUSTOM_DOCKERS_BEGIN-->", "<!--CUSTOM_DOCKERS_END-->"),
                         Without(Without(after, "<!--CUSTOM_ITEMS_BEGIN-->", "<!--CUSTOM_ITEMS_END-->"), "<!--CUSTOM_DOCKERS_BEGIN-->", "<!--CUSTOM_DOCKERS_END-->"));
            // XDocument.Parse throws on malformed XML, which fails the test without an explicit
            // assertion.
            System.Xml.Linq.XDocument.Parse(after);

            // Once the dll is gone the next start empties the regions again.
            File.Delete(Path.Combine(dir, "custom", "Demo.dll"));
            CustomDockerRegistry.Synchronize(dir);
            // Whole-file equality shows that emptying the regions restores the shipped text
            // exactly.
            Assert.Equal(before, File.ReadAllText(Path.Combine(dir, "AppUI.xslt")));
        }
        [Fact]
        public void Feature_dockers_are_written_between_the_FEATURE_markers_and_the_rest_is_kept()
        {
            string dir = PluginDir();
            string before = File.ReadAllText(Path.Combine(dir, "AppUI.xslt"));
            // [StartFeature] dockers are WPF types, which don't load under Mono: add the
            // definitions the way FeatureRegistry's scan does, after its own (empty) scan.
            var defs = (List<FeatureDefinition>)typeof(FeatureRegistry).GetField("_definitions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.NotNull(FeatureRegistry.Definitions);
            // CustomDockerRegistry is given as DockerType, so the hostedType expected below names
            // Start.dll and that type. qops_color is included to check that hand-written quick-ops
            // dockers stay out of the region.
            var added = new[]
            {
                new FeatureDefinition { Tag = "demo_feature", Name = "演示功能", Category = "通用工具", DockerType = typeof(CustomDockerRegistry) },
                new FeatureDefinition { Tag = "qops_color", Name = "颜色转换", Category = "调整输出", DockerType = typeof(CustomDockerRegistry) },
            };
            defs.AddRange(added);
            // The finally block removes the injected entries even if Initialize throws, keeping
            // the static list as it was for other tests in the same process.
            try { FeatureRegistry.Initialize(dir); }
            finally { foreach (var d in added) defs.Remove(d); }

            string after = File.ReadAllText(Path.Combine(dir, "AppUI.xslt"));
            string items = Region(after, "<!--FEATURE_ITEMS_BEGIN-->", "<!--FEATURE_ITEMS_END-->");
            string dockers = Region(after, "<!--FEATURE_DOCKERS_BEGIN-->", "<!--FEATURE_DOCKERS_END-->");
            Assert.Contains("<itemData guid=\"" + CustomDockerIds.ItemGuidStr("demo_feature") + "\"", items);
            Assert.Contains("hostedType=\"Addons\\Start\\Start.dll,Start.CustomDockerRegistry\"", items);
            Assert.Contains("<dockerData guid=\"" + CustomDockerIds.DockerGuidStr("demo_feature") + "\"", dockers);
            // The quick-ops dockers are written by hand in the shipped file, never in the region.
            Assert.DoesNotContain(CustomDockerIds.DockerGuidStr("qops_color"), dockers);
            // The shipped file already carries the qops_color docker GUID, which is why it must
            // not be written a second time inside the region.
            Assert.Contains(CustomDockerIds.DockerGuidStr("qops_color"), before);
            Assert.Equal(Without(Without(before, "<!--FEATURE_ITEMS_BEGIN-->", "<!--FEATURE_ITEMS_END-->"), "<!--FEATURE_DOCKERS_BEGIN-->", "<!--FEATURE_DOCKERS_END-->"),
                         Without(Without(after, "<!--FEATURE_ITEMS_BEGIN-->", "<!--FEATURE_ITEMS_END-->"), "<!--FEATURE_DOCKERS_BEGIN-->", "<!--FEATURE_DOCKERS_END-->"));
            System.Xml.Linq.XDocument.Parse(after);
            // Only GUIDs already in the file at start count as registered for this session.
            Assert.True(FeatureRegistry.WasDockerRegisteredAtStartup("qops_color"));
            // demo_feature's GUID was only written during this Initialize call, so it is not
            // treated as registered for the running session.
            Assert.False(FeatureRegistry.WasDockerRegisteredAtStartup("demo_feature"));
        }

        [Fact]
        public void Menu_customisation_quick_bar_and_favourites_survive_a_reload_of_their_stores() => WithAppData(() =>
        {
            var cat = FunctionCatalog.Categories.First(c => c.Title == "矢量工具");
            // The padded name comes back from DisplayTitle as "路径", so surrounding whitespace is
            // trimmed before the override is stored.
            FunctionCatalog.RenameCategory(cat, "  路径  ");
            PanelSettingsStore.Save("菜单栏删除", new Dictionary<string, string> { { "通用工具", "quote,browser" } });
            PanelSettingsStore.Save("菜单栏顺序", new Dictionary<string, string> { { "形位变换", "advanced_rotate,align_distribute" } });
            PanelSettingsStore.Save("工具栏快捷栏", new Dictionary<string, string> { { "order", "select_same,qops_color" } });
            // Loading from an empty app-data folder still yields a first group with Id "default",
            // which groups[0] relies on.
            var groups = FavoritesStore.Load();
            groups[0].Tags.Add("uniform_size");
            groups.Add(new FavGroup("g1", "排版"));
            groups[1].Tags.Add("nestfab");
            FavoritesStore.Save(groups);

            Assert.Equal("路径", FunctionCatalog.DisplayTitle(cat));
            Assert.Equal("quote,browser", PanelSettingsStore.Get("菜单栏删除", "通用工具"));
            Assert.Equal("advanced_rotate,align_distribute", PanelSettingsStore.Get("菜单栏顺序", "形位变换"));
            Assert.Equal("select_same,qops_color", PanelSettingsStore.Get("工具栏快捷栏", "order"));
            // Saving a section again as it was leaves the file as it was.
            string file = Path.Combine(FavoritesStore.Dir, "panel_settings.txt"), text = File.ReadAllText(file);
            PanelSettingsStore.Save("菜单栏删除", new Dictionary<string, string> { { "通用工具", "quote,browser" } });
            // Re-saving an unchanged section must leave the file byte-identical.
            Assert.Equal(text, File.ReadAllText(file));
            var again = FavoritesStore.Load();
            Assert.Equal(new[] { "default", "g1" }, again.Select(g => g.Id));
            Assert.Equal(new[] { "uniform_size" }, again[0].Tags);
            Assert.Equal("排版", again[1].Name);
            Assert.Equal(new[] { "nestfab" }, again[1].Tags);

            // Renaming back to the internal title drops the override.
            FunctionCatalog.RenameCategory(cat, "矢量工具");
            Assert.Equal("矢量工具", FunctionCatalog.DisplayTitle(cat));
            // Renaming a category does not disturb the unrelated panel-settings section.
            Assert.Equal("quote,browser", PanelSettingsStore.Get("菜单栏删除", "通用工具"));
        });

        [Fact]
        public void Layout_slot_saves_the_workspace_and_switches_to_it_after_a_restart() => WithAppData(() =>
        {
            string setup = TempDir("cdr-setup"), user = TempDir("cdr-user");
            string shipped = Path.Combine(setup, "Draw", "Workspace");
            Directory.CreateDirectory(shipped);
            File.WriteAllText(Path.Combine(shipped, "Lite.cdws"), "workspace");
            // Each call builds a new Application over the same folders; calling it again later
            // models the restart that the returned messages ask for.
            Func<Corel.Interop.VGCore.Application> start = () => new Corel.Interop.VGCore.Application { SetupPath = setup, UserWorkspacePath = user };

            // The slot also keeps the tool groups (ApplyLayout/SaveLayout).
            var g = new FavGroup("g1", "排版"); g.Tags.Add("nestfab");
            // Saving as 'b' and loading as 'B' shows that slot letters are case-insensitive. The
            // loaded list holds the default group followed by the saved g1.
            LayoutStore.Save('b', new List<FavGroup> { g });
            Assert.Null(LayoutStore.Load('A'));
            Assert.Equal(new[] { "default", "g1" }, LayoutStore.Load('B').Select(x => x.Id));

            var app = start();
            // Applying a slot that was never saved returns an error text instead of null.
            Assert.Equal("布局 B 尚未保存（请先右键该字母保存当前布局）。", WorkspaceSnapshot.Apply(app, 'b', out bool restart));
            // First save of a slot: written beside the user's workspaces, usable after a restart.
            Assert.Equal("__NEED_RESTART__", WorkspaceSnapshot.Save(app, 'b'));
            Assert.Equal("workspace", File.ReadAllText(Path.Combine(user, "Start_B.cdws")));
            Assert.Contains("请重启一次 CDR", WorkspaceSnapshot.Apply(app, 'b', out restart));
            Assert.True(restart);

            app = start();
            // Saving over a slot that is loaded can be switched to at once.
            Assert.Null(WorkspaceSnapshot.Save(app, 'B'));
            Assert.Null(WorkspaceSnapshot.Apply(app, 'b', out restart));
            Assert.False(restart);
            Assert.Equal("Start_B", app.ActiveWorkspace.Name);
            // Saving again while Start_B is active: its own file is the source.
            Assert.Null(WorkspaceSnapshot.Save(app, 'b'));
            Assert.Equal("workspace", File.ReadAllText(Path.Combine(user, "Start_B.cdws")));

            // No workspace file for the active workspace: refused with its name.
            var bare = new Corel.Interop.VGCore.Application { SetupPath = TempDir("cdr-empty"), UserWorkspacePath = TempDir("cdr-empty-user") };
            // When no .cdws exists for the active workspace in either folder, Save refuses and
            // names that workspace, Default here.
            Assert.Equal("找不到当前工作区「Default」的 .cdws 文件，无法保存。", WorkspaceSnapshot.Save(bare, 'C'));
        });
        [Fact]
        public void Diagnostics_export_packs_the_summary_the_trail_and_the_logs() => WithAppData(() =>
        {
            AppGuard.Breadcrumb("打开功能 demo_fn");
            AppGuard.Report("ShellTests", new InvalidOperationException("演示异常"));
            // The returned path is the zip inside DiagnosticsDirectory. The summary must hold the
            // export reason, the breadcrumb and the reported exception's message, and the archive
            // must contain entries under plugin-logs/.
            string zip = AppGuard.ExportDiagnostics("测试导出");
            Assert.StartsWith(AppGuard.DiagnosticsDirectory, zip);
            using (var z = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                // The summary is decoded as UTF-8 so the Chinese text compares correctly.
                string summary = new StreamReader(z.GetEntry("summary.txt").Open(), Encoding.UTF8).ReadToEnd();
                Assert.Contains("导出原因: 测试导出", summary);
                Assert.Contains("打开功能 demo_fn", summary);
                Assert.Contains("演示异常", summary);
                Assert.Contains(z.Entries, e => e.FullName.StartsWith("plugin-logs/"));
            }
        });
        [Fact]
        public void Size_presets_survive_a_reload_with_notes_that_hold_separators() => WithAppData(() =>
        {
            Assert.Empty(SizePresetStore.Load());
            SizePresetStore.Save(new List<SizePreset> { new SizePreset(12.34567, 80, "门头|灯箱\n第二行 C:\\pic"), new SizePreset(1920, 1080, null) });
            var again = SizePresetStore.Load();
            Assert.Equal(2, again.Count);
            // The width is kept to three decimals with rounding: 12.34567 becomes 12.346, not
            // 12.345.
            Assert.Equal(12.346, again[0].W);
            Assert.Equal(80, again[0].H);
            Assert.Equal("门头|灯箱\n第二行 C:\\pic", again[0].Note);
            // A null note comes back as an empty string, while a note with "|", a newline and a
            // backslash round-trips unchanged.
            Assert.Equal("", again[1].Note);

            // a file that is locked when loaded is not overwritten by the next save
            List<SizePreset> partial;
            // FileShare.None holds an exclusive handle, so this Load cannot read the file and
            // returns a partial list.
            using (new FileStream(Path.Combine(FavoritesStore.Dir, "size_presets.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
                partial = SizePresetStore.Load();
            partial.Add(new SizePreset(100, 50, null));
            // The lock is released by now, yet Save still throws because the preceding Load
            // failed. The following Load then finds the original two presets intact.
            Assert.Throws<IOException>(() => SizePresetStore.Save(partial));
            Assert.Equal(2, SizePresetStore.Load().Count);
        });
    }
}
