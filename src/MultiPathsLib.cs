using System;
using System.Collections;
using System.Collections.Generic;
using ClipperLib;

namespace ClipperMultiPathsLib
{
  public class MultiPaths
  {
    private List<MultiPath> MultiPathList = new List<MultiPath>();
    private double precision;
    public const double DefaultPrecision = 0.5;

    public MultiPaths(double precision = 0)
    {
      this.precision =  precision <= 0 ? DefaultPrecision : precision;
    }

    public double Precision { get { return precision; } }
    public MultiPath this[int i] { get { return MultiPathList[i]; } }
    public IEnumerator GetEnumerator()
    {
      foreach (MultiPath mp in MultiPathList)
        yield return mp;
    }
    public int Count { get { return MultiPathList.Count; } }
    public void Clear() { MultiPathList.Clear(); }
    public bool RemoveAt(int i)
    {
      if (i < 0 || i >= Count) return false;
      MultiPathList.RemoveAt(i);
      // The paths after it move up, and their index, which Flatten writes into each Z, with them.
      for (; i < Count; i++) MultiPathList[i].index = (ushort)i;
      return true;
    }

    public MultiPath NewMultiPath(UInt16 refID, bool isClosedPath = false)
    {
      //reuses last path if it's empty
      if (Count > 0)
      {
        MultiPath lastMp = MultiPathList[Count - 1];
        if (lastMp.Count == 0)
        {
          lastMp.RefID = refID;
          lastMp.IsClosed = isClosedPath;
          return lastMp;
        }
      }
      MultiPath result = new MultiPath(this, refID, isClosedPath);
      MultiPathList.Add(result);
      return result;
    }

    /// <summary>
    /// Returns bits 32-46 only. Bit 47 is masked off because FlattenAdd sets it as the
    /// end-of-segment marker, and it must not change the path index.
    /// </summary>
    internal int GetMultiIndex(long Z) { return (int)((Z >> 32) & 0x7FFF); }

    internal MultiPath GetMultiPath(long Z)
    {
      int i = GetMultiIndex(Z);
      if (i >= 0 && i < Count) return MultiPathList[i];
      else return null;
    }

    /// <summary>
    /// Z layout, high to low: bits 63-48 mpRef, 47-32 mpIdx, 31-16 mpsIdx, 15-0 sort. Each field is
    /// 16 bits, so nothing overlaps. Example: MakeZ(1,2,3,4) = 0x0001000200030004.
    /// </summary>
    internal static long MakeZ(UInt16 mpRef, UInt16 mpIdx, UInt16 mpsIdx, UInt16 sort)
    {
      return (long)(((ulong)mpRef << 48) | ((ulong)mpIdx << 32) | ((ulong)mpsIdx << 16) | sort);
    }

    ////////////////////////////////////////////////////////////////
    //An intersect callback method isn't normally needed when clipping
    //polygons with curves. However, the attached MultiPaths object now
    //needs to clip polylines (open polygons) of curves so they can produce
    //offsets. This callback is primarily for this purpose.
    public static void ClipCallback(IntPoint vert1, IntPoint vert2, ref IntPoint intersectPt)
    {
      // A Z difference of exactly 2 means both vertices are consecutive flattened points of the
      // same segment, since FlattenAdd steps the sort field by 2. The midpoint of the low 32 bits
      // gives the new point an odd sort value between its neighbours.
      if (Math.Abs(vert1.Z - vert2.Z) == 2)
      {
        // Keeps vert1's mpRef and mpIdx and averages the mpsIdx and sort words. Example: sorts 10
        // and 12 give 11.
        intersectPt.Z = (vert1.Z & ~0xFFFFFFFFL) | (((vert1.Z & 0xFFFFFFFFL) + (vert2.Z & 0xFFFFFFFFL)) / 2);
      }
      else if (Math.Abs((vert1.Z & 0xFFFF) - (vert2.Z & 0xFFFF)) == 2 &&
        Math.Abs(((vert1.Z >> 16) & 0xFFFF7FFFFFFFL) - ((vert2.Z >> 16) & 0xFFFF7FFFFFFFL)) < 2)
      {
        // Sort values 2 apart with segment indexes equal or one apart (bit 47 ignored) means the
        // two points straddle a segment junction. The edge between them belongs to the segment of
        // the later point (the larger sort), so the odd midpoint is added to that Z with its sort
        // and marker bits cleared.
        intersectPt.Z = (((vert1.Z & 0xFFFF) > (vert2.Z & 0xFFFF) ? vert1.Z : vert2.Z) & ~0x80000000FFFFL) + (((vert1.Z & 0xFFFF) + (vert2.Z & 0xFFFF)) / 2);
      }
      else if ((vert1.Z & 0xFFFFFFFFL) == 0)
        intersectPt.Z = (vert2.Z & ~(1L << 47)) + 1;
      else if ((vert2.Z & 0xFFFFFFFFL) == 0)
        intersectPt.Z = (vert1.Z & ~(1L << 47)) + 1;
      else if (vert1.Z > vert2.Z)
        intersectPt.Z = (vert2.Z & ~(1L << 47)) + 1;
      else
        intersectPt.Z = (vert1.Z & ~(1L << 47)) + 1;
    }

