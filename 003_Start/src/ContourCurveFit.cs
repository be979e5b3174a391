using System;
using System.Collections.Generic;
using System.Drawing;

namespace Start
{
// One fitted piece: a line A→B, or a cubic Bézier A, C1, C2, B.
internal struct CurveSeg
{
    public bool Line;
    public PointF A, C1, C2, B;
}

// Smooth + analytic curve fit for the overlay contour editor.
//
// A marching-squares contour is a polyline of short axis-aligned / 45-degree
// steps, so the visible edges are jagged zig-zags even though the geometry
// under them is a circle or rounded-corner rectangle. This re-fits the
// outline with a small set of geometric primitives - straight segments and
// cubic Beziers - while keeping detected sharp corners.
internal static class ContourCurveFit
{
    public static List<CurveSeg> Fit(List<PointF> pts, double smoothness, double sharpAngleDeg)
    {
        // arcMergePx of 0 always selects the per-edge legacy fit.
        return Fit(pts, smoothness, sharpAngleDeg, 0);
    }

    // arcMergePx: per-edit fit tolerance in pixels. At or below 0.01 (or with
    // smoothness below 0.02) the legacy per-edge fit is used instead
    public static List<CurveSeg> Fit(List<PointF> pts, double smoothness, double sharpAngleDeg, double arcMergePx)
    {
        if (pts == null || pts.Count < 3)
            return new List<CurveSeg>();
        // Smoothness is clamped to [0, 1].
        double t = Math.Max(0, Math.Min(1, smoothness));
        if (t < 0.02 || arcMergePx <= 0.01)
            return FitLegacy(pts, t, sharpAngleDeg);

        double s = Math.Max(0.15, Math.Min(6.0, arcMergePx));
        // smoothness only renormalizes the residual tolerance on this path
        double tol = s * (0.75 + 0.35 * t);

        // 1) pre-merge near-coincident nodes - never across a corner
        bool[] flagged = ComputeSharp(pts, sharpAngleDeg);
        // Clamped to [1, 2.5]. Example: s=2 gives 3, which clamps to 2.5.
        double mergeEps = Math.Max(1.0, Math.Min(2.5, s * 1.5));
        if (pts.Count >= 6)
        {
            List<PointF> merged = new List<PointF>(pts.Count);
            merged.Add(pts[0]);
            for (int i = 1; i < pts.Count; i++)
            {
                // Flags index the unmerged list. A corner point is always kept, and other points
                // are compared with the last kept point, so a chain of tiny steps collapses until
                // the gap reaches mergeEps.
                if (flagged[i] || Dist(merged[merged.Count - 1], pts[i]) >= mergeEps)
                    merged.Add(pts[i]);
            }
            // the flags below run on the merged set
            if (merged.Count >= 5)
                pts = merged;
        }
        // Merging shifts indices, so the flags must be recomputed before anchors are taken.
        flagged = ComputeSharp(pts, sharpAngleDeg);

        // 2) gather the runs between consecutive sharp corners
        List<int> anchors = new List<int>();
        for (int i = 0; i < flagged.Length; i++) if (flagged[i]) anchors.Add(i);

        List<CurveSeg> segsOut = new List<CurveSeg>();
        if (pts.Count >= 4 && IsSmallNonEllipse(pts))
        {
            AddPolyLines(pts, segsOut);
            return segsOut;
        }
        if (anchors.Count == 0)
        {
            // curved/circular contour: quadrant fit first, the recursive
            // closed fit as the fallback
            if (!TryFitQuadrants(pts, tol, segsOut))
                FitClosed(pts, t, tol * 1.4, segsOut);
        }
        else if (anchors.Count == 1)
        {
            int n=pts.Count, a=anchors[0];
            List<PointF> run = new List<PointF>(n + 1);
            // With one corner the run starts and ends on that corner, so the whole loop is one run
            // of n+1 points.
            for (int k = 0; k <= n; k++) run.Add(pts[(a + k) % n]);
            AppendSharpRun(run, tol, segsOut);
        }
        else
        {
            int n=pts.Count, k2=anchors.Count;
            for (int ri = 0; ri < k2; ri++)
            {
                int a = anchors[ri];
                int b = anchors[(ri + 1) % k2];
                // Both anchors are included and neighbouring runs share their corner point. C# %
                // can be negative, hence the +n. Example: n=10, a=8, b=2 gives len 5, indices
                // 8,9,0,1,2.
                int len = ((b - a) % n + n) % n + 1;
                List<PointF> run = new List<PointF>(len);
                for (int k = 0; k < len; k++) run.Add(pts[(a + k) % n]);
                AppendSharpRun(run, tol, segsOut);
            }
        }
        return segsOut;
    }

