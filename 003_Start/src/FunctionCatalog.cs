/*
 * Holds the function catalog: static categories of FunctionDef entries, search-only extras, and
 * custom functions registered at runtime that land in the 功能定制 category. All flattens the
 * categories first and the extras after, and Find and ResolveTag depend on that order, since the
 * first match by tag or name wins. Category and scenario display names are overrides stored in
 * PanelSettingsStore sections and read fresh on every call. Renaming saves the override and then
 * raises NamesChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Corel.Interop.VGCore;

namespace Start
{
    /// <summary>
    /// 二开定制功能目录，与静态 FunctionDef 表合并。
    /// 运行时由 CustomFunctionLoader 扫描 custom/*.dll 中的 ICustomFunction，自动注册
    /// 并落到「功能定制」分组，无需修改本类或重新编译公版。
    /// </summary>
    public static class FunctionCatalog
    {
        /// <summary>运行时注册定制功能（按 Id 去重）。</summary>
        public static readonly Dictionary<string, ICustomFunction> CustomFunctions =
            new Dictionary<string, ICustomFunction>();

        public static readonly HashSet<string> UpdatedTags = new HashSet<string>();

        /// <summary>改名后广播，让已存在的历史/主页/管理表刷新显示名。</summary>
        public static Action NamesChanged;

        /// <summary>运行时注册一个定制功能：加入 CustomFunctions，并确保它出现在分类目录里。</summary>
        public static void RegisterCustom(ICustomFunction func)
        {
            // Null functions and functions without an Id are ignored; a repeated Id replaces the
            // earlier dictionary entry.
            if (func == null || string.IsNullOrEmpty(func.Id)) return;
            CustomFunctions[func.Id] = func;

            FunctionDef existing = null;
            // Searches every category, including the static ones, so a custom function whose Id
            // equals a built-in tag renames that built-in entry instead of adding a new one.
            foreach (CategoryDef c in Categories)
            {
                existing = c.Items.FirstOrDefault(f => f.Tag == func.Id);
                if (existing != null) break;
            }
            if (existing != null)
            {
                existing.Name = func.Name;
                existing.IconName = func.IconName;
                return;
            }

            CategoryDef cat = Categories.FirstOrDefault(c => c.Title == "功能定制");
            // When the category is absent, the function stays in CustomFunctions but shows in no
            // category.
            if (cat == null) return;
            cat.Items.RemoveAll(f => f.Tag == func.Id);
            // Arguments follow the order of the static table: tag, name, icon name; the fourth
            // argument is null.
            cat.Items.Add(new FunctionDef(func.Id, func.Name, func.IconName, null));
        }

        /// <summary>
        /// Each CategoryDef starts with an internal title, which display-name overrides and the
        /// 功能定制 lookup key on, followed by its items; every tag here appears in only one category.
        /// </summary>
        public static readonly List<CategoryDef> Categories = new List<CategoryDef>
        {
            new CategoryDef("通用工具",
                new FunctionDef("select_same","选择相同","select_same","根据选取对象、获取相同条件属性的对象"),
                new FunctionDef("uniform_size","统一尺寸","uniform_size","将多个对象统一为指定尺寸"),
                new FunctionDef("text_split","文字拆单","text_split","按需拆分文字为独立对象"),
                new FunctionDef("advanced_props","高级属性","advanced_props","批量查看与修改对象属性"),
                new FunctionDef("quote","报价表格","quote","按选取对象快速生成报价表格"),
                new FunctionDef("text_processor","文本处理","文本处理","批量处理文本内容与格式"),
                new FunctionDef("object_frame","对象加框","对象加框","快速为对象添加外框"),
                new FunctionDef("mark_point","定位点","定位点","在对象包围盒四角与边上放置定位点（可带编号/备注）"),
                new FunctionDef("quick_fill","CAD样式填充","CAD样式填充","按 AutoCAD 剖面线（.pat）样式填充闭合区域，支持逐区域/整体填充、83 种官方图案、收藏与比例控制"),
                new FunctionDef("fix_text_stroke","修复文字笔顺","修复文字笔顺","把逐笔画独立叠加的文字/曲线合并成整体轮廓（一键执行，无面板）"),
                new FunctionDef("browser","浏览器","浏览器","内置浏览器（系统 Edge 内核），在面板里直接上网查资料")),
            new CategoryDef("调整输出",
                new FunctionDef("dimension","尺寸标注","尺寸标注","为对象添加尺寸标注"),
                new FunctionDef("batch_export","批量导出","批量导出","批量导出对象为所需格式"),
                new FunctionDef("convert_to_x4","转为X4","转为X4","另存为 X4 兼容格式文件"),
                new FunctionDef("page_fit","页面适配","页面适配","对象与页面快速适配"),
                new FunctionDef("paste_from_ai","从AI粘贴","从AI粘贴","从 AI 粘贴并转换内容"),
                new FunctionDef("copy_to_ai","复制到AI","复制到AI","以 AI 兼容格式复制内容")),
            new CategoryDef("形位变换",
                new FunctionDef("align_distribute","对齐与分布","对齐与分布","对齐与分布多个对象"),
                new FunctionDef("advanced_rotate","高级旋转","高级旋转","按角度与参照精确旋转对象")),
            new CategoryDef("矢量工具",
                new FunctionDef("quick_fillet","快速圆角","quick_fillet","选中对象或节点，输入半径批量圆角，支持预览"),
                new FunctionDef("close_path","闭合路径","闭合路径","快速闭合开放的路径")),
            new CategoryDef("行业专精",
                new FunctionDef("tube_pierce","字体穿管","字体穿管","把闭合轮廓按周长展开成等高条带，管件与轮廓相交处生成绝对精确的穿管孔"),
                new FunctionDef("spray_color","喷印校色","喷印校色","围绕当前填充色生成轻微色差矩阵，用于打印打样时挑选更接近目标色的色块"),
                new FunctionDef("nestfab","高级排版","超级排料","按 CNS Optalog CNS 内核排版：先选对象再开面板，稳定出多板并写回")),
            new CategoryDef("功能定制" /* 空分类，运行时由 RegisterCustom 填充 */),
        };

        /// <summary>
        /// 「比功能更细」的搜索/历史条目：它们不是某个独立功能，而是所属功能页里的一个模式/入口。
        /// 在搜索结果与「最近使用」里都按完整名称显示。
        /// </summary>
        public static readonly System.Collections.Generic.List<FunctionDef> SearchExtras =
            new System.Collections.Generic.List<FunctionDef>
            {
                new FunctionDef("qops_bitmap", "位图转换", "批量转换位图", "位图格式快速转换"),
                new FunctionDef("qops_bitmap", "批量转位图", "批量转换位图", "批量转为位图"),
                new FunctionDef("qops_color", "转RGB", "颜色转换", "转为 RGB 颜色模式"),
                new FunctionDef("qops_color", "转CMYK", "颜色转换", "转为 CMYK 颜色模式"),
                new FunctionDef("qops_color", "转灰度", "颜色转换", "转为灰度颜色模式"),
                new FunctionDef("qops_color", "转四色黑", "颜色转换", "转为四色黑（K100）"),
                new FunctionDef("qops_color", "转单色黑", "颜色转换", "转为单色黑"),
                new FunctionDef("qops_color", "吸取颜色", "颜色转换", "吸取对象填充颜色"),
                new FunctionDef("qops_color", "填充与轮廓", "颜色转换", "批量设置填充与轮廓"),
                new FunctionDef("qops_color", "随机颜色", "颜色转换", "随机填充颜色"),
                new FunctionDef("qops_color", "随机渐变", "颜色转换", "随机渐变填充"),
                new FunctionDef("qops_object", "轮廓转实体", "对象转换", "轮廓线转换为对象"),
                new FunctionDef("qops_object", "批量转曲", "对象转换", "批量文字转曲线"),
                new FunctionDef("qops_object", "闭合路径", "对象转换", "快速闭合开放路径"),
                new FunctionDef("qops_object", "PowerClip", "对象转换", "PowerClip 置入与框选"),
                new FunctionDef("qops_object", "去除效果", "对象转换", "一键移除对象效果"),
                new FunctionDef("qops_group", "解至小群组", "批量群组", "解散至小群组"),
                new FunctionDef("qops_group", "矩形群组", "批量群组", "矩形对象生成群组"),
                new FunctionDef("qops_group", "异形群组", "批量群组", "异形对象生成群组"),
                new FunctionDef("qops_group", "相交群组", "批量群组", "相交区域生成群组"),
                new FunctionDef("select_same", "替换图形", "选择相同", "按条件替换所选图形"),
                new FunctionDef("select_same", "位置互换", "选择相同", "互换对象位置"),
            };

        /// <summary>快速搜索支持的行业场景。</summary>
        public static readonly List<string> ScenarioCategories = new List<string>
        {
            "选择对象","导入导出","注解标尺","3D 概念","形位变换","尺寸变换","颜色处理",
            "文本处理","行业专精","构造曲线","特殊修复","通用能力","创作灵感","位图处理",
            "批量数据","素材仓库","特殊特效","广告加工","报价整理","包装刀模",
        };

        /// <summary>
        /// Builds a new list on every call. Because select_same appears in both parts, a lookup by
        /// that tag finds the category entry before the extras.
        /// </summary>
        public static List<FunctionDef> All =>
            Categories.SelectMany(c => c.Items).Concat(SearchExtras).ToList();

        /// <summary>解析并校正某条历史/常用记录的功能 Tag。
        /// 目录认可原 Tag 时直接使用；否则按显示名在目录里反查真实 Tag，从而在读取
        /// 时自我修正；目录里找不到时再信任原 Tag，对被移除/二开功能仍能定位。</summary>
        public static string ResolveTag(string tag, string name)
        {
            // A tag the catalog knows is kept even if the name disagrees.
            if (!string.IsNullOrEmpty(tag))
                foreach (var f in All)
                    if (f.Tag == tag) return tag; // 目录明确认可该 Tag
            // Takes the first match by name: "闭合路径" is both close_path in 矢量工具 and a qops_object
            // extra, so it resolves to close_path. Likewise, tag "x" with name "快速圆角" resolves to
            // "quick_fillet".
            if (!string.IsNullOrEmpty(name))
                foreach (var f in All)
                    if (f.Name == name) return f.Tag; // 按显示名反查真实 Tag
            // An unknown tag with an unknown name comes back unchanged, null included.
            return tag;
        }

        /// <summary>
        /// Tags with no entry here, custom function tags among them, fall back to 通用能力 in
        /// ScenarioOf; for example, nestfab maps to 广告加工.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> _scenarioMap =
            new System.Collections.Generic.Dictionary<string, string>
        {
            {"select_same","选择对象"}, {"object_frame","选择对象"},
            {"batch_export","导入导出"}, {"convert_to_x4","导入导出"},
            {"copy_to_ai","导入导出"}, {"paste_from_ai","导入导出"},
            {"dimension","注解标尺"}, {"mark_point","注解标尺"},
            {"align_distribute","形位变换"}, {"advanced_rotate","形位变换"}, {"page_fit","形位变换"},
            {"uniform_size","尺寸变换"},
            {"quick_fill","颜色处理"}, {"spray_color","颜色处理"},
            {"text_split","文本处理"}, {"text_processor","文本处理"}, {"fix_text_stroke","特殊修复"},
            {"advanced_props","通用能力"}, {"browser","通用能力"},
            {"close_path","构造曲线"}, {"quick_fillet","构造曲线"},
            {"qops_bitmap","位图处理"}, {"qops_color","颜色处理"}, {"qops_group","特殊特效"}, {"qops_object","特殊特效"},
            {"quote","报价整理"},
            {"tube_pierce","广告加工"}, {"nestfab","广告加工"}
        };

        public static string ScenarioOf(string tag)
        {
            string s;
            // Null is checked first because a Dictionary lookup throws on a null key.
            return tag != null && _scenarioMap.TryGetValue(tag, out s) ? s : "通用能力";
        }

        /// <summary>「快操」页合并了四个 QuickOps 模式（位图转换 / 颜色转换 / 批量群组 / 对象转换）。
        /// 从「最近使用」点回时，这种条目得落回快操的哪个 Tab，用它的固定标签识别。</summary>
        public const string QopsBitmapTag = "qops_bitmap";
        public const string QopsColorTag = "qops_color";
        public const string QopsGroupTag = "qops_group";
        public const string QopsObjectTag = "qops_object";

        /// <summary>
        /// Matches only these four exact tags, compared ordinally and case-sensitively.
        /// </summary>
        public static bool IsQuickOpsTag(string tag) =>
            tag == QopsBitmapTag || tag == QopsColorTag || tag == QopsGroupTag || tag == QopsObjectTag;

        /// <summary>
        /// These names are the third constructor argument of the SearchExtras entries for the four
        /// quick-ops tags.
        /// </summary>
        public static bool IsQuickOpsPanelName(string name) =>
            name == "批量转换位图" || name == "颜色转换" || name == "批量群组" || name == "对象转换";

        /// <summary>分类显示名（可改名）。每次现取，改名立刻生效。</summary>
        public static string DisplayTitle(CategoryDef cat)
        {
            try
            {
                if (cat == null) return "";
                // Overrides live in the 分类显示名 settings section, keyed by the category's internal
                // title.
                string d = PanelSettingsStore.Get("分类显示名", cat.Title, "");
                // Whitespace-only overrides fall back to the internal title, and so does any
                // exception while reading settings.
                if (!string.IsNullOrEmpty(d) && d.Trim().Length > 0) return d.Trim();
            }
            catch { }
            return cat != null ? cat.Title : "";
        }

        /// <summary>按标签目录名（CategoryDef.Title）反查显示名，供「最近使用」等只有目录名的地方用。</summary>
        public static string DisplayTitleOf(string internalTitle)
        {
            var cat = Categories.FirstOrDefault(c => c.Title == internalTitle);
            // Unknown titles are shown as given, and null becomes an empty string.
            return cat != null ? DisplayTitle(cat) : (internalTitle ?? "");
        }

        /// <summary>改分类显示名（仅影响界面，不动 Tag/历史）。</summary>
        public static void RenameCategory(CategoryDef cat, string newName)
        {
            try
            {
                if (cat == null) return;
                var d = PanelSettingsStore.Load("分类显示名");
                string n = (newName ?? "").Trim();
                // Clearing the name, or setting it back to the internal title, deletes the
                // override instead of storing a copy; once the dictionary is empty, Save drops the
                // section.
                if (n.Length == 0 || n == cat.Title) d.Remove(cat.Title); else d[cat.Title] = n;
                PanelSettingsStore.Save("分类显示名", d);
                // Raised only after the save, so handlers that call DisplayTitle see the new name.
                if (NamesChanged != null) NamesChanged();
            }
            catch { }
        }

        /// <summary>场景显示名（可改名）。每次现取，立刻生效。</summary>
        public static string ScenarioDisplay(string scenario)
        {
            try
            {
                // A null scenario looks up the empty key, which Load never produces, so it falls
                // back to an empty string.
                string d = PanelSettingsStore.Get("场景显示名", scenario ?? "", "");
                if (!string.IsNullOrEmpty(d) && d.Trim().Length > 0) return d.Trim();
            }
            catch { }
            return scenario ?? "";
        }

        /// <summary>改场景显示名（仅影响界面，不动实际场景名/归属）。</summary>
        public static void RenameScenario(string scenario, string newName)
        {
            try
            {
                var d = PanelSettingsStore.Load("场景显示名");
                string n = (newName ?? "").Trim();
                // A null scenario makes Remove or the indexer throw; the catch swallows it and
                // nothing is saved.
                if (n.Length == 0 || n == scenario) d.Remove(scenario); else d[scenario] = n;
                PanelSettingsStore.Save("场景显示名", d);
                if (NamesChanged != null) NamesChanged();
            }
            catch { }
        }

        public static FunctionDef Find(string tag)
        {
            // Returns the first entry with the tag: "qops_color" gives the 转RGB extra, and an
            // unknown tag gives null.
            return All.FirstOrDefault(f => f.Tag == tag);
        }
    }
}