    ////////////////////////////////////////////////////////////////
    internal static bool IsAdjacent(long Z1, long Z2)
    {
      // Compares only the low 48 bits, so bit 47 (the end marker) takes part. A distance of up to
      // 6 allows up to two inserted or skipped points between consecutive flattened points, which
      // sit 2 apart.
      return Math.Abs((Z1 & 0xFFFFFFFFFFFFL) - (Z2 & 0xFFFFFFFFFFFFL)) <= 6;
    }

    internal static bool IsOverlap(long Z)
    {
      // Bit 47 is the end-of-segment marker set in MultiPath.FlattenAdd. Z >> 47 also carries the
      // mpRef bits above it, but only its lowest bit is tested.
      return Globals.Odd(Z >> 47);
    }

    internal static bool IsOverlap(long adjacentZ, long currentZ)
    {
      // Overlap: currentZ is not a segment end, adjacentZ is, their sort words are within 6, and
      // their mpsIdx/mpIdx fields (bit 47 excluded) differ by at most 1.
      return Math.Abs((adjacentZ & 0xFFFF) - (currentZ & 0xFFFF)) <= 6 &&
        Globals.Even(currentZ >> 47) && Globals.Odd(adjacentZ >> 47) &&
        Math.Abs(((adjacentZ >> 16) & 0x7FFFFFFF) - ((currentZ >> 16) & 0x7FFFFFFF)) < 2;
    }

    /* 
    First check that resultPath[0].Z points to a valid Mps in this
    MultiPaths object). 
    For closed paths, get initial adjacent points and add them as
    the first mps1, then proceed with the remainder of the loop.

    Now when parsing flatten-path points:
    While there are more flattened-points
       Add points while they are still adjacent (adding the next flattened-point to
       the end of the current current point sequence while
       flattened-point.Z is adjacent to the last flatten-point. 
       Create an mps of type- Line and push it to the returned mps list.
       Next find the first non-adjacent flattened-point
       Call Mps1.Reconstruct 
       Push mps1.constructResult to the end of the mpsList 
       Move flattened-ptr to the next flattened-point
     
    Construct() will return true if it's able to successfully reconstruct
    the current flattened-point sequence back to the original Mps. In this case
    points in flattenSeq will take on these next properties
       the mpsIdx associated with each current point
       the control points associated with the mps
       the curve type associated with the mps (bezier, arc etc.)
    If Construct() returns false, it's unable to reconstruct a single
    segment from the current flattened-point sequence. This occurs
    when a polygon has been created using clipping operations
    ie there are now more intersected points on the polygon boundary.

    Looping through the flattened-path to create the unflattened multipath,
    the test to continue appending the next Mps to the segments vector is
    a loop test to ensure that the current flatten-path-point's mpsIdx
    has the same value as the first point's mpsIdx.

    Continue looping until we reach the last flattened-path point.

    This function doesn't trim previous intersections.
    */
    public MultiPath Reconstruct(List<IntPoint> flatPath)
    {
      // The index of the last point; -1 means the list is empty.
      int lastIdx = flatPath.Count - 1;
      // This extra object really shouldn't be necessary but some temporary reconstructed
      // segments can later need to be changed to circles or ellipses.
      // Ideally these would be stored separately from the Mps's
      MultiPath result = new MultiPath(null, 0, false);
      MultiPath mp = lastIdx < 0 ? null : GetMultiPath(flatPath[0].Z);

      // Paths with fewer than 7 points are not worth reconstructing, so they are returned as a
      // single line segment.
      if (lastIdx < 0) return result;
      else if (lastIdx < 6) //almost the same as Degenerated
      {
        result.NewMultiPathSegment(CurveType.Line, flatPath);
        result.IsClosed = mp != null && mp.IsClosed;
        return result;
      }

      // Both the first and last points must map into this object. Otherwise their Z values came
      // from elsewhere and segment lookups would be meaningless.
      MultiPath mpLast = GetMultiPath(flatPath[lastIdx].Z);
      if (mp == null || mpLast == null)
        throw new MultiPathException("Reconstruct error: a vertex doesn't belong to this MultiPaths object");
      if (mp.IsClosed != mpLast.IsClosed)
        throw new MultiPathException("Reconstruct error: can't combine open and closed paths");

      List<IntPoint> subPath = new List<IntPoint>();
      result.IsClosed = mp.IsClosed;

      // ignore starting points that no longer exist on segments
      int idx = 0;
      // Skips leading points inserted by clipping that have no adjacent partner. They become a
      // plain line prefix.
      while (idx < lastIdx && 
        !IsAdjacent(flatPath[idx].Z, flatPath[idx + 1].Z) &&
        !IsOverlap(flatPath[idx].Z, flatPath[idx + 1].Z)) idx++;

      if (idx > 0)
      {
        for (int i = 0; i <= idx; i++) subPath.Add(flatPath[i]); //append points
        result.NewMultiPathSegment(CurveType.Line, subPath); //hold off trimming this line (see below)
        subPath.Clear();
      }

      //closed path - try to join with start point
      if (mp.IsClosed && idx == 0)
      {
        //check if next-last point Z is adjacent last point Z
        if (IsOverlap(flatPath[lastIdx].Z, flatPath[0].Z))
          subPath.Add(flatPath[lastIdx]); //append and trim last point
        else if (IsAdjacent(flatPath[0].Z, flatPath[lastIdx].Z)) 
        {
          //check for more adjacent points
          int i = 1;
          // Walks backwards from the end while the points stay adjacent, so a closed path's tail
          // gets joined with its head into one sub path. lastIdx is then shrunk so these
          // points are not processed twice.
          while (i < lastIdx &&
            IsAdjacent(flatPath[lastIdx - i].Z, flatPath[lastIdx - i + 1].Z)) i++;
          //check for overlapping point
          if (IsOverlap(flatPath[lastIdx - i].Z, flatPath[lastIdx - i + 1].Z))
            subPath.Add(flatPath[lastIdx - i]); //append overlap point and trim last point
          //append adjacent points
          for (int j = 1; j <= i; j++) subPath.Add(flatPath[lastIdx - i + j]);
          lastIdx -= i;
        }
      }

      // reconstruct the rest of the path and check for overlaps ...
      while (idx <= lastIdx)
      {
        // gather the remaining flatPath points that are on the same segment 
        // into a sub path
        subPath.Add(flatPath[idx++]);
        // Points are collected while consecutive Zs are adjacent, which means they were produced
        // by the same segment.
        while (idx <= lastIdx && IsAdjacent(flatPath[idx - 1].Z, flatPath[idx].Z))
          subPath.Add(flatPath[idx++]);
        //check for overlaps ...
        if (idx <= lastIdx && IsOverlap(flatPath[idx].Z, flatPath[idx - 1].Z)) 
          subPath.Add(flatPath[idx++]);

        mp = GetMultiPath(subPath[0].Z);
        // Delegates to the single-path reconstruction. subPath must hold points of one segment, or
        // MultiPath.Reconstruct throws.
        MultiPath mpTemp = mp.Reconstruct(subPath);

        //join to previous result
        for (int i = 0; i < mpTemp.Count; i++)
        {
          MultiPathSegment mps;
          // Consecutive line pieces are merged into the previous line segment rather than creating
          // a new one. The first piece always starts a new segment.
          if (i > 0 && mpTemp[i].curvetype == CurveType.Line &&
            result[result.Count - 1].curvetype == CurveType.Line)
            mps = result[result.Count - 1];
          else 
            mps = result.NewMultiPathSegment(mpTemp[i].curvetype, null);

          mpTemp[i].AppendTo(mps);
        }
        if (idx > lastIdx) break;
        subPath.Clear();
        // The segment's end point is kept as the start of the next sub path, so the reconstructed
        // segments stay contiguous.
        subPath.Add(flatPath[idx - 1]);

        //if advanced only because of an overlap ...                
        if (IsOverlap(flatPath[idx - 1].Z, flatPath[idx].Z)) continue;

        //otherwise we need to add the next line segment 
        while (idx < lastIdx  && 
          !IsAdjacent(flatPath[idx - 1].Z, flatPath[idx].Z) && 
          !IsOverlap(flatPath[idx - 1].Z, flatPath[idx].Z))
          subPath.Add(flatPath[idx++]);
        // The final point is always appended, so the last line reaches the path end. This also
        // advances idx past lastIdx, which ends the loop.
        if (idx == lastIdx) subPath.Add(flatPath[idx++]);
        result.NewMultiPathSegment(CurveType.Line, subPath);
        subPath.Clear();
        subPath.Add(flatPath[idx - 1]);
      }
      return result;
    }

