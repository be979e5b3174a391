/*
 * Registers the "nestfab" docker: its attribute links that key to a panel type, and the
 * constructor passes the same key on.
 */
using System.Windows;
using System.Windows.Controls;

namespace Start
{
    [StartFeature("nestfab", "高级排版", "行业专精", typeof(CNSNestPanel),
        Desc = "按 CNS Optalog CNS 内核排版：先选对象再开面板，稳定出多板并写回")]
    public sealed class NestFabDocker : FeatureDockerBase
    {
        public NestFabDocker(object app) : base(app, "nestfab") { }
    }
}
