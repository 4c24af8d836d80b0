/*
 * Exercises the path library through its public calls: building and editing paths, reading and
 * writing SVG path lines, flattening curves into tagged integer points, and rebuilding segments
 * from those points. Clip plays the part of a clipper, cutting along a vertical line and passing
 * each crossing point to ClipCallback. Read wraps one d string as path refID 1, and Text prints a
 * path's segments for comparison.
 */
using System;
using System.Collections.Generic;
using ClipperLib;
using ClipperMultiPathsLib;
using Xunit;

public class MultiPathsTests
{
  const string Mixed = "M 0,0 L 100,0 A 150,50 200,0 C 250,100 350,-100 400,0 Q 450,100 500,0";

  static MultiPaths Read(string d, double precision = 0)
  {
    MultiPaths mps = new MultiPaths(precision);
    mps.FromSvgString("<path refID=\"1\" d=\"" + d + "\"/>");
    return mps;
  }

  static List<IntPoint> Pts(params long[] xy)
  {
    List<IntPoint> result = new List<IntPoint>();
    for (int i = 0; i < xy.Length; i += 2) result.Add(new IntPoint(xy[i], xy[i + 1], 0));
    return result;
  }

  static string Text(MultiPath mp)
  {
    List<string> segs = new List<string>();
    foreach (MultiPathSegment mps in mp)
    {
      string s = mps.curvetype.ToString();
      foreach (IntPoint pt in mps) s += " " + pt.X + "," + pt.Y;
      segs.Add(s);
    }
    return string.Join(" | ", segs);
  }

  // Keeps the part of path on one side of x = clipX (side 1: X <= clipX, side -1: X >= clipX),
  // as a clipper would, tagging each point where an edge crosses through ClipCallback.
  static List<IntPoint> Clip(List<IntPoint> path, long clipX, int side, bool closed)
  {
    List<IntPoint> result = new List<IntPoint>();
    for (int i = 0; i < path.Count; i++)
    {
      // a is the previous vertex, wrapping to the last one when i is 0; e.g. an open path 0,0 and
      // 10,10 clipped at x = 5 with side 1 keeps 0,0, adds the crossing 5,5 and drops 10,10.
      IntPoint a = path[(i + path.Count - 1) % path.Count], b = path[i];
      long da = side * (a.X - clipX), db = side * (b.X - clipX);
      // Only a strict change of sign counts as a crossing, so a vertex exactly on the line is kept
      // without an extra point. An open path skips the edge from its last vertex back to its
      // first.
      if ((i > 0 || closed) && ((da < 0 && db > 0) || (da > 0 && db < 0)))
      {
        IntPoint pt = new IntPoint(clipX, a.Y + (b.Y - a.Y) * (clipX - a.X) / (b.X - a.X), 0);
        MultiPaths.ClipCallback(a, b, ref pt);
        result.Add(pt);
      }
      if (db <= 0) result.Add(b);
    }
    return result;
  }

  static double Dist(double x1, double y1, double x2, double y2)
  {
    return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
  }

  [Fact]
  public void BuildsAndEditsMultiPaths()
  {
    MultiPaths mps = new MultiPaths();
    MultiPath mp = mps.NewMultiPath(7);
    // The test expects a second NewMultiPath, called while the first path is still empty, to
    // return that same path with its refID and closed flag replaced.
    Assert.Same(mp, mps.NewMultiPath(8, true));
    Assert.Equal(8, mp.RefID);
    Assert.True(mp.IsClosed);
    mp.NewMultiPathSegment(CurveType.Line, Pts(0, 0, 100, 0));
    MultiPathSegment arc = mp.NewMultiPathSegment(CurveType.Arc, Pts(150, 50, 200, 0));
    MultiPathSegment cubic = mp.NewMultiPathSegment(CurveType.CubicBezier, Pts(200, 0, 250, 100, 350, -100, 400, 0));
    // The quad takes its start from the cubic's end, so one point leaves it unfinished, and adding
    // another segment throws until Add supplies its end.
    MultiPathSegment quad = mp.NewMultiPathSegment(CurveType.QuadBezier, Pts(450, 100));
    Assert.Throws<MultiPathException>(() => mp.NewMultiPathSegment(CurveType.Line, Pts(600, 0)));
    Assert.True(quad.Add(new IntPoint(500, 0, 0)));
    Assert.False(quad.Add(new IntPoint(600, 0, 0)));

    // Moving an end point also moves the neighbouring segment's shared point, as the expected text
    // shows with 205,0 at both the arc's end and the cubic's start.
    arc.Move(2, new IntPoint(210, 0, 0));
    cubic.Move(3, new IntPoint(410, 0, 0));
    cubic.Move(0, new IntPoint(205, 0, 0));
    Assert.Equal("Line 0,0 100,0 | Arc 100,0 150,50 205,0 | CubicBezier 205,0 250,100 350,-100 410,0 | " +
      "QuadBezier 410,0 450,100 500,0", Text(mp));

    Assert.True(quad.RemoveLast());
    mp.RemoveLast();
    Assert.Equal(3, mp.Count);
    mps.NewMultiPath(9).NewMultiPathSegment(CurveType.Line, Pts(0, 0, 1, 1));
    int n = 0;
    foreach (MultiPath p in mps) n++;
    Assert.Equal(2, n);
    // An index past the end returns false instead of throwing, and removing index 0 shifts path 9
    // down.
    Assert.False(mps.RemoveAt(2));
    Assert.True(mps.RemoveAt(0));
    Assert.Equal(9, mps[0].RefID);
    mps[0].Clear();
    Assert.Equal(0, mps[0].Count);
    mps.Clear();
    Assert.Equal(0, mps.Count);
  }