    /////////////////////////////////////////////////////////////////////
    // Svg support
    /////////////////////////////////////////////////////////////////////

    public string ToSvgString()
    {
      string result = "";
      foreach (MultiPath mp in MultiPathList)
      {
        if (!mp.IsValid()) continue;
        IntPoint pt = mp[0][0];
        result +=
          string.Format("<path refID=\"{0}\" d=\"M {1},{2}", mp.RefID, pt.X, pt.Y);

        CurveType lastCt = CurveType.Unknown;
        foreach (MultiPathSegment mps in mp)
        {
          if (lastCt != mps.curvetype)
          {
            switch (mps.curvetype)
            {
              case CurveType.Line: result += " L"; break;
              case CurveType.Arc: result += " A"; break;
              case CurveType.CubicBezier: result += " C"; break;
              case CurveType.QuadBezier: result += " Q"; break;
            }
            lastCt = mps.curvetype;
          }
          // Index 0 is skipped because it repeats the previous segment's end point, or the initial
          // M coordinate for the first segment.
          for (int i = 1; i < mps.Count; i++)
            result += string.Format(" {0},{1}", mps[i].X, mps[i].Y);
        }
        // The 'Z' closing command is written only for closed paths. The attribute quote and tag
        // are closed in both cases.
        result += mp.IsClosed ? " Z\"/>\r\n" : "\"/>\r\n";
      }// for
      return result;
    }

    private int NextAlpha(string text, int startingAt = 0)
    {
      int len = text.Length;
      while (startingAt < len &&
        (text[startingAt] < 'A' || text[startingAt] > 'Z'))
        startingAt++;
      return startingAt;
    }

