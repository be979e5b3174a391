using System.Windows;
using System.Windows.Controls;

namespace Start
{
    /// <summary>
    /// FAB Nesting panel – thin subclass of NestingPanel.
    /// </summary>
    public class NestFabPanel : NestingPanel
    {
        /// <summary>
        /// Adds no behaviour of its own; app passes unchanged to NestingPanel.
        /// </summary>
        public NestFabPanel(object app) : base(app)
        {
        }
    }
}
