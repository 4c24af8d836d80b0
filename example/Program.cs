using System;
using System.Collections.Generic;
using System.IO;
using ClipperLib;
using ClipperMultiPathsLib;

// Reads FILE's <path refID=".." d=".."/> lines and, for each path, prints the number of points
// that Flatten gives and then each segment that Reconstruct rebuilds from them.
class Program
{
  static void Main(string[] args)
  {
    MultiPaths paths = new MultiPaths();
    paths.FromSvgString(File.ReadAllText(args[0]));
    foreach (MultiPath mp in paths)
    {
      List<IntPoint> flat = new List<IntPoint>(mp.Flatten());
      Console.WriteLine("path " + mp.RefID + ": " + flat.Count + " points");
      foreach (MultiPathSegment mps in paths.Reconstruct(flat))
      {
        string line = "  " + mps.curvetype;
        foreach (IntPoint pt in mps) line += " " + pt.X + "," + pt.Y;
        Console.WriteLine(line);
      }
    }
  }
}