    private void AddStringToPath(string text, List<IntPoint> path)
    {
      string[] nums = text.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
      // An odd trailing number is ignored. Parsing stops at the first pair that is not an integer.
      int cpItems = nums.Length / 2;
      for (int i = 0; i < cpItems; i++)
      {
        int x, y;
        if (!int.TryParse(nums[i * 2], out x) ||
            !int.TryParse(nums[i * 2 + 1], out y)) return;
        path.Add(new IntPoint(x, y, 0));
      }
    }

    public void FromSvgString(string svgText)
    {
      string[] svgLines = svgText.Split(
        new string[] { "\r\n", "\n" },
        StringSplitOptions.RemoveEmptyEntries);

      foreach (string line in svgLines)
      {
        //parse path header
        int pathIdx = line.IndexOf("<path refID=\"");
        if (pathIdx < 0) continue;
        int quoteIdx = line.IndexOf("\"", pathIdx + 13);
        // pathIdx + 13 is the position just after the 13-character text `<path refID="`.
        if (quoteIdx <= pathIdx + 13) continue;
        String refStr = line.Substring(pathIdx + 13, quoteIdx - pathIdx - 13);
        int refVal;
        if (!int.TryParse(refStr, out refVal)) continue;

        //parse path  coords  
        pathIdx = line.IndexOf("d=\"", pathIdx + 14);
        if (pathIdx < 0) continue;
        quoteIdx = line.IndexOf("\"", pathIdx + 3);
        if (quoteIdx < 0) continue;
        string pathCoords = line.Substring(pathIdx + 3, quoteIdx - pathIdx - 3);

        int M_Idx = pathCoords.IndexOf("M");
        if (M_Idx < 0) continue;
        quoteIdx = NextAlpha(pathCoords, M_Idx + 1);
        List<IntPoint> path = new List<IntPoint>();
        //get the starting coordinates
        AddStringToPath(pathCoords.Substring(M_Idx + 1, quoteIdx - M_Idx - 1), path);
        // A path must start with exactly one M coordinate pair; otherwise the line is skipped.
        if (path.Count != 1) continue;

        pathCoords = pathCoords.Substring(quoteIdx);
        MultiPath mp = NewMultiPath(0);
        mp.RefID = (ushort)refVal;
        IntPoint lastCoord = path[0];
        while (pathCoords.Length > 0)
        {
          path.Clear();
          path.Add(lastCoord);
          char type = pathCoords[0];
          pathCoords = pathCoords.Substring(1);
          AddStringToPath(pathCoords, path);
          int ptCount = path.Count;
          // The last coordinate read becomes the start point of the next command's segment.
          lastCoord = path[path.Count - 1];
          switch (type)
          {
            case 'L': if (mp == null) mp = NewMultiPath(0); mp.NewMultiPathSegment(CurveType.Line, path); break;
            case 'A':
              if (mp == null) mp = NewMultiPath(0);
              // Each arc takes two new points (mid and end) after the shared start point. ptCount
              // includes that start point, so ptCount / 2 rounds the leftover away.
              for (int j = 0; j < ptCount / 2; j++)
              {
                mp.NewMultiPathSegment(CurveType.Arc, path);
                // Removing two points leaves the last end point at index 0, where it serves as the
                // start of the next arc. Cubic curves remove 3 points for the same reason.
                path.RemoveRange(0, 2);
              }
              break;
            case 'C':
              if (mp == null) mp = NewMultiPath(0);
              for (int j = 0; j < ptCount / 3; j++)
              {
                mp.NewMultiPathSegment(CurveType.CubicBezier, path);
                path.RemoveRange(0, 3);
              }
              break;
            case 'Q':
              if (mp == null) mp = NewMultiPath(0);
              for (int j = 0; j < ptCount / 2; j++)
              {
                mp.NewMultiPathSegment(CurveType.QuadBezier, path);
                path.RemoveRange(0, 2);
              }
              break;
            // mp is set to null so that any command after Z starts a new MultiPath.
            case 'Z': mp.IsClosed = true; mp = null; break;
            default: return;
          }//switch
          pathCoords = pathCoords.Substring(NextAlpha(pathCoords));
        }//while
      }//foreach
    }//FromSvgString
  }

  /// <summary>
  /// A MultiPath is a collection of contiguous MultiPathSegment
  /// </summary>
  public class MultiPath
  {
    public MultiPaths owner;
    public ushort index;
    public ushort RefID;

    public MultiPath(MultiPaths owner, ushort refID, bool isClosed)
    {
      this.owner = owner;
      // The index is the position this path will take in the owner's list, and it is encoded into
      // every flattened Z. Paths without an owner use 0.
      this.index = owner == null ? (ushort)0 : (ushort)owner.Count;
      this.RefID = refID;
      this.precision = owner != null ? owner.Precision : MultiPaths.DefaultPrecision;
      this.IsClosed = isClosed;
    }

    private List<MultiPathSegment> segments = new List<MultiPathSegment>();
    private List<IntPoint> flatPath = new List<IntPoint>();
    private double precision;
    private int currFlatIdx;
    private MultiPathSegment currMps;
    bool isClosed;

