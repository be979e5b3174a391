using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;

namespace Start
{
    /// <summary>
    /// CNS-High wrapper around the original CNS-Nest interaction layer.
    /// UI/interaction/export stay on CNS-Nest; algorithm dispatch goes through the CNS core.
    /// </summary>
    public class CNSHighNestPanel : CNSNestPanel
    {
        public CNSHighNestPanel(object app)
            : base(app)
        {
        }

        /// <summary>
        /// Overrides the base flag with a constant true, so every instance of this panel takes the
        /// core path.
        /// </summary>
        protected override bool UseCnsCore
        {
            get { return true; }
        }
    }
}
