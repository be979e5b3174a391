using System.Collections.Generic;
using System.Linq;

namespace Start
{
    /// <summary>菜单里的一个功能：Tag 用于打开，Name/IconName 可被定制改写。</summary>
    public class FunctionDef
    {
        public FunctionDef(string tag, string name, string iconName, string desc)
        {
            Tag = tag;
            Name = name;
            IconName = iconName;
            Desc = desc;
        }

        public string Tag { get; }
        public string Name { get; set; }
        public string IconName { get; set; }
        public string Desc { get; }
    }

    /// <summary>一个功能分类（菜单标题及其功能列表）。</summary>
    public class CategoryDef
    {
        public CategoryDef(string title, params FunctionDef[] items)
        {
            Title = title;
            Items = (items ?? new FunctionDef[0]).ToList();
        }

        public string Title { get; }
        public List<FunctionDef> Items { get; }
    }
}