    public MultiPathSegment this[int i] { get { return segments[i]; } }
    public IEnumerator GetEnumerator()
    {
      foreach (MultiPathSegment mps in segments)
        yield return mps;
    }
    public int Count { get { return segments.Count; } }

    /// <summary>
    /// Prevalidation (for curves): before adding
    /// 1. (owned by caller) All property values of the mps are set
    /// 2. For lines, there's only one point, the starting/ending (static) point.
    /// 3. Arcs: there are only three points, the start,end and mid (static) points
    ///    There's no restriction on the range between start and end angles
    ///     Also note that arcs must span at-most 180 degrees.
    /// 4. For curves - the start point can also be found in owner->path.back();
    ///    but it will be replaced if it's *not* the same as the first point in path.
    /// </summary>
    public  MultiPathSegment NewMultiPathSegment(CurveType curveType, List<IntPoint> path)
    {
      // Segments share end points with their neighbours, so a new segment must never follow an
      // incomplete one.
      if( Count > 0 && !segments[Count-1].IsValid())
        throw new MultiPathException("MultiPath Error: Appending to an invalid MultiPath.");

      MultiPathSegment mps;
      UInt16 mpsIdx = (UInt16) segments.Count;
      switch (curveType) {
      case CurveType.Arc: mps = new MpsArc(this, mpsIdx); break;
      case CurveType.Line: mps = new MpsLine(this, mpsIdx); break;
      case CurveType.CubicBezier: mps = new MpsCBezier(this, mpsIdx); break;
			case CurveType.QuadBezier: mps = new MpsQBezier(this, mpsIdx); break;
			default: return null;
      }
      if (path != null)
        for (int i = 0; i < Math.Min(path.Count, mps.maxCtrlPts); i++) mps.Add(path[i]);
      segments.Add(mps);
      return mps;
    }

    public void Clear() { segments.Clear(); }
    public void RemoveLast()
    {
      if (Count > 0) segments.RemoveAt(Count - 1);
    }

    public bool IsValid()
    {
      int len = Count;
      if (len == 0) return false;
      return segments[len - 1].IsValid();
    }

    public bool IsClosed { get => isClosed; set => isClosed = value; } 

    //////////////////////////////////////////////////////////////////////////////
    // Flattening and Reconstruction sections
    //////////////////////////////////////////////////////////////////////////////

    private static IntPoint StripTop48Bits(IntPoint ip)
    {
      IntPoint result = ip;
      // Keeps only the sort word, so a segment's Reconstruct can tell these end points apart from
      // its own control points; those have Z == 0.
      result.Z = ip.Z & 0xFFFF; //Strip mpRef, mpIdx and mpsIdx
      return result;
    }

    /// <summary>
    /// This function checks, with decreasing rigour, for
    /// 1. any degenerated segments
    /// 2. that all points belong to this Mps
    /// 3. that path[0] and path.back() are on the same Mps segment
    /// 4. mp.ShallowIsReconstructable
    /// </summary>
    public MultiPath Reconstruct(List<IntPoint> flatPath)
    {
      MultiPath result = new MultiPath(null, 0, false);
			int lastIdx = flatPath.Count - 1;
			// With fewer than 5 points there is nothing a curve can be rebuilt from, and any
			// non-empty input becomes a line.
			if (lastIdx < 4)
      {
        if (lastIdx > 0) result.NewMultiPathSegment(CurveType.Line, flatPath);
				return result;
      }

			if (IsClosed)
				AddClosingLineSeg();

			// Indexes 1 and len-1 are read instead of the ends, since the end points may be clip
			// intersections whose Z came from a neighbouring segment.
			int startId = (UInt16)(flatPath[1].Z >> 16);
      int endId = (UInt16)(flatPath[lastIdx - 1].Z >> 16);
      //probably superfluous ...
      if (startId != endId) throw new MultiPathException("Reconstruct error: mixing segments");

      MultiPathSegment mps = segments[startId];
			if (IsClosed)
				RemoveClosingLineSeg();
      if (mps.curvetype == CurveType.Line)
      {
        result.NewMultiPathSegment(CurveType.Line, flatPath);
        return result;
      }

      //order start,end,mid
      bool isReversed = ((short)flatPath[1].Z > (short)flatPath[2].Z);
      if (isReversed) flatPath.Reverse();

      flatPath[0] = StripTop48Bits(flatPath[0]);
      flatPath[lastIdx] = StripTop48Bits(flatPath[lastIdx]);
      if (!mps.Reconstruct(flatPath[0], flatPath[lastIdx], result))
      {
        if (isReversed) flatPath.Reverse();
        result.NewMultiPathSegment(CurveType.Line, flatPath);
        return result;
      }

      //with *curves*, the only reason we can get here is if we've distorted an
      //existing *curve* by a clipping operation - sometimes so much
      //that it is reconstructed into more points than the original segment contained.
      int ptCount = 0;
      foreach(MultiPathSegment mps1 in result) 
      { 
        ptCount += mps1.Count;
        if (isReversed) mps1.Reverse();
      }
      if (isReversed) result.segments.Reverse();

      // Reconstruction gave more points than the input had, so the plain polyline is used instead.
      if (ptCount > flatPath.Count)
      {
        result.Clear();
        if (isReversed) flatPath.Reverse();
        result.NewMultiPathSegment(CurveType.Line, flatPath);
      }
      return result;
		}

