using System;
using System.Windows;
using System.Windows.Controls;

namespace HostExample
{
    /// <summary>
    /// CorelDRAW's part: it creates the bars named in AppUI.xslt's hostedType (Start.ControlUI with
    /// its Application, Start.AddBar) and shows them in its window. Here the Application is the stand-in.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var app = new Corel.Interop.VGCore.Application();
            app.CreateDocument();
            var start = typeof(Start.FunctionCatalog).Assembly;
            var bars = new StackPanel();
            bars.Children.Add((UIElement)Activator.CreateInstance(start.GetType("Start.ControlUI", true), app));
            bars.Children.Add((UIElement)Activator.CreateInstance(start.GetType("Start.AddBar", true)));
            new System.Windows.Application().Run(new Window { Title = "CorelDRAW (HostExample)", Width = 1400, SizeToContent = SizeToContent.Height, Content = bars });
        }
    }
}