    // ---------- primitives before recursive fitting ----------

    // An ellipse-like contour without a long straight span is split into four
    // quarters by perimeter length, and each quarter is fit with one cubic.
    // The fit is rejected if any quarter degenerates or errs too far
    private static bool TryFitQuadrants(List<PointF> pts, double tolerance, List<CurveSeg> segs)
    {
        int n = pts.Count;
        if(n<8)return false;
        if(!LooksLikeEllipse(pts))return false;

        double loop=0;
        for(int i=0;i<n;i++)loop+=Dist(pts[i],pts[(i+1)%n]);
        int spanA,spanB;
        // A straight span longer than 25 px or 8% of the perimeter rules out a four-quarter fit.
        if(FindStraightSpan(pts,0,n-1,out spanA,out spanB) &&
           Dist(pts[spanA],pts[spanB])>Math.Max(25,loop*0.08))return false;

        List<PointF> ring=new List<PointF>(n+1);
        for(int i=0;i<n;i++)ring.Add(pts[i]);
        // The closing copy of pts[0] at index n lets the last quarter end at knot n.
        ring.Add(pts[0]);

        int a=0;
        int b=IndexAtPerimeter(pts,0.25);
        int c=IndexAtPerimeter(pts,0.5);
        int d=IndexAtPerimeter(pts,0.75);
        // Knots must rise strictly, or a quarter would be empty or reversed.
        if(b<=a||c<=b||d<=c||d>=n)return false;
        int[] knots={a,b,c,d,n};
        List<CurveSeg> pendingQuadrants=new List<CurveSeg>(4);
        double maxLocalError=0;
        for(int k=0;k<4;k++)
        {
            int first=knots[k],last=knots[k+1];
            if(last-first<2)return false;        // defensive
            if(Dist(ring[first],ring[last])<6)
                return false;                                  // defensive
            // At ring indices 0 and n the tangent is one-sided: the first or the last step.
            PointF t1=TangentAt(ring,first);
            PointF t2=TangentAt(ring,last);
            double localError;
            int localIdx;
            CurveSeg q=FitCubic(ring,first,last,t1,t2,out localError,out localIdx);
            if(q.Line)return false;
            if(localError>maxLocalError)maxLocalError=localError;
            pendingQuadrants.Add(q);
        }
        // Example: tol=1.85 allows up to 7.4 px. Nothing has been appended yet, so a rejection
        // leaves segs untouched for the fallback.
        if(maxLocalError>Math.Max(6,tolerance*4))return false;
        segs.AddRange(pendingQuadrants);
        return true;
    }

    private static bool LooksLikeEllipse(List<PointF> pts)
    {
        float sminx=float.MaxValue,sminy=float.MaxValue,smaxx=float.MinValue,smaxy=float.MinValue;
        foreach(PointF p in pts){if(p.X<sminx)sminx=p.X;if(p.Y<sminy)sminy=p.Y;
            if(p.X>smaxx)smaxx=p.X;if(p.Y>smaxy)smaxy=p.Y;}
        double cx=(sminx+smaxx)*0.5,cy=(sminy+smaxy)*0.5;      // bbox center and half-extents
        // The 0.001 floor avoids dividing by zero for a flat shape.
        double hw=Math.Max(0.001,(smaxx-sminx)*0.5),hh=Math.Max(0.001,(smaxy-sminy)*0.5);
        double mean=0,m2=0;
        foreach(PointF p in pts){
            // An axis-aligned ellipse maps to radius 1 after scaling by the half-extents.
            double dx=(p.X-cx)/hw,dy=(p.Y-cy)/hh,r=Math.Sqrt(dx*dx+dy*dy);     // unit-scale radius
            mean+=r;m2+=r*r;
        }
        double N=pts.Count;
        double mu=mean/N;
        if(mu<1e-6)return false;
        // This is the radius spread relative to its mean. Max(0, ...) absorbs a slightly negative
        // variance from rounding.
        double sd=Math.Sqrt(Math.Max(0,m2/N-mu*mu))/mu;
        return sd<=0.04;
    }