    internal void FlattenAdd(MultiPathSegment mps, IntPoint ip)
    {
      if (currFlatIdx < 0) currMps = mps;
      else if (mps != currMps)
      {
        if (currMps != null)
        {
          IntPoint ip1 = flatPath[currFlatIdx];
          // Bit 47 marks the last flattened point of the previous segment. IsOverlap and
          // ClipCallback rely on this marker.
          ip1.Z |= 1L << 47; //mark end of an Mps path
          flatPath[currFlatIdx] = ip1;		//commit changes
        }
        currMps = mps;
        // A new segment's first point equals the previous segment's last point, so the duplicate
        // is not stored again. flattenOffset points back at the shared point instead.
        if (ip == flatPath[currFlatIdx])	//two adjacent points at Mps junction
        {
          mps.flattenOffset = flatPath.Count * 2-2; //2-to-1 mapping of path2 to flatPath
          return;
        }
        else
          mps.flattenOffset = flatPath.Count * 2;
      }
      else if (ip == flatPath[currFlatIdx]) return;

      // The sort field is the flat index times 2, so clip-inserted points can take the odd values
      // in between.
      ip.Z = MultiPaths.MakeZ(this.RefID, this.index, mps.index, (UInt16)(flatPath.Count * 2));
      flatPath.Add(ip);
      currFlatIdx++;
    }

		private void AddClosingLineSeg()
		{
			// closing line segment from last to first point
			if (IsValid())
      {
				IntPoint firstPt = segments[0][0];
        MultiPathSegment lastSeg = segments[Count - 1];
        IntPoint lastPt = lastSeg[lastSeg.Count - 1];
        // Added even where lastPt == firstPt (a one point line that flattens to nothing), so that
        // RemoveClosingLineSeg always takes away this segment and never a path's own.
        List<IntPoint> path = new List<IntPoint>(2);
        path.Add(lastPt);
        path.Add(firstPt);
        NewMultiPathSegment(CurveType.Line, path);
			}
		}

		private void RemoveClosingLineSeg()
		{
      // Only the last segment is removed, and only when more than one segment exists.
      if (Count > 1 && IsValid()) RemoveLast();
    }

		public List<IntPoint> Flatten()
    {
			currFlatIdx = -1;
      flatPath.Clear();

			// A temporary closing line is appended so the closing edge is flattened with its own
			// segment index. It is removed again afterwards.
			if (IsClosed)
				AddClosingLineSeg();

			foreach (MultiPathSegment mps in segments) mps.Flatten();

			if (IsClosed)
				RemoveClosingLineSeg();

			return flatPath;
		}
	}

	/// <summary>
	/// A MultiPathSegment is a required base class to the four
	/// segment classes - Line, Arc, Cubic and Quadratic Bezier
	/// </summary>
  public abstract class MultiPathSegment
	{
    public CurveType curvetype;
    public MultiPath owner; //owner could be null if owner is not a list
                            // indeed Mps are often used in temporary lists
                            // in MultiPath.Reconstruct()
    public UInt16 index;
    internal int flattenOffset;
    protected List<IntPoint> ctrls = new List<IntPoint>();
    internal int maxCtrlPts; //0=Unknown

    public MultiPathSegment(MultiPath owner, UInt16 index)
    {
      if(owner == null) throw new MultiPathException("MultiPathSegments must have an owner.");
      this.owner = owner;
      this.index = index;
    }

    public int Count { get { return ctrls.Count; } }
    public IntPoint this[int i] { get { return ctrls[i]; } }
    public IEnumerator GetEnumerator()
    {
      foreach (IntPoint ip in ctrls)
        yield return ip;
    }
    internal virtual void Flatten() 
    {
      // Only the last segment may be incomplete. An invalid segment anywhere earlier throws.
      if (index < owner.Count - 1)
        throw new MultiPathException("Flatten Error: undefined segment");
    }
    internal virtual bool IsValid() { return Count == maxCtrlPts; }
    internal void Reverse() { ctrls.Reverse(); }
    protected double GetPrecision() {
      return owner.owner != null ? owner.owner.Precision :
        MultiPaths.DefaultPrecision;
    }

    public bool RemoveLast()
    {
      int len = Count;
      if (len == 0) return false;
      ctrls.RemoveAt(len - 1);
      return true;
    }

    /// <summary>
    /// Similar to the MultiPath version - caller is responsible
    /// for prevalidation of the added point
    /// </summary>
    public bool Add(IntPoint ip)
    {
      if (Count == 0)
      {
        if (index > 0)
        {
          IntPoint pp = GetPrevPt();
          // For a non-first segment, the first stored point is the previous segment's end, unless
          // the caller already passed that point.
          if (pp != ip) ctrls.Add(pp);
        }
      } else
      {
        if (Count == maxCtrlPts) return false; //invalidate prior
        if (ip == ctrls[Count - 1]) return false;
      }
      ctrls.Add(ip);
      return true;
    }

