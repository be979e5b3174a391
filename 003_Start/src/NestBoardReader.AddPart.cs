/*
 * Turns one ring group into a nesting part and appends it to data.Parts. The outer ring's
 * bounding-box minimum becomes the part's origin, and its box gives the size. Holes are filtered,
 * passed through LimitVertices and kept with the outline. Preview rings, when given, are shifted
 * by the same origin.
 */
using System;
using System.Collections.Generic;

namespace Start
{
    internal static partial class NestBoardReader
    {
        private static void AddPart(NestSelectionData data, object source, string name, NestRingGroup group, List<NestRing> preview, int splitIndex, bool approximate)
        {
            NestRing outer = group.Outer;
            // With fewer than three outer points the group adds nothing, so part ids are
            // unaffected.
            if (outer == null || outer.Points == null || outer.Points.Count < 3) return;
            double originX = outer.MinX;
            double originY = outer.MinY;
            NestPart part = new NestPart();
            // Id equals the part count before this part is appended, so ids run 0, 1, 2 in call
            // order. The default name uses Id+1, so Id 2 gets number 3.
            part.Id = data.Parts.Count;
            part.Name = string.IsNullOrEmpty(name) ? "对象 " + (part.Id + 1).ToString() : name;
            part.SourceShape = source;
            part.OriginX = originX;
            part.OriginY = originY;
            // Clamping to 0.01 keeps a flat outline, such as one with every point at the same X,
            // from having zero width.
            part.Width = Math.Max(0.01, outer.MaxX - outer.MinX);
            part.Height = Math.Max(0.01, outer.MaxY - outer.MinY);
            part.Approximate = approximate;
            part.SplitIndex = splitIndex;
            part.Note = approximate ? "按外框" : "";
            NestRing normalized = outer.Offset(originX, originY);
            NestGeometry.EnsureWinding(normalized.Points, true);
            part.Outer = normalized.Points;
            for (int i = 0; i < group.Holes.Count; i++)
            {
                NestRing hole = group.Holes[i];
                if (hole == null || hole.Points == null || hole.Points.Count < 3) continue;
                NestRing boundingLike = hole;
                // A hole is skipped if its box lies within 0.5 of any edge of the outer box, or if
                // it is under 1.0 wide or tall. For example, a hole with MinX 10.3 inside an outer
                // ring with MinX 10 is skipped.
                bool touchesOuter = boundingLike.MinX <= outer.MinX + 0.5 || boundingLike.MaxX >= outer.MaxX - 0.5 ||
                    boundingLike.MinY <= outer.MinY + 0.5 || boundingLike.MaxY >= outer.MaxY - 0.5;
                if (touchesOuter || boundingLike.MaxX - boundingLike.MinX < 1.0 || boundingLike.MaxY - boundingLike.MinY < 1.0) continue;
                NestRing normalizedHole = hole.Offset(originX, originY);
                normalizedHole = NestGeometry.LimitVertices(normalizedHole, 64, 0.12);
                // LimitVertices can leave fewer than three points, so the count is checked again.
                if (normalizedHole.Points.Count < 3) continue;
                NestGeometry.EnsureWinding(normalizedHole.Points, true);
                part.Holes.Add(normalizedHole.Points);
            }
            // A single preview ring is ignored. Each ring uses PreviewPoints when it has at least
            // three, else Points.
            if (preview != null && preview.Count > 1)
            {
                List<List<NestPoint>> previewRings = new List<List<NestPoint>>();
                for (int i = 0; i < preview.Count; i++)
                {
                    NestRing r = preview[i];
                    if (r == null) continue;
                    List<NestPoint> previewSource = r.PreviewPoints != null && r.PreviewPoints.Count >= 3 ? r.PreviewPoints : r.Points;
                    if (previewSource == null || previewSource.Count < 3) continue;
                    List<NestPoint> shifted = new List<NestPoint>(previewSource.Count);
                    for (int j = 0; j < previewSource.Count; j++)
                    {
                        shifted.Add(new NestPoint(previewSource[j].X - originX, previewSource[j].Y - originY));
                    }
                    previewRings.Add(shifted);
                }
                if (previewRings.Count > 0) part.PreviewRings = previewRings;
            }
            data.Parts.Add(part);
        }
    }
}