    private static bool IsSmallNonEllipse(List<PointF> pts)
    {
        float sminx=float.MaxValue,sminy=float.MaxValue,smaxx=float.MinValue,smaxy=float.MinValue;
        foreach(PointF p in pts){if(p.X<sminx)sminx=p.X;if(p.Y<sminy)sminy=p.Y;
            if(p.X>smaxx)smaxx=p.X;if(p.Y>smaxy)smaxy=p.Y;}
        double w=smaxx-sminx,h=smaxy-sminy;
        // A shape whose smaller side is 30 px or more is never treated as small.
        if(Math.Min(w,h)>=30)return false;
        return pts.Count<80 && !LooksLikeEllipse(pts);
    }

    private static double DistanceToPolyline(List<PointF> pts,int first,int last,PointF q)
    {
        double dmin=double.MaxValue;
        for(int i=first;i<last;i++)
        {
            double d=DistToSegment(q,pts[i],pts[i+1]);
            if(d<dmin)dmin=d;
        }
        // No segments (first >= last) gives 0.
        return dmin==double.MaxValue?0:dmin;
    }

    private static double DistToSegment(PointF p,PointF a,PointF b)
    {
        double sx=b.X-a.X,sy=b.Y-a.Y;
        double len2=sx*sx+sy*sy;
        // A zero-length segment measures distance to a.
        double u=len2<=1e-9?0:((p.X-a.X)*sx+(p.Y-a.Y)*sy)/len2;
        if(u<0)u=0;else if(u>1)u=1;
        double px=p.X-(a.X+sx*u),py=p.Y-(a.Y+sy*u);
        return Math.Sqrt(px*px+py*py);
    }

    private static int IndexAtPerimeter(List<PointF> pts,double fraction)
    {
        int n=pts.Count;
        double loop=0;
        for(int i=0;i<n;i++)loop+=Dist(pts[i],pts[(i+1)%n]);
        if(loop<1e-6)return 0;
        double target=loop*fraction;
        double acc=0;
        for(int i=0;i<n;i++)
        {
            int j=(i+1)%n;
            double d=Dist(pts[i],pts[j]);
            if(acc+d>=target)
            {
                // Returns whichever end of the step is nearer the target. Example: target 10, acc
                // 8, step 3 gives j.
                if(target-acc>=d*0.5)return j;
                return i;
            }
            acc+=d;
        }
        return 0;
    }

    // ---------- closed region fit ----------
    // Two recursive halves over the whole perimeter with no corner chords. A
    // smooth point set that is not a recognized ellipse is modeled by cubic
    // Beziers
    private static void FitClosed(List<PointF> pts, double t, double tolerance, List<CurveSeg> segs)
    {
        int n = pts.Count;
        if(n < 4){AddPolyLines(pts, segs);return;}
        List<PointF> ring=new List<PointF>(n+1);
        for(int i=0;i<n;i++)ring.Add(pts[i]);
        ring.Add(pts[0]);
        int mid = n/2;
        // The seam tangent is centered across pts[n-1] and pts[1]. The second half ends on pts[0]
        // with the same tangent, so the loop closes smoothly.
        PointF t1 = Unit(new PointF(pts[1].X-pts[n-1].X,pts[1].Y-pts[n-1].Y));
        int before=(mid-1+n)%n, after=(mid+1)%n;   // centered wall slope, not the next noisy step
        PointF t2 = Unit(new PointF(pts[after].X-pts[before].X,pts[after].Y-pts[before].Y));
        FitRunRange(ring,0,mid,t1,t2,tolerance,segs,0);
        FitRunRange(ring,mid,n,t2,t1,tolerance,segs,0);
    }