    public void Move(int index, IntPoint newPt)
    {
      // Moving a shared end point also moves the matching point in the neighbouring segment,
      // keeping the path contiguous.
      if (index == 0 && this.index > 0)
      {
        MultiPathSegment prevMps = owner[this.index - 1];
        prevMps.ctrls[prevMps.Count - 1] = newPt;
      }
      else if (IsValid() && index == Count - 1 && this.index < owner.Count - 1)
      {
        MultiPathSegment nextMps = owner[this.index + 1];
        nextMps.ctrls[0] = newPt;
      }
      ctrls[index] = newPt;
    }

    public void AppendTo(MultiPathSegment mps)
    {
      foreach (IntPoint pt in ctrls) mps.ctrls.Add(pt);
    }

    protected IntPoint GetPrevPt()
    {
      if (index == 0 || owner == null)
        throw new MultiPathException("Error: no previous control point found");
      MultiPathSegment prevSeg = owner[index - 1];
      return prevSeg[prevSeg.Count - 1];
    }

    internal virtual bool Reconstruct(IntPoint startPt, IntPoint endPt, MultiPath mp) { return false; }
  }//MultiPathSegment

	public class MpsLine : MultiPathSegment
	{
    public MpsLine(MultiPath owner, UInt16 index) : base(owner, index)
    {
      curvetype = CurveType.Line;
      maxCtrlPts = 0x7FFF;
    }
    internal override bool IsValid() { return Count > 0; }
    internal override void Flatten()
		{
      if (!IsValid()) { base.Flatten(); return; }
      for (int i = 0; i < Count; i++) owner.FlattenAdd(this, ctrls[i]);
    }
	}; //MpsLine

	public class MpsArc : MultiPathSegment
	{
		public DoublePoint origin; 
		public bool isClockwise;
		public double radius = 0;
    
    public MpsArc(MultiPath owner, UInt16 index) : base(owner, index)
    {
      curvetype = CurveType.Arc;
      maxCtrlPts = 3;
    }
    internal override bool IsValid() { return Count == 3; }

    internal override void Flatten()
    {
			if( !IsValid() ) { base.Flatten(); return; }
      if (ctrls[0] == ctrls[2]) return;
      DoublePoint startPt = new DoublePoint(ctrls[0]);
      DoublePoint midPt = new DoublePoint(ctrls[1]);
      DoublePoint endPt = new DoublePoint(ctrls[2]);
      // Collinear or coincident points cannot define a circle, so only the two end points are
      // flattened.
      if (!Globals.CircleFrom3Points(startPt, midPt, endPt, out this.origin, out this.radius))
      {
        owner.FlattenAdd(this, ctrls[0]);
        owner.FlattenAdd(this, ctrls[2]);
      } else
      {
        isClockwise = Globals.RightTurning(startPt, midPt, endPt);
        double angle1 = Globals.GetAngle(origin, startPt);
        double angle2 = Globals.GetAngle(origin, endPt);
        double arcFrac = Math.Abs(angle2 - angle1) / (2 * Math.PI);
        // If the direction disagrees with the angle order, the arc covers the complementary
        // fraction.
        if (isClockwise == angle2 >= angle1) arcFrac = 1 - arcFrac;
        // The step count comes from the chord error limit. Example: radius 100 with precision 0.5
        // gives acos(0.995)≈0.1, so π/0.1≈31, plus 1 is 32 steps per full circle.
        int steps = (int)Globals.Round(Math.PI / Math.Acos(1 - GetPrecision() / radius)) + 1;
        if (steps < 2) steps = 2;
        double sinA, cosA;
        double delta = arcFrac * 2 * Math.PI / steps;
        if (!isClockwise) delta = -delta;
        Globals.SinCos(delta, out sinA, out cosA);

        double nx = startPt.X - origin.X;
        double ny = startPt.Y - origin.Y;
        for (int i = 0; i < steps; ++i)
        {
          this.owner.FlattenAdd(this, new IntPoint(
            Globals.Round(origin.X + nx),
            Globals.Round(origin.Y + ny), 0));
          double nx2 = nx;
          // Each step rotates the radius vector by delta, which avoids calling sin and cos for
          // every point.
          nx = nx * cosA - sinA * ny;
          ny = nx2 * sinA + ny * cosA;
        }
        this.owner.FlattenAdd(this, ctrls[2]);
      }
    }
    
		internal override bool Reconstruct(IntPoint startPt, IntPoint endPt, MultiPath mp)
    {
      List<IntPoint> path = new List<IntPoint>();
      if (!IsValid() || radius == 0)
      {
        path.Add(startPt);
        path.Add(endPt);
        mp.NewMultiPathSegment(CurveType.Line, path);
        return false;
      }

      // A zero Z marks an end point that is the segment's own original start or end, so the exact
      // control point is used.
      if (startPt.Z == 0) startPt = ctrls[0];
      if (endPt.Z == 0) endPt = ctrls[2];
      path.Add(startPt);
      double angle1 = Globals.GetAngle(origin, new DoublePoint(startPt));
      double angle2 = Globals.GetAngle(origin, new DoublePoint(endPt));
      double midAngle = Globals.GetMidAngle(angle1, angle2, isClockwise);
      DoublePoint dp = Globals.GetPointFromOrigin(origin, radius, midAngle);
      path.Add(new IntPoint(dp));
			path.Add(endPt);
			mp.NewMultiPathSegment(CurveType.Arc, path);
			return true;
    }
	}; //MpsArc