  [Fact]
  public void RemoveAtKeepsTheLaterPathsReconstructable()
  {
    MultiPaths mps = Read("M 9,9 L 8,8");
    mps.FromSvgString("<path refID=\"2\" d=\"" + Mixed + "\"/>");
    mps.RemoveAt(0);
    Assert.Equal(Text(mps[0]), Text(mps.Reconstruct(new List<IntPoint>(mps[0].Flatten()))));
  }

  [Fact]
  public void FlattenTagsEachPointAndAddsTheClosingEdge()
  {
    MultiPaths mps = Read("M 9,9 L 8,8");
    mps.FromSvgString("<path refID=\"3\" d=\"M 0,0 L 100,0 100,100 L 0,100 Z\"/>");
    // The expected tags put refID 3 from bit 48 and 1 from bit 32. The low 16 bits step by 2 per
    // point, and the bits from 16 number the segment, so the closing edge back to 0,0 is segment
    // 2.
    long path = (3L << 48) | (1L << 32), end = 1L << 47;
    List<IntPoint> flat = mps[1].Flatten();
    Assert.Equal(Pts(0, 0, 100, 0, 100, 100, 0, 100, 0, 0), flat);
    Assert.Equal(new long[] { path, path | 2, path | end | 4, path | end | (1 << 16) | 6, path | (2 << 16) | 8 },
      flat.ConvertAll(pt => pt.Z));
  }

  [Theory]
  [InlineData("M 0,0 A 50,50 100,0", 1)]
  [InlineData("M 0,0 A 50,-50 100,0", -1)]
  public void FlattensAndRebuildsArcOnItsSideOfTheCircle(string d, int side)
  {
    MultiPath mp = Read(d)[0];
    List<IntPoint> flat = new List<IntPoint>(mp.Flatten());
    Assert.True(flat.Count > 10);
    Assert.Equal(new IntPoint(100, 0, 0), flat[flat.Count - 1]);
    foreach (IntPoint pt in flat)
    {
      // The band of 0.7 around radius 50 allows for integer rounding, and the sign of the middle
      // point's Y picks the half of the circle.
      Assert.InRange(Dist(pt.X, pt.Y, 50, 0), 49.3, 50.7);
      Assert.True(side * pt.Y >= 0);
    }

    // MultiPath.Reconstruct of the first half of the arc's points
    List<IntPoint> half = flat.GetRange(0, flat.Count / 2);
    // A prefix of the points still rebuilds as one arc that ends at the last kept point, with its
    // middle point near the circle on the same half.
    MultiPath rebuilt = mp.Reconstruct(half);
    Assert.Equal(CurveType.Arc, rebuilt[0].curvetype);
    Assert.Equal(half[half.Count - 1], rebuilt[0][2]);
    Assert.InRange(Dist(rebuilt[0][1].X, rebuilt[0][1].Y, 50, 0), 49, 51);
    Assert.True(side * rebuilt[0][1].Y > 0);
  }