    // Corner tips stay sharp. A run that is already one clean chord is
    // committed as a line; otherwise the first and last steps stay straight
    // and the interior is fit recursively
    private static void AppendSharpRun(List<PointF> run, double tolerance, List<CurveSeg> segs)
    {
        int m = run.Count;
        if(m < 2)return;
        if(m==2){AddLine(segs,run[0],run[1]);return;}

        // A run within max(1.5, 1.5*tol) of its chord becomes one line.
        if(m>=3 && MaxChordDistance(run,0,m-1)<=Math.Max(1.5,tolerance*1.5))
        {
            AddLine(segs,run[0],run[m-1]);return;
        }

        // The first and last steps stay straight so curves do not round off the corner tips.
        AddLine(segs,run[0],run[1]);
        if(m-2>=3)
        {
            // Interior curves start and end along those straight steps so the joins are smooth.
            PointF t1=Unit(new PointF(run[1].X-run[0].X,run[1].Y-run[0].Y));
            PointF t2=Unit(new PointF(run[m-1].X-run[m-2].X,run[m-1].Y-run[m-2].Y));
            FitRunRange(run,1,m-2,t1,t2,tolerance,segs,0);
        }
        else for(int k=1;k<=m-3;k++)AddLine(segs,run[k],run[k+1]);
        AddLine(segs,run[m-2],run[m-1]);
    }

    private static void FitRunRange(List<PointF> pts,int first,int last,PointF t1,PointF t2,
                                    double tolerance,List<CurveSeg> segs,int depth)
    {
        if(last<=first)return;
        if(last-first==1){AddLine(segs,pts[first],pts[last]);return;}

        if(last-first>=2)
        {
            double arcLen=0;
            for(int k=first;k<last;k++)arcLen+=Dist(pts[k],pts[k+1]);
            // Arcs shorter than max(10, 6*tol) become a chord.
            if(arcLen<Math.Max(10,tolerance*6)){AddLine(segs,pts[first],pts[last]);return;}
        }

        int spanA,spanB;
        // A span covering the whole range falls through; recursing on it would find the same span
        // again and never shrink.
        if(FindStraightSpan(pts,first,last,out spanA,out spanB) &&
           (spanA!=first || spanB!=last))
        {
            // The span's end tangents are passed to the neighbours so the curves meet the line
            // smoothly.
            if(spanA>first)FitRunRange(pts,first,spanA,t1,TangentAt(pts,spanA),tolerance,segs,depth+1);
            AddLine(segs,pts[spanA],pts[spanB]);
            if(spanB<last)FitRunRange(pts,spanB,last,TangentAt(pts,spanB),t2,tolerance,segs,depth+1);
            return;
        }

        // A long, nearly flat range becomes a line even if a cubic would fit.
        if(MaxChordDistance(pts,first,last)<=tolerance*0.7 &&
           Dist(pts[first],pts[last])>=Math.Max(20,tolerance*12))
        { AddLine(segs,pts[first],pts[last]); return; }

        double maxErr;
        int maxIdx;
        CurveSeg seg=FitCubic(pts,first,last,t1,t2,out maxErr,out maxIdx);

        if(maxErr<=tolerance){segs.Add(seg);return;}
        // Two steps cannot usefully split further. Accept up to 1.2*tol, otherwise keep the
        // polyline.
        if(last-first<3)
        {
            if(seg.Line || maxErr>tolerance*1.2){AddPolyRange(pts,first,last,segs);return;}
            segs.Add(seg);return;
        }

        // Recursion stops at depth 8 with a looser 2.5*tol acceptance.
        if(depth>=8)
        {
            if(seg.Line || maxErr>tolerance*2.5){AddPolyRange(pts,first,last,segs);return;}
            segs.Add(seg);return;
        }

        int split;
        // The first two levels split at the middle, and deeper levels split at the worst error.
        if(depth<2) split=first+(last-first)/2;
        else split=maxIdx;
        // The split must be interior so both halves shrink and split-1 and split+1 exist.
        if(split<=first || split>=last)split=first+(last-first)/2;
        // Both halves share this centered tangent, so the joint is smooth.
        PointF tc=Unit(new PointF(pts[split+1].X-pts[split-1].X,pts[split+1].Y-pts[split-1].Y));
        FitRunRange(pts,first,split,t1,tc,tolerance,segs,depth+1);
        FitRunRange(pts,split,last,tc,t2,tolerance,segs,depth+1);
    }

