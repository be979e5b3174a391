/*
 * Checks the CDR compatibility gate and the shape adapter against `Application` objects whose
 * `Version` the test sets. The gate keeps its result in a private static cache, so the first test
 * clears that cache by reflection before each `Ensure` it wants evaluated fresh. The second test
 * draws a rectangle in inches and checks which adapter is picked, the unit conversion, and how
 * shape, fill and outline are read and changed.
 */
using System;
using System.Reflection;
using Corel.Interop.VGCore;
using Start.Core.Cdr;
using Xunit;

namespace Start.Tests
{
    public class CdrTests
    {
        [Fact]
        public void Compatibility_gate_records_the_host_and_allows_or_blocks_by_policy()
        {
            // This handle reaches the private static cache behind `Ensure`. Setting it to null
            // makes the next `Ensure` record the host again.
            var current = typeof(CdrCompatibility).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                current.SetValue(null, null);
                // Safe mode for major version 17 is switched on before `Ensure`, so the recorded
                // result carries `SafeMode` true.
                CdrCompatibility.SetSafeMode(17, true);
                var old = CdrCompatibility.Ensure(new Application { Version = "17.1.0.572" });
                Assert.Equal(17, old.Host.MajorVersion);
                Assert.Equal(CdrSupportLevel.Compat, old.Profile.SupportLevel);
                Assert.True(old.SafeMode);
                Assert.False(CdrCompatibility.AllowsFeature("dimension"));  // high risk, safe mode of v17 on
                Assert.True(CdrCompatibility.AllowsFeature("close_path"));  // no rule
                Assert.Contains("「尺寸标注」", CdrCompatibility.BlockMessage("dimension"));
                Assert.Contains("CDR 主版本 17", CdrCompatibility.BlockMessage("dimension"));

                current.SetValue(null, null);
                var now = CdrCompatibility.Ensure(new Application { Version = "26.0" });
                Assert.True(now.Profile.IsStable);
                Assert.Equal(CdrCapTable.All2025, now.Capabilities.Caps);
                Assert.True(CdrCompatibility.AllowsFeature("dimension"));
                // Once a result is cached, `Ensure` ignores the new application. A later call with
                // version 17.0 returns the very object recorded for 26.0.
                Assert.Same(now, CdrCompatibility.Ensure(new Application { Version = "17.0" }));
            }
            finally
            {
                // Restoring safe mode and clearing the cache here keeps this test's state from
                // reaching other tests, even when an assertion fails.
                CdrCompatibility.SetSafeMode(17, false);
                current.SetValue(null, null);
            }
        }

        [Theory]
        [InlineData("17.0", typeof(CdrLateAdapter))]
        [InlineData("26.0", typeof(CdrEarlyAdapter))]
        public void Adapter_reads_and_changes_a_shape(string version, Type kind)
        {
            var app = new Application { Version = version };
            var doc = app.CreateDocument();
            doc.Unit = cdrUnit.cdrInch;
            // With the document unit set to inches, the arguments (1, 1, 2, 1) give the box 1..3
            // by 1..2 that is asserted below. So the last two arguments act as width and height.
            var s = doc.ActiveLayer.CreateRectangle2(1, 1, 2, 1);
            s.Fill.ApplyUniformFill(app.CreateCMYKColor(10, 20, 30, 40));
            s.Outline.Width = 0.01;

            var cdr = CdrAdapterFactory.CreateForAddon(app);
            Assert.IsType(kind, cdr);
            var bb = cdr.GetBoundingBox(s);
            Assert.Equal(new[] { 1.0, 1, 3, 2 }, new[] { bb.X1, bb.Y1, bb.X2, bb.Y2 }, new Near());
            // 2 inches × 25.4 = 50.8 mm.
            Assert.Equal(50.8, cdr.ToMm(doc, 2), 6);
            var info = cdr.GetShapeInfo(s);
            Assert.Equal(50.8, info.Width, 6);
            // 25.4 mm is 1 inch, the rectangle's lower edge Y1.
            Assert.Equal(25.4, info.PosY, 6);
            var fill = cdr.GetFillInfo(s);
            Assert.Equal(CdrFillKind.Uniform, fill.Kind);
            Assert.Equal(CdrColor.FromCmyk(10, 20, 30, 40), fill.Color);
            var outline = cdr.GetOutlineInfo(s);
            Assert.True(outline.HasOutline);
            Assert.Equal(0.01, outline.Width, 6);

            cdr.SetShapeSize(s, 4, 2);
            cdr.SetShapePosition(s, 5, 6);
            cdr.ApplyNoFill(s);
            // The size and position read back unchanged in document units (inches), with no
            // millimetre conversion.
            Assert.Equal(new[] { 5.0, 6, 4, 2 }, new[] { s.PositionX, s.PositionY, s.SizeWidth, s.SizeHeight }, new Near());
            Assert.Equal(CdrFillKind.None, cdr.GetFillInfo(s).Kind);
        }

        /// <summary>
        /// Compares doubles within 1e-6. `GetHashCode` returns 0 for every value, so equality is
        /// decided by `Equals` alone.
        /// </summary>
        class Near : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
            public int GetHashCode(double d) => 0;
        }
    }
}