  [Theory]
  [InlineData("M 200,0 C 250,100 350,-100 400,0")]
  [InlineData("M 400,0 Q 450,100 500,0")]
  public void FlattensBezierWithinThePrecision(string d)
  {
    int lastCount = 0;
    foreach (double precision in new double[] { 4, 0.25 })
    {
      MultiPath mp = Read(d, precision)[0];
      List<IntPoint> flat = mp.Flatten();
      MultiPathSegment mps = mp[0];
      Assert.Equal(mps[mps.Count - 1], flat[flat.Count - 1]);
      Assert.True(flat.Count > lastCount);
      lastCount = flat.Count;
      // every point of the curve lies within the precision (and the rounding to integers) of
      // the polyline
      for (double t = 0; t <= 1; t += 0.001)
      {
        double[] xs = new double[mps.Count], ys = new double[mps.Count];
        for (int i = 0; i < mps.Count; i++) { xs[i] = mps[i].X; ys[i] = mps[i].Y; }
        // Repeated linear interpolation of the control points (de Casteljau) leaves the curve
        // point at t in xs[0], ys[0].
        for (int n = mps.Count - 1; n > 0; n--)
          for (int i = 0; i < n; i++) { xs[i] += (xs[i + 1] - xs[i]) * t; ys[i] += (ys[i + 1] - ys[i]) * t; }
        double best = double.MaxValue;
        for (int i = 1; i < flat.Count; i++)
        {
          double ax = flat[i - 1].X, ay = flat[i - 1].Y, bx = flat[i].X - ax, by = flat[i].Y - ay;
          // u projects the curve point onto the edge, clamped so that the nearest point stays
          // between the edge's ends.
          double u = Math.Clamp(((xs[0] - ax) * bx + (ys[0] - ay) * by) / (bx * bx + by * by), 0, 1);
          best = Math.Min(best, Dist(xs[0], ys[0], ax + u * bx, ay + u * by));
        }
        // 0.71 is just over half a unit square's diagonal, the furthest rounding to integers can
        // move a point.
        Assert.True(best <= precision + 0.71, t + ": " + best);
      }
    }
  }

  [Fact]
  public void ClipCallbackTagsPointsWithTheirEdgesSegmentAndPlace()
  {
    List<IntPoint> flat = Read(Mixed)[0].Flatten();
    int j = flat.FindIndex(p => p.X == 200 && p.Y == 0); // the arc's end, the cubic's start
    IntPoint pt = new IntPoint(0, 0, 0);
    // A crossing's tag sits one away from the tag of a point in its own segment. Inside the cubic
    // or the arc it is one above the edge's earlier point; on the edge joining the arc's end to
    // the cubic, in either direction, it is one below the cubic's first inner point.
    MultiPaths.ClipCallback(flat[j + 2], flat[j + 1], ref pt);
    Assert.Equal(flat[j + 1].Z + 1, pt.Z);
    MultiPaths.ClipCallback(flat[j - 1], flat[j], ref pt);
    Assert.Equal(flat[j - 1].Z + 1, pt.Z);
    MultiPaths.ClipCallback(flat[j], flat[j + 1], ref pt);
    Assert.Equal(flat[j + 1].Z - 1, pt.Z);
    MultiPaths.ClipCallback(flat[j + 1], flat[j], ref pt);
    Assert.Equal(flat[j + 1].Z - 1, pt.Z);
  }

  [Fact]
  public void ReconstructsWholeFlattenedPathInEitherDirection()
  {
    MultiPaths mps = Read(Mixed);
    List<IntPoint> flat = new List<IntPoint>(mps[0].Flatten());
    // Reversed points rebuild the segments in reverse order, with each segment's points reversed.
    Assert.Equal(Text(mps[0]), Text(mps.Reconstruct(flat)));
    flat.Reverse();
    Assert.Equal("QuadBezier 500,0 450,100 400,0 | CubicBezier 400,0 350,-100 250,100 200,0 | " +
      "Arc 200,0 150,50 100,0 | Line 100,0 0,0", Text(mps.Reconstruct(flat)));

    // the cubic's last flattened point before its end rounds to the end point
    mps = Read("M 0,0 L 100,0 C 87,-6 118,18 113,15 L 300,100");
    Assert.Equal(Text(mps[0]), Text(mps.Reconstruct(new List<IntPoint>(mps[0].Flatten()))));
  }

  [Fact]
  public void ReconstructGivesLinesForAClippedCurveTooSmallToRebuild()
  {
    MultiPaths mps = Read("M 0,0 C 1,-16 3,-4 7,15 Z");
    List<IntPoint> cut = Clip(mps[0].Flatten(), 3, 1, true);
    // The clipped curve comes back as Line segments: the kept points up to the crossing at 3,-4,
    // then the cut edge to 3,7 and the closing edge to 0,0.
    Assert.Equal("Line 0,0 0,-5 1,-7 2,-7 3,-4 | Line 3,-4 3,7 0,0", Text(mps.Reconstruct(cut)));
  }