    // Cubic with fixed end tangents; the control distances come from the
    // least-squares normal equations over chord-length parameters and are
    // clamped to [0, 0.85 * chord].
    //
    // Beyond the on-grid residual, seven 1/8-spaced spline probes are measured
    // against the polyline and feed the same maxError channel as a floor, so a
    // curve bowing between samples is still caught
    private static CurveSeg FitCubic(List<PointF> pts,int first,int last,
                                     PointF t1,PointF t2,out double maxError,out int maxErrorIndex)
    {
        maxError=double.MaxValue;
        maxErrorIndex=first+(last-first)/2;
        int m=last-first+1;
        PointF P0=pts[first],P3=pts[last];
        double[] u=new double[m];
        double loop=0;
        for(int k=1;k<m;k++){loop+=Dist(pts[first+k-1],pts[first+k]);u[k]=loop;}
        // Returning here leaves maxError at double.MaxValue, so a zero-length range never passes a
        // tolerance test and the callers fall back to straight lines.
        if(loop<1e-6)return Line(P0,P3);
        for(int k=1;k<m;k++)u[k]/=loop;
        PointF T0=Unit(t1),T3=Unit(t2);
        // Zero tangents fall back to the first or last step.
        if(T0.X==0&&T0.Y==0)T0=Unit(new PointF(pts[first+1].X-P0.X,pts[first+1].Y-P0.Y));
        if(T3.X==0&&T3.Y==0)T3=Unit(new PointF(P3.X-pts[last-1].X,P3.Y-pts[last-1].Y));

        double c00=0,c01=0,c11=0,s0=0,s1=0;
        for(int i=0;i<m;i++)
        {
            double ui=u[i];
            double a0=1-ui,a1=ui;
            // B0 and B3 fold in the P0 share of C1 and the P3 share of C2. Only the alpha and beta
            // handle lengths remain as unknowns. b1 is negative because C2 sits at P3 - beta*T3.
            double B0=a0*a0*a0+3*a0*a0*a1;
            double B3=3*a0*a1*a1+a1*a1*a1;
            double rx=B0*P0.X+B3*P3.X,ry=B0*P0.Y+B3*P3.Y;
            double b0=3*a0*a0*a1,b1=-3*a0*a1*a1;
            double Ax=b0*T0.X,Ay=b0*T0.Y,Cx=b1*T3.X,Cy=b1*T3.Y;
            c00+=Ax*Ax+Ay*Ay;c01+=Ax*Cx+Ay*Cy;c11+=Cx*Cx+Cy*Cy;
            s0+=Ax*(pts[first+i].X-rx)+Ay*(pts[first+i].Y-ry);
            s1+=Cx*(pts[first+i].X-rx)+Cy*(pts[first+i].Y-ry);
        }
        double det=c00*c11-c01*c01,alpha,beta;
        // For a singular system, each handle is set to a third of the arc length.
        if(Math.Abs(det)<1e-9){alpha=beta=loop/3.0;}
        else {alpha=(s0*c11-s1*c01)/det;beta=(c00*s1-c01*s0)/det;}
        double cp=Math.Max(1.0,Dist(P0,P3)*0.85);
        // A negative handle would point backward along the tangent. The cap keeps handles inside
        // the chord, e.g. chord 20 gives at most 17.
        alpha=alpha<0?0:(alpha>cp?cp:alpha);beta=beta<0?0:(beta>cp?cp:beta);
        PointF C1=new PointF((float)(P0.X+T0.X*alpha),(float)(P0.Y+T0.Y*alpha));
        PointF C2=new PointF((float)(P3.X-T3.X*beta),(float)(P3.Y-T3.Y*beta));
        double me=0;int mi=first+m/2;
        for(int k=0;k<m;k++)
        {
            double ui=u[k];
            double a0=1-ui;
            double b0=a0*a0*a0,b1=3*a0*a0*ui,b2=3*a0*ui*ui,b3=ui*ui*ui;
            double x=b0*P0.X+b1*C1.X+b2*C2.X+b3*P3.X;
            double y=b0*P0.Y+b1*C1.Y+b2*C2.Y+b3*P3.Y;
            double dx=x-pts[first+k].X,dy=y-pts[first+k].Y;
            double d=Math.Sqrt(dx*dx+dy*dy);
            if(d>me){me=d;mi=first+k;}
        }
        maxError=me;maxErrorIndex=mi;
        double pe=0;int pi=first+m/2;
        for(int k=1;k<=7;k++)
        {
            double ui=k/8.0;
            double a0=1-ui;
            double b0=a0*a0*a0,b1=3*a0*a0*ui,b2=3*a0*ui*ui,b3=ui*ui*ui;
            PointF probe=new PointF((float)(b0*P0.X+b1*C1.X+b2*C2.X+b3*P3.X),(float)(b0*P0.Y+b1*C1.Y+b2*C2.Y+b3*P3.Y));
            double d=DistanceToPolyline(pts,first,last,probe);
            // The probe is mapped to an index by parameter, not by length. Example: m=9, u=3/8
            // gives first+3.
            if(d>pe){pe=d;pi=first+(int)Math.Round((m-1)*ui);}
        }
        if(pe>me){maxError=pe;maxErrorIndex=pi;}
        return new CurveSeg{Line=false,A=P0,C1=C1,C2=C2,B=P3};
    }

