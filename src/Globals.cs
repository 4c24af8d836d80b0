/*
 * Supplies the curve kinds and the exception of the path library, together with integer and circle
 * helpers. GetAngle, GetMidAngle and GetPointFromOrigin share one angle convention. So an angle
 * taken from a point about a centre, halved between two such angles and turned back into a point,
 * stays on the same circle.
 */
using System;
using ClipperLib;

namespace ClipperMultiPathsLib
{
  public enum CurveType { Unknown, Line, Arc, CubicBezier, QuadBezier };

  public class MultiPathException : Exception
  {
    public MultiPathException(string message) : base(message) { }
  }

  /// <summary>
  /// Number and geometry helpers. Angles follow GetAngle: measured from the +X axis with Y
  /// pointing up, so they fall along a right turn (clockwise on a Y-down screen).
  /// </summary>
  internal static class Globals
  {
    internal static bool Odd(long val) { return (val & 1) != 0; }
    internal static bool Even(long val) { return (val & 1) == 0; }

    internal static long Round(double val)
    {
      // Halves go away from zero, so 2.5 gives 3 and -2.5 gives -3, where the default rounding
      // would give 2 and -2.
      return (long)Math.Round(val, MidpointRounding.AwayFromZero);
    }

    internal static void SinCos(double angle, out double sin, out double cos)
    {
      sin = Math.Sin(angle);
      cos = Math.Cos(angle);
    }

    internal static bool CircleFrom3Points(DoublePoint p1, DoublePoint p2, DoublePoint p3,
      out DoublePoint origin, out double radius)
    {
      // d is zero when the three points are collinear; e.g. 0,0, 50,50 and 100,0 give d = -10000,
      // origin 50,0 and radius 50.
      double d = 2 * (p1.X * (p2.Y - p3.Y) + p2.X * (p3.Y - p1.Y) + p3.X * (p1.Y - p2.Y));
      if (d == 0)
      {
        origin = p1;
        radius = 0;
        return false;
      }
      double s1 = p1.X * p1.X + p1.Y * p1.Y;
      double s2 = p2.X * p2.X + p2.Y * p2.Y;
      double s3 = p3.X * p3.X + p3.Y * p3.Y;
      origin = new DoublePoint(
        (s1 * (p2.Y - p3.Y) + s2 * (p3.Y - p1.Y) + s3 * (p1.Y - p2.Y)) / d,
        (s1 * (p3.X - p2.X) + s2 * (p1.X - p3.X) + s3 * (p2.X - p1.X)) / d);
      radius = Math.Sqrt((p1.X - origin.X) * (p1.X - origin.X) + (p1.Y - origin.Y) * (p1.Y - origin.Y));
      return true;
    }

    internal static bool RightTurning(DoublePoint a, DoublePoint b, DoublePoint c)
    {
      return (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X) > 0;
    }

    internal static double GetAngle(DoublePoint origin, DoublePoint pt)
    {
      return Math.Atan2(origin.Y - pt.Y, pt.X - origin.X);
    }

    internal static double GetMidAngle(double angle1, double angle2, bool isClockwise)
    {
      // Unwinds angle2 by a full turn so the average lies on the requested sweep: clockwise from 0
      // to π/2 becomes 0 to -3π/2, giving -3π/4.
      if (isClockwise && angle2 > angle1) angle2 -= 2 * Math.PI;
      else if (!isClockwise && angle2 < angle1) angle2 += 2 * Math.PI;
      return (angle1 + angle2) / 2;
    }

    internal static DoublePoint GetPointFromOrigin(DoublePoint origin, double radius, double angle)
    {
      // Subtracts the sine term, undoing the flipped Y in GetAngle.
      return new DoublePoint(origin.X + radius * Math.Cos(angle), origin.Y - radius * Math.Sin(angle));
    }
  }
}
