/*
 * Checks that QuoteService.LoadFromSelection makes one quote row per selected shape, in
 * millimetres. A plain shape gives a row from its geometry alone. A shape whose name carries
 * serialized AdvancedPropsData after the "⌘AP:" marker also gets its name, price, quantity and
 * calculation mode from those props.
 */
using System.Linq;
using Corel.Interop.VGCore;
using Start.Core.Cdr;
using Xunit;

namespace Start.Tests
{
    public class QuoteTests
    {
        [Fact]
        public void Quote_rows_come_from_the_selected_shapes_and_their_props()
        {
            // Sets an Application version of 26.0, which the adapter factory receives through the
            // app.
            var app = new Application { Version = "26.0" };
            var doc = app.CreateDocument();
            doc.Unit = cdrUnit.cdrMillimeter;
            var plain = doc.ActiveLayer.CreateRectangle2(0, 0, 100, 50);
            var sign = doc.ActiveLayer.CreateRectangle2(200, 0, 200, 100);
            var props = new AdvancedPropsData { Name = "招牌", Price = "12.5", Quantity = "3", CalcMode = "周长" };
            // The props are packed into the shape name after the marker, and that is where
            // AdvancedPropsService reads them back.
            sign.Name = "sign⌘AP:" + props.Serialize();
            plain.AddToSelection();
            sign.AddToSelection();

            var svc = new QuoteService(app, new AdvancedPropsService(app, CdrAdapterFactory.CreateForAddon(app)));
            var rows = svc.LoadFromSelection();

            Assert.Equal(2, rows.Count);
            var a = rows.Single(r => !r.HasProps);
            Assert.Equal(100, a.WidthMm, 6);
            Assert.Equal(50, a.HeightMm, 6);
            // The perimeter of a 100 x 50 rectangle is 2 × (100 + 50) = 300.
            Assert.Equal(300, a.PerimeterMm, 6);
            Assert.Same(plain, (object)a.ShapeRef);
            var b = rows.Single(r => r.HasProps);
            Assert.Equal("招牌", b.Name);
            Assert.Equal(12.5, b.UnitPrice);
            Assert.Equal(3, b.Quantity);
            Assert.Equal("周长", b.CalcMode);
            // Width still comes from the shape's size, 200, even though props are present.
            Assert.Equal(200, b.WidthMm, 6);
        }
    }
}