    private static bool[] ComputeSharp(List<PointF> pts,double sharpAngleDeg)
    {
        int n=pts.Count;bool[] flag=new bool[n];
        double cos=Math.Cos(Math.Max(0,Math.Min(179.0,sharpAngleDeg))*Math.PI/180.0);

        // neighbour-angle test for very small contours
        if(n<8)
        {
            int e=n>=12?2:1;
            for(int i=0;i<n;i++)
            {
                PointF p0=pts[(i-e+n)%n],p1=pts[i],p2=pts[(i+e)%n];
                double ax=p1.X-p0.X,ay=p1.Y-p0.Y,bx=p2.X-p1.X,by=p2.Y-p1.Y;
                double la=Math.Sqrt(ax*ax+ay*ay),lb=Math.Sqrt(bx*bx+by*by);
                // A zero-length neighbouring step counts as a corner.
                if(la<1e-6||lb<1e-6){flag[i]=true;continue;}
                double c=(ax*bx+ay*by)/(la*lb);
                // Example: sharpAngleDeg 60 gives cos 0.5, so a turn above 60 degrees is flagged.
                flag[i]=c<cos;
            }
            return flag;
        }

        // turning angle measured over 3 px of perimeter on either side, so a
        // single diagonal pixel step does not read as a corner
        double[] turn=new double[n];
        for(int i=0;i<n;i++)
        {
            // If the adjacent step is longer than 6 px, the nearer index is i itself and this
            // vertex keeps a turn of 0.
            int a=WalkByLength(pts,i,-3.0),b=WalkByLength(pts,i,+3.0);
            if(a==i||b==i)continue;
            double ax=pts[i].X-pts[a].X,ay=pts[i].Y-pts[a].Y;
            double cx=pts[b].X-pts[i].X,cy=pts[b].Y-pts[i].Y;
            double dot=ax*cx+ay*cy;
            double crs=ax*cy-ay*cx;
            // Atan2 gives a signed turn, and Abs makes it independent of winding direction.
            turn[i]=Math.Abs(Math.Atan2(crs,dot))*180.0/Math.PI;
        }

        // A point at or above the threshold is a corner if it exceeds every
        // neighbour within 3 ring indices by the noise margin, or if its turn
        // is at least the absolute limit.
        const double MAD_NOISE=6.0;const double ABS_REJECT=120.0;
        for(int i=0;i<n;i++)
        {
            if(turn[i]<sharpAngleDeg)continue;
            double m=0;                   // local max over +-3 ring indices
            for(int d=1;d<=3;d++){double a=turn[(i-d+n)%n],b=turn[(i+d)%n];if(a>m)m=a;if(b>m)m=b;}
            // A vertex must beat every neighbour within 3 indices by 6 degrees. Example: 90
            // against neighbours up to 80 is a corner, but against 85 it is not, unless it reaches
            // 120.
            if(turn[i]>m+MAD_NOISE || turn[i]>=ABS_REJECT)flag[i]=true;
        }
        return flag;
    }

