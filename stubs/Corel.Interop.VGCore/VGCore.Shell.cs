// Stand-in for CorelDRAW's UI frame work (CUI): command bars, dockers and the frame window's
// view hosts, as the add-in's shell (ControlUI, AddBar, docker opening) calls them, and the
// workspaces the layout slots switch. Kept in memory: a shown docker is one view host holding one
// view with the docker's id.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public enum cuiDockItemType { cuiDockItemViewHost = 0, cuiDockItemDockHost = 1 }

    public enum cuiBarProtection { cuiBarNoProtection = 0, cuiBarNoCustomize = 1, cuiBarNoMove = 2, cuiBarNoResize = 4 }

    public interface ICUIFrameWork
    {
        ICUICommandBars CommandBars { get; }
        ICUIFrameWindows FrameWindows { get; }
        ICUIFrameWindow MainFrameWindow { get; }
        void ShowDocker(string Guid);
        void HideDocker(string Guid);
        bool IsDockerVisible(string Guid);
    }

    public interface ICUICommandBars { CommandBar this[string IndexOrName] { get; } int Count { get; } }

    public interface ICUICommandBar
    {
        string Name { get; }
        bool Visible { get; set; }
        int Width { get; }
        cuiBarProtection Protection { get; set; }
        void SetWidth(int Width);
    }

    public interface ICUIFrameWindows { ICUIFrameWindow this[int Index] { get; } int Count { get; } }

    public interface ICUIFrameWindow
    {
        ICUIDockHost RootDockHost { get; }
        ICUIViewHosts ViewHosts { get; }
        ICUIDockHosts DockHosts { get; }
        void Activate();
    }

    public interface ICUIDockHost { ICUIDockItems Children { get; } }
    public interface ICUIDockHosts { ICUIDockHost this[int Index] { get; } int Count { get; } }
    public interface ICUIDockItems { ICUIDockItem this[int Index] { get; } int Count { get; } }

    public interface ICUIDockItem
    {
        cuiDockItemType Type { get; }
        ICUIDockHost DockHost { get; }
        ICUIViewHost ViewHost { get; }
        string ID { get; }
    }

    public interface ICUIViewHost { string ID { get; } ICUIViewWindows Views { get; } }
    public interface ICUIViewHosts { ICUIViewHost this[int Index] { get; } int Count { get; } }
    public interface ICUIViewWindows { ICUIViewWindow this[int Index] { get; } int Count { get; } }
    public interface ICUIViewWindow { string ID { get; } void Activate(); }

    /// <summary>1-based list, as the CUI collections are.</summary>
    public class CuiList<T> : ICUIFrameWindows, ICUIDockHosts, ICUIDockItems, ICUIViewHosts, ICUIViewWindows
    {
        internal readonly List<T> Items = new List<T>();
        public T this[int Index] => Items[Index - 1];
        public int Count => Items.Count;
        ICUIFrameWindow ICUIFrameWindows.this[int i] => (ICUIFrameWindow)this[i];
        ICUIDockHost ICUIDockHosts.this[int i] => (ICUIDockHost)this[i];
        ICUIDockItem ICUIDockItems.this[int i] => (ICUIDockItem)this[i];
        ICUIViewHost ICUIViewHosts.this[int i] => (ICUIViewHost)this[i];
        ICUIViewWindow ICUIViewWindows.this[int i] => (ICUIViewWindow)this[i];
    }

    public partial class Application
    {
        private FrameWork _frameWork;
        private Workspaces _workspaces;
        private Workspace _activeWorkspace;
        public FrameWork FrameWork => _frameWork ?? (_frameWork = new FrameWork());
        public AppWindow AppWindow { get; } = new AppWindow();
        public string UserWorkspacePath { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Corel", "Draw", "Workspace");
        public string SetupPath { get; set; } = "";

        // Workspaces are the *.cdws files of the workspace folders, read once as CorelDRAW reads
        // them at start; the first one is active.
        public Workspaces Workspaces
        {
            get
            {
                if (_workspaces != null) return _workspaces;
                _workspaces = new Workspaces();
                foreach (var dir in new[] { System.IO.Path.Combine(SetupPath ?? "", "Draw", "Workspace"), UserWorkspacePath })
                    if (System.IO.Directory.Exists(dir))
                        foreach (var f in System.IO.Directory.GetFiles(dir, "*.cdws"))
                            _workspaces.Items.Add(new Workspace(this, System.IO.Path.GetFileNameWithoutExtension(f)));
                _activeWorkspace = _workspaces.Items.FirstOrDefault() ?? new Workspace(this, "Default");
                return _workspaces;
            }
        }

        public Workspace ActiveWorkspace { get { var _ = Workspaces; return _activeWorkspace; } internal set { _activeWorkspace = value; } }
    }

    public class Workspaces : System.Collections.IEnumerable
    {
        internal readonly List<Workspace> Items = new List<Workspace>();
        public int Count => Items.Count;
        public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class Workspace
    {
        private readonly Application _app;
        public Workspace(Application app, string name) { _app = app; Name = name; }
        public string Name { get; }
        /// <summary>
        /// Only records this workspace as the application's active one; CorelDRAW's Activate also
        /// switches the interface to that workspace's layout.
        /// </summary>
        public void Activate() { _app.ActiveWorkspace = this; }
    }

    public class AppWindow
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Width { get; set; } = 1600;
        public double Height { get; set; } = 900;
    }

    public class FrameWork : ICUIFrameWork
    {
        private readonly CommandBars _bars = new CommandBars();
        private readonly FrameWindow _main = new FrameWindow();
        private readonly CuiList<FrameWindow> _windows = new CuiList<FrameWindow>();
        public FrameWork() { _windows.Items.Add(_main); }
        public ICUICommandBars CommandBars => _bars;
        public ICUIFrameWindows FrameWindows => _windows;
        public ICUIFrameWindow MainFrameWindow => _main;

        public void ShowDocker(string Guid)
        {
            if (!IsDockerVisible(Guid)) _main.Hosts.Items.Add(new ViewHost(Norm(Guid)));
            _main.Activate();
        }

        public void HideDocker(string Guid) => _main.Hosts.Items.RemoveAll(h => h.ID == Norm(Guid));
        public bool IsDockerVisible(string Guid) => _main.Hosts.Items.Any(h => h.ID == Norm(Guid));
        private static string Norm(string g) => (g ?? "").Trim().Trim('{', '}').ToLowerInvariant();
    }

    public class CommandBars : ICUICommandBars
    {
        private readonly Dictionary<string, CommandBar> _bars = new Dictionary<string, CommandBar>(StringComparer.OrdinalIgnoreCase);
        // Every bar the add-in's AppUI.xslt declares exists in the host; the stand-in makes it on first lookup.
        public CommandBar this[string IndexOrName] => _bars.TryGetValue(IndexOrName, out var b) ? b : (_bars[IndexOrName] = new CommandBar(IndexOrName));
        public int Count => _bars.Count;
    }

    public class CommandBar : ICUICommandBar
    {
        public CommandBar(string name) { Name = name; }
        public string Name { get; }
        public bool Visible { get; set; } = true;
        /// <summary>
        /// Every bar starts at 600 here and changes only through SetWidth, whereas CorelDRAW
        /// reports the width the bar actually has on screen.
        /// </summary>
        public int Width { get; private set; } = 600;
        public cuiBarProtection Protection { get; set; }
        public void SetWidth(int Width) { this.Width = Width; }
    }

    public class FrameWindow : ICUIFrameWindow
    {
        internal readonly CuiList<ViewHost> Hosts = new CuiList<ViewHost>();
        private readonly DockHost _root = new DockHost();
        /// <summary>
        /// Nothing ever adds a dock host or dock item, so DockHosts and RootDockHost.Children stay
        /// empty in this stub, while CorelDRAW's list the frame window's docked areas.
        /// </summary>
        private readonly CuiList<DockHost> _docks = new CuiList<DockHost>();
        public bool IsActive { get; private set; }
        public ICUIDockHost RootDockHost => _root;
        public ICUIViewHosts ViewHosts => Hosts;
        public ICUIDockHosts DockHosts => _docks;
        public void Activate() { IsActive = true; }
    }

    public class DockHost : ICUIDockHost
    {
        internal readonly CuiList<ICUIDockItem> Items = new CuiList<ICUIDockItem>();
        public ICUIDockItems Children => Items;
    }

    public class ViewHost : ICUIViewHost
    {
        internal readonly CuiList<ViewWindow> Windows = new CuiList<ViewWindow>();
        public ViewHost(string id) { ID = id; Windows.Items.Add(new ViewWindow(id)); }
        public string ID { get; }
        public ICUIViewWindows Views => Windows;
    }

    public class ViewWindow : ICUIViewWindow
    {
        public ViewWindow(string id) { ID = id; }
        public string ID { get; }
        public bool IsActive { get; private set; }
        public void Activate() { IsActive = true; }
    }

    // Text split (ControlUI's 文字拆单): break curves apart and ungroup everything.
    public partial class Shape
    {
        /// <summary>One curve shape per subpath, in the original's place; returns the pieces.</summary>
        public ShapeRange BreakApartEx()
        {
            var pieces = new List<Shape>();
            foreach (var s in Members.ToList())
            {
                var c = s.CurveData();
                if (c.SubPathList.Count < 2) { pieces.Add(s); continue; }
                foreach (var sp in c.SubPathList)
                {
                    var one = new Curve { Doc = c.Doc };
                    one.SubPathList.Add(sp.CopyTo(one));
                    var p = s.Duplicate();
                    p.SetCurveData(one, cdrShapeType.cdrCurveShape);
                    pieces.Add(p);
                }
                s.Delete();
            }
            return new ShapeRange(pieces);
        }
    }

    public partial class ShapeRange
    {
        /// <summary>Ungroups every group, nested ones too; returns the shapes left.</summary>
        public ShapeRange UngroupAllEx()
        {
            var leaves = new List<Shape>();
            foreach (var s in Items.ToList()) Leaves(s, leaves);
            return new ShapeRange(leaves);
        }

        private static void Leaves(Shape s, List<Shape> into)
        {
            if (s.Type != cdrShapeType.cdrGroupShape) { into.Add(s); return; }
            foreach (var k in s.Ungroup().Items) Leaves(k, into);
        }
    }
}
