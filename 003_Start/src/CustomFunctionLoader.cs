/*
 * Creates a new instance of every concrete ICustomFunction type found in the DLLs of the custom
 * folder, building a fresh list on each call. Instances without an Id are dropped, and a type
 * whose constructor throws is skipped. A DLL that fails to load or to list its types is skipped
 * entirely. The list is empty when the directory argument is empty or the folder is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Start
{
    /// <summary>
    /// 定制功能加载器：扫描 Start 目录下的 custom *.dll，找出其中实现 ICustomFunction 的类型并实例化。
    /// 二开 DLL 丢进 custom 目录即可自动挂载，无需改公版。
    /// </summary>
    public static class CustomFunctionLoader
    {
        public static List<ICustomFunction> Load(string pluginDir)
        {
            var list = new List<ICustomFunction>();
            if (string.IsNullOrEmpty(pluginDir)) return list;
            string customDir = Path.Combine(pluginDir, "custom");
            if (!Directory.Exists(customDir)) return list;

            foreach (var file in Directory.GetFiles(customDir, "*.dll"))
            {
                try
                {
                    Assembly asm = Assembly.LoadFrom(file);
                    foreach (var t in asm.GetTypes())
                    {
                        if (t.IsAbstract || t.IsInterface) continue;
                        if (!typeof(ICustomFunction).IsAssignableFrom(t)) continue;
                        try
                        {
                            var inst = (ICustomFunction)Activator.CreateInstance(t);
                            // Ids are not deduplicated here; two DLLs with the same Id both appear
                            // in the list.
                            if (inst != null && !string.IsNullOrEmpty(inst.Id))
                                list.Add(inst);
                        }
                        catch { /* 单个类型实例化失败不影响其余 */ }
                    }
                }
                catch { /* 坏 dll 跳过 */ }
            }
            return list;
        }
    }
}
