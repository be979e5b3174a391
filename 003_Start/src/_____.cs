using System.Windows;
using CCAutomationAPI;
using Corel.Interop.VGCore;
using Rectangle = Corel.Interop.VGCore.Rectangle;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using CorelDrawAutomation = Corel.Interop.VGCore.Automation;

namespace Start
{
}
