// Stand-in for the outside polygon clipping library behind `using ClipperLib;`, which no registry
// here serves. It holds only the point types that MultiPathsLib calls, written from its callers.
using System;

namespace ClipperLib
{
  public struct IntPoint
  {
    public long X;
    public long Y;
    public long Z;

    public IntPoint(long x, long y, long z)
    {
      X = x; Y = y; Z = z;
    }

    public IntPoint(DoublePoint dp)
    {
      X = (long)Math.Round(dp.X, MidpointRounding.AwayFromZero);
      Y = (long)Math.Round(dp.Y, MidpointRounding.AwayFromZero);
      Z = 0;
    }

    // Z is a tag, not a coordinate: points are equal where X and Y are.
    public static bool operator ==(IntPoint a, IntPoint b) { return a.X == b.X && a.Y == b.Y; }
    public static bool operator !=(IntPoint a, IntPoint b) { return !(a == b); }
    public override bool Equals(object obj) { return obj is IntPoint && this == (IntPoint)obj; }
    public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 31); }
  }

  public struct DoublePoint
  {
    public double X;
    public double Y;

    public DoublePoint(double x, double y)
    {
      X = x; Y = y;
    }

    public DoublePoint(IntPoint ip)
    {
      X = ip.X; Y = ip.Y;
    }
  }
}
