using System.Windows;
using Corel.Interop.VGCore;
using Rectangle = Corel.Interop.VGCore.Rectangle;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media.Effects;

namespace Start
{
}
