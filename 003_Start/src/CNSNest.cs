using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Corel.Interop.VGCore;
using Rectangle = Corel.Interop.VGCore.Rectangle;
using System.Drawing;
using WP = System.Windows.Point;
using WR = System.Windows.Rect;
using System.Windows.Threading;
using System.IO.Ports;
using System.Windows.Media.Media3D;
using drawing = System.Drawing;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Media.TextFormatting;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using Microsoft.Web.WebView2.Core;
using WF = System.Windows.Forms;
using Start;

namespace Start
{
}