  /// <summary>
  /// Each row names the rebuilt piece in both directions; e.g. x = 300 cuts the cubic at t = 0.5,
  /// whose first half has controls 225,50 and 262.5,25, the latter rounding to 263,25.
  /// </summary>
  [Theory]
  [InlineData(300, 1, false, "CubicBezier 200,0 225,50 263,25 300,0", "CubicBezier 300,0 263,25 225,50 200,0")]
  [InlineData(450, 1, true, "QuadBezier 400,0 425,50 450,50", "QuadBezier 450,50 425,50 400,0")]
  [InlineData(437, 1, false, "QuadBezier 400,0 418,37 437,46", "QuadBezier 437,46 418,37 400,0")]
  [InlineData(204, -1, false, "CubicBezier 204,6 255,91 351,-98 400,0", "CubicBezier 400,0 351,-98 255,91 204,6")]
  public void ReconstructsClippedPathInEitherDirection(long clipX, int side, bool closed, string piece, string reversed)
  {
    MultiPaths mps = Read(Mixed + (closed ? " Z" : ""));
    List<IntPoint> cut = Clip(mps[0].Flatten(), clipX, side, closed);
    MultiPath result = mps.Reconstruct(new List<IntPoint>(cut));
    Assert.Contains(piece, Text(result));
    Assert.Equal(closed, result.IsClosed);
    cut.Reverse();
    Assert.Contains(reversed, Text(mps.Reconstruct(cut)));
  }

  [Theory]
  [InlineData("M 0,0 A 50,50 100,0 50,-50 0,0 Z")]
  [InlineData("M 0,0 L 100,0 100,100 50,150 0,100 -20,50 Z")]
  public void FlattenAndReconstructLeaveClosedPathAsItWas(string d)
  {
    MultiPaths mps = Read(d);
    string svg = mps.ToSvgString();
    List<IntPoint> flat = new List<IntPoint>(mps[0].Flatten());
    // Rebuilding from the path's own full flattening changes neither its SVG text nor its
    // flattening.
    mps.Reconstruct(flat);
    Assert.Equal(svg, mps.ToSvgString());
    Assert.Equal(flat, mps[0].Flatten());
  }

  [Fact]
  public void ReconstructRejectsForeignVerticesAndMixedPaths()
  {
    MultiPaths mps = Read(Mixed);
    mps.FromSvgString("<path refID=\"2\" d=\"" + Mixed + " Z\"/>");
    List<IntPoint> open = new List<IntPoint>(mps[0].Flatten());
    List<IntPoint> mixed = open.GetRange(0, 10);
    mixed.Add(mps[1].Flatten()[20]);
    // Points tagged from two different paths throw, and so do points whose path is not in the
    // collection.
    Assert.Throws<MultiPathException>(() => mps.Reconstruct(mixed));
    Assert.Throws<MultiPathException>(() => new MultiPaths().Reconstruct(open));
  }

  [Fact]
  public void WritesOneSvgPathLineEachValidPath()
  {
    MultiPaths mps = new MultiPaths();
    MultiPath mp = mps.NewMultiPath(4, true);
    mp.NewMultiPathSegment(CurveType.Line, Pts(0, 0, 100, 0, 100, 10));
    mp.NewMultiPathSegment(CurveType.Arc, Pts(150, 50, 200, 0));
    mp.NewMultiPathSegment(CurveType.Arc, Pts(250, -50, 300, 0));
    mp.NewMultiPathSegment(CurveType.CubicBezier, Pts(350, 100, 450, -100, 500, 0));
    mp.NewMultiPathSegment(CurveType.QuadBezier, Pts(550, 100, 600, 0));
    mps.NewMultiPath(5).NewMultiPathSegment(CurveType.Line, Pts(1, 2, 3, 4));
    mps.NewMultiPath(6);
    // Path 6 has no segments and is left out. Adjacent segments of one kind share a letter, Z
    // marks the closed path and each line ends in CR LF.
    Assert.Equal("<path refID=\"4\" d=\"M 0,0 L 100,0 100,10 A 150,50 200,0 250,-50 300,0 " +
      "C 350,100 450,-100 500,0 Q 550,100 600,0 Z\"/>\r\n<path refID=\"5\" d=\"M 1,2 L 3,4\"/>\r\n", mps.ToSvgString());
  }

  [Fact]
  public void ReadsSvgPathLinesAndSkipsMalformedOnes()
  {
    string good = "<path refID=\"1\" d=\"M 0,0 L 100,0 A 150,50 200,0 250,-50 300,0 " +
      "C 350,100 450,-100 500,0 Q 550,100 600,0 Z\"/>\r\n<path refID=\"3\" d=\"M 5,5 L 6,6\"/>\r\n";
    MultiPaths mps = new MultiPaths();
    // A refID that is not a number and a d that does not start with M are skipped, while the good
    // lines read in and write back unchanged.
    mps.FromSvgString("<path refID=\"x\" d=\"M 0,0 L 1,1\"/>\n<path refID=\"2\" d=\"L 1,1\"/>\n" + good);
    Assert.Equal(2, mps.Count);
    Assert.Equal("Line 0,0 100,0 | Arc 100,0 150,50 200,0 | Arc 200,0 250,-50 300,0 | " +
      "CubicBezier 300,0 350,100 450,-100 500,0 | QuadBezier 500,0 550,100 600,0", Text(mps[0]));
    Assert.True(mps[0].IsClosed);
    Assert.Equal(good, mps.ToSvgString());
  }
}
