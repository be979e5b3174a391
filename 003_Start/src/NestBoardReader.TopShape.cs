/*
 * Turns one top-level selected shape into nesting parts in data. Shapes of type 5 become a single
 * part from an outline, or from a box when there is no outline. Other shapes have their rings
 * read, unioned and classified into groups: type 6 with several groups yields one part per group,
 * a single group yields one part, and anything else is wrapped in a convex hull.
 */
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace Start
{
	internal static partial class NestBoardReader
	{
		private static void ReadTopShape(Document doc, object obj, NestSelectionData data)
		{
			dynamic shape = obj;
			int shapeType = ShapeType(shape);
			string text = "";
			try
			{
				// Reading the name may throw, so it stays empty when it fails.
				text = (string)shape.Name;
			}
			catch
			{
			}
			if (shapeType == 5)
			{
				dynamic box = BitmapBox(shape, doc);
				dynamic outline = BitmapOutline(shape, doc, box);
				if (outline != null)
				{
					AddPart(data, obj, text, outline, null, -1, false);
					return;
				}
				if (box != null)
				{
					AddPart(data, obj, text, box, new List<NestRing>(), -1, false);
				}
				return;
			}
			dynamic rings = ReadRings(shape, doc, true);
			if (rings.Count == 0)
			{
				dynamic shapeBox = ShapeBox(shape, doc);
				if (shapeBox != null)
				{
					AddPart(data, obj, text, shapeBox, new List<NestRing>(), -1, true);
				}
				return;
			}
			dynamic merged = NestGeometry.Union(rings);
			if (merged.Count == 0)
			{
				// If the union comes back empty, the raw rings are used so classification still
				// has input.
				merged = rings;
			}
			dynamic groups = NestGeometry.Classify(merged);
			if (shapeType == 6 && groups.Count > 1)
			{
				for (int i = 0; i < groups.Count; i++)
				{
					dynamic group = groups[i];
					// Each part keeps only its own outer ring, and index i tells apart parts cut
					// from the same object.
					AddPart(data, obj, text, group, new List<NestRing> { group.Outer }, i, false);
				}
				data.Warnings.Add("文字对象包含 " + groups.Count + " 个字形，已逐字排版");
				return;
			}
			if (groups.Count == 1)
			{
				AddPart(data, obj, text, groups[0], rings, -1, false);
				return;
			}
			dynamic hull = NestGeometry.ConvexHull(merged);
			NestRingGroup nestRingGroup = new NestRingGroup();
			// A null hull falls back to a 1 by 1 box, and the last argument flags that fallback.
			nestRingGroup.Outer = (hull != null) ? hull : NestGeometry.MakeBox(1.0, 1.0);
			if (hull == null)
			{
				data.Warnings.Add("有 1 个对象轮廓异常，已按外框排版");
			}
			AddPart(data, obj, text, nestRingGroup, rings, -1, hull == null);
			data.Warnings.Add("有 1 个群组按整体轮廓排版，未拆散");
		}
	}
}