    /// <summary>Index whose perimeter distance from i is nearest |len|
    /// (walking at most one lap)</summary>
    private static int WalkByLength(List<PointF> pts,int i,double len)
    {
        int n=pts.Count;int dir=len>=0?1:-1;double d=Math.Abs(len);
        double acc=0;int ci=i;
        for(int k=0;k<n-1;k++)
        {
            int ni=(ci+dir+n)%n;
            double step=Dist(pts[ci],pts[ni]);
            // At most n-1 steps are taken. If the perimeter is shorter than |len|, the walk ends
            // one index before i.
            if(acc+step>=d) return (d-acc<step*0.5)?ci:ni;
            acc+=step;ci=ni;
        }
        return ci;
    }

    /// <summary>
    /// Longest straight span in the unwrapped run: the run of near-collinear
    /// vertices with the longest chord becomes one exact line
    /// </summary>
    private static bool FindStraightSpan(List<PointF> pts,int first,int last,out int spanA,out int spanB)
    {
        spanA=spanB=-1;
        if(last-first<3)return false;

        // a vertex is collinear when both adjacent steps are at least 2 px and
        // their directions agree (cos > 0.99996)
        double tol=40;        // minimum chord length (px) a span must exceed
        int bestStart=-1;double bestLen=tol;
        for(int v=first+1;v<=last;v++)
        {
            bool collinear=false;
            // The last vertex has no next point, so it always closes the open span.
            if(v<last)
            {
                PointF P=pts[v-1],Q=pts[v],R=pts[v+1];
                double u1x=Q.X-P.X,u1y=Q.Y-P.Y,u2x=R.X-Q.X,u2y=R.Y-Q.Y;
                double l1=Math.Sqrt(u1x*u1x+u1y*u1y),l2=Math.Sqrt(u2x*u2x+u2y*u2y);
                if(l1>=2&&l2>=2)
                    collinear=(u1x*u2x+u1y*u2y)/(l1*l2)>0.99996;
            }
            if(collinear)
            {
                if(bestStart<0)bestStart=v;
                continue;
            }
            if(bestStart<0)continue;
            int s=bestStart-1,e=v;bestStart=-1;
            if(e-s>=2)
            {
                double chord=Dist(pts[s],pts[e]);
                // Only a strictly longer chord replaces the best, so ties keep the earlier span.
                if(chord>bestLen){bestLen=chord;spanA=s;spanB=e;}
            }
        }
        if(bestStart>=0)
        {
            int s=bestStart-1,e=last;
            if(e-s>=2)
            {
                double chord=Dist(pts[s],pts[e]);
                if(chord>bestLen){bestLen=chord;spanA=s;spanB=e;}
            }
        }
        return spanA>=0;
    }

    private static PointF TangentAt(List<PointF> pts,int i)
    {
        int n=pts.Count,prev=i>0?i-1:i,next=i+1<n?i+1:i;
        // A single-point list yields a zero vector.
        if(prev==next)return new PointF(0,0);
        return Unit(new PointF(pts[next].X-pts[prev].X,pts[next].Y-pts[prev].Y));
    }

    private static double MaxChordDistance(List<PointF> pts,int first,int last)
    {
        PointF P0=pts[first],P1=pts[last];
        double cx=P1.X-P0.X,cy=P1.Y-P0.Y,len=Math.Sqrt(cx*cx+cy*cy);
        // Coincident ends report MaxValue, so every "fits the chord" test fails.
        if(len<1e-6)return double.MaxValue;
        double dmax=0;
        for(int i=first+1;i<last;i++)
        {
            // This is the distance to the infinite line through the ends, not to the segment.
            double d=Math.Abs((pts[i].X-P0.X)*cy-(pts[i].Y-P0.Y)*cx)/len;
            if(d>dmax)dmax=d;
        }
        return dmax;
    }

    private static void AddPolyRange(List<PointF> pts,int first,int last,List<CurveSeg> segs)
    {for(int k=first;k<last;k++)AddLine(segs,pts[k],pts[k+1]);}

    private static void AddPolyLines(List<PointF> pts,List<CurveSeg> segs)
    {int n=pts.Count;for(int i=0;i<n;i++)AddLine(segs,pts[i],pts[(i+1)%n]);}

    private static void AddLine(List<CurveSeg> segs,PointF a,PointF b)
    {
        // Zero-length pieces are dropped, so the output can have fewer segments than steps.
        if(Dist(a,b)<1e-6)return;
        segs.Add(Line(a,b));
    }

