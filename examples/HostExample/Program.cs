using System;
using System.Windows;
using System.Windows.Controls;

namespace HostExample
{
    /// <summary>
    /// CorelDRAW's part: it creates the bars named in AppUI.xslt (Start.ControlUI with its
    /// Application, Start.AddBar) and shows them in its window. Here the Application is the stand-in.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var wpf = new System.Windows.Application();
            var app = new Corel.Interop.VGCore.Application();
            app.CreateDocument();
            var bars = new StackPanel();
            bars.Children.Add(new Start.ControlUI(app));
            bars.Children.Add(new Start.AddBar());
            wpf.Run(new Window { Title = "CorelDRAW (HostExample)", Width = 1400, SizeToContent = SizeToContent.Height, Content = bars });
        }
    }
}