  /// <summary>
  /// The Bezier segments' shared flattening and reconstruction; the curve's degree is Count - 1.
  /// </summary>
  public abstract class MpsBezier : MultiPathSegment
  {
    // The curve parameter of each point that Flatten handed to FlattenAdd, in order.
    private List<double> flatT = new List<double>();

    public MpsBezier(MultiPath owner, UInt16 index) : base(owner, index) { }

    // de Casteljau's algorithm with t0 in its first levels and t1 in the rest (the curve's
    // blossom): t0Levels == Count - 1 gives the point at t0, and t0Levels from Count - 2 down
    // to 1 give the inner control points of the piece of the curve from t0 to t1.
    private DoublePoint Blossom(double t0, double t1, int t0Levels)
    {
      DoublePoint[] pts = new DoublePoint[Count];
      for (int i = 0; i < Count; i++) pts[i] = new DoublePoint(ctrls[i]);
      for (int level = 0; level < Count - 1; level++)
      {
        double t = level < t0Levels ? t0 : t1;
        for (int i = 0; i < Count - 1 - level; i++)
          pts[i] = new DoublePoint(pts[i].X + (pts[i + 1].X - pts[i].X) * t,
            pts[i].Y + (pts[i + 1].Y - pts[i].Y) * t);
      }
      return pts[0];
    }

    internal override void Flatten()
    {
      if (!IsValid()) { base.Flatten(); return; }
      // A chord over a parameter step h strays at most h*h/8 times the largest second derivative
      // from the curve, and that is at most n(n-1) times the largest second difference of the
      // control points.
      int n = Count - 1;
      double maxDiff = 0;
      for (int i = 0; i + 2 <= n; i++)
      {
        double dx = ctrls[i].X - 2.0 * ctrls[i + 1].X + ctrls[i + 2].X;
        double dy = ctrls[i].Y - 2.0 * ctrls[i + 1].Y + ctrls[i + 2].Y;
        maxDiff = Math.Max(maxDiff, Math.Sqrt(dx * dx + dy * dy));
      }
      int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(n * (n - 1) * maxDiff / (8 * GetPrecision()))));

      flatT.Clear();
      IntPoint lastPt = ctrls[0];
      for (int i = 0; i <= steps; i++)
      {
        double t = (double)i / steps;
        IntPoint ip = i == steps ? ctrls[n] : new IntPoint(Blossom(t, 0, n));
        // FlattenAdd skips a point equal to the one before, so flatT does too. The end point
        // takes t = 1 from the point it repeats.
        if (i > 0 && ip == lastPt)
        {
          if (i == steps) flatT[flatT.Count - 1] = 1;
          continue;
        }
        flatT.Add(t);
        owner.FlattenAdd(this, ip);
        lastPt = ip;
      }
    }

    // The sort word of this segment's k-th flattened point is flattenOffset + 2k. A point that a
    // clip inserted takes the odd value between its neighbours' and lies on the chord between them.
    private double GetT(IntPoint pt)
    {
      double k = Math.Min((UInt16)(pt.Z - flattenOffset) / 2.0, flatT.Count - 1);
      int i = (int)k;
      if (i == k) return flatT[i];
      DoublePoint a = Blossom(flatT[i], 0, Count - 1), b = Blossom(flatT[i + 1], 0, Count - 1);
      double dx = b.X - a.X, dy = b.Y - a.Y;
      double u = ((pt.X - a.X) * dx + (pt.Y - a.Y) * dy) / (dx * dx + dy * dy);
      return flatT[i] + Math.Max(0, Math.Min(1, u)) * (flatT[i + 1] - flatT[i]);
    }

    internal override bool Reconstruct(IntPoint startPt, IntPoint endPt, MultiPath mp)
    {
      List<IntPoint> path = new List<IntPoint>();
      if (!IsValid() || flatT.Count == 0)
      {
        path.Add(startPt);
        path.Add(endPt);
        mp.NewMultiPathSegment(CurveType.Line, path);
        return false;
      }

      double t0 = GetT(startPt), t1 = GetT(endPt);
      path.Add(startPt);
      for (int i = Count - 2; i > 0; i--) path.Add(new IntPoint(Blossom(t0, t1, i)));
      path.Add(endPt);
      // Rounding can merge the points of a tiny piece, which Add then drops.
      if (mp.NewMultiPathSegment(curvetype, path).IsValid()) return true;
      mp.RemoveLast();
      return false;
    }
  }; //MpsBezier

  public class MpsCBezier : MpsBezier
  {
    public MpsCBezier(MultiPath owner, UInt16 index) : base(owner, index)
    {
      curvetype = CurveType.CubicBezier;
      maxCtrlPts = 4;
    }
  }; //MpsCBezier

  public class MpsQBezier : MpsBezier
  {
    public MpsQBezier(MultiPath owner, UInt16 index) : base(owner, index)
    {
      curvetype = CurveType.QuadBezier;
      maxCtrlPts = 3;
    }
  }; //MpsQBezier
}