    private static CurveSeg Line(PointF a,PointF b){return new CurveSeg{Line=true,A=a,B=b};}

    private static PointF Unit(PointF v){double l=Math.Sqrt(v.X*v.X+v.Y*v.Y);if(l<1e-9)return new PointF(0,0);return new PointF((float)(v.X/l),(float)(v.Y/l));}
    private static double Dist(PointF a,PointF b){double dx=b.X-a.X,dy=b.Y-a.Y;return Math.Sqrt(dx*dx+dy*dy);}

    /// <summary>Per-edge fit used when smoothness is below 0.02 (plain
    /// polygon) or no arc tolerance is given: each smooth edge becomes one
    /// cubic, edges touching a flagged vertex stay straight.</summary>
    private static List<CurveSeg> FitLegacy(List<PointF> pts,double t,double sharpAngleDeg)
    {
        List<CurveSeg> segs=new List<CurveSeg>();
        if(pts==null || pts.Count<3)return segs;
        int n=pts.Count;
        if(t<0.02)
        {
            for(int i=0;i<n;i++)segs.Add(Line(pts[i],pts[(i+1)%n]));
            return segs;
        }
        double cos=Math.Cos(Math.Max(0,Math.Min(179.0,sharpAngleDeg))*Math.PI/180.0);
        bool[] flag=new bool[n];
        double[] lenIn=new double[n],lenOut=new double[n];
        for(int i=0;i<n;i++)
        {
            PointF p0=pts[(i-1+n)%n],p1=pts[i],p2=pts[(i+1)%n];
            double ax=p1.X-p0.X,ay=p1.Y-p0.Y,bx=p2.X-p1.X,by=p2.Y-p1.Y;
            double la=Math.Sqrt(ax*ax+ay*ay),lb=Math.Sqrt(bx*bx+by*by);
            lenIn[i]=la;lenOut[i]=lb;
            if(la<1e-6||lb<1e-6){flag[i]=true;continue;}
            double c=(ax*bx+ay*by)/(la*lb);
            flag[i]=c<cos;
            if(!flag[i] && c>0.9986)flag[i]=true;     // nearly collinear vertices (within ~3 deg) keep their edges straight too
        }
        double k=t/3.0;
        for(int i=0;i<n;i++)
        {
            int j=(i+1)%n;
            // An edge curves only when neither end vertex is flagged.
            if(flag[i]||flag[j])
            {
                segs.Add(Line(pts[i],pts[j]));
                continue;
            }
            PointF pIPrev=pts[(i-1+n)%n],p0=pts[i],p1=pts[j],pJNext=pts[(j+1)%n];
            double chord=Dist(p0,p1);
            if(chord<1e-6){segs.Add(Line(p0,p1));continue;}
            // The two-step direction divided by the two-step length has magnitude at most 1.
            double u0x=(p1.X-pIPrev.X)/Math.Max(1e-6,lenIn[i]+chord);
            double u0y=(p1.Y-pIPrev.Y)/Math.Max(1e-6,lenIn[i]+chord);
            double u1x=(pJNext.X-p0.X)/Math.Max(1e-6,chord+lenOut[j]);
            double u1y=(pJNext.Y-p0.Y)/Math.Max(1e-6,chord+lenOut[j]);
            double maxR=chord*0.45;
            double c0x=u0x*(chord),c0y=u0y*(chord);
            double c1x=u1x*(chord),c1y=u1y*(chord);
            double m0=Math.Sqrt(c0x*c0x+c0y*c0y);
            double m1=Math.Sqrt(c1x*c1x+c1y*c1y);
            if(m0>maxR){double s=maxR/m0;c0x*=s;c0y*=s;}
            if(m1>maxR){double s=maxR/m1;c1x*=s;c1y*=s;}
            // Example: t=0.6 gives k=0.2. With chord 10 the handle caps at 4.5, giving 0.9 px.
            PointF C0=new PointF((float)(p0.X+c0x*k),(float)(p0.Y+c0y*k));
            PointF C1=new PointF((float)(p1.X-c1x*k),(float)(p1.Y-c1y*k));
            segs.Add(new CurveSeg{Line=false,A=p0,C1=C0,C2=C1,B=p1});
        }
        return segs;
    }
}
}
