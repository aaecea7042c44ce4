using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimMapRoutes
{
  /// <summary>
  ///   The biome borders are already in the map texture: a pixel differs from its neighbour
  ///   exactly where two biomes meet. Trace them once and redraw them as vectors instead of
  ///   recolouring the map, so the world loses none of its character.
  /// </summary>
  internal static class BiomeBorders
  {
    private static readonly FieldInfo HasGeneratedField =
      AccessTools.Field(typeof(Minimap), "m_hasGenerated");
    private static readonly FieldInfo HeightTextureField =
      AccessTools.Field(typeof(Minimap), "m_heightTexture");
    private static readonly FieldInfo ExploredField =
      AccessTools.Field(typeof(Minimap), "m_explored");
    private static readonly FieldInfo ExploredOthersField =
      AccessTools.Field(typeof(Minimap), "m_exploredOthers");

    /// <summary>Smoothing kernel radius and how often the averaging is applied.</summary>
    private const int SmoothRadius = 2;
    private const int SmoothPasses = 2;

    /// <summary>How far a dropped point may lie from the straight segment that replaces it, in pixels.</summary>
    private const float Tolerance = 0.4f;

    /// <summary>Chains of this many corners or fewer are not drawn.</summary>
    private const int MinEdges = 4;

    /// <summary>How far below the water level a cell that is not white still counts as land.</summary>
    private const float ShallowDepth = 3f;

    /// <summary>Chains of boundary corners, in world coordinates.</summary>
    internal static readonly List<List<Vector3>> Lines = new List<List<Vector3>>();

    private static Minimap _owner;
    private static bool _broken;
    private static BitArray _explored;
    private static BitArray _exploredOthers;
    private static int _size;
    private static float _pixelSize;

    /// <summary>(Re)trace the borders when a new map has been generated; true when they exist.</summary>
    internal static bool Refresh(Minimap minimap)
    {
      // Once the fields are found missing, the lookup is never retried.
      if (_broken)
      {
        return false;
      }
      // Tracing happens once per Minimap instance; a new instance is traced again.
      if (_owner == minimap)
      {
        return true;
      }

      // The map is generated once, early on; a minimap that has not built it yet is not an error.
      var generated = HasGeneratedField?.GetValue(minimap) as bool?;
      if (generated != true)
      {
        return false;
      }

      var heights = HeightTextureField?.GetValue(minimap) as Texture2D;
      _explored = ExploredField?.GetValue(minimap) as BitArray;
      _exploredOthers = ExploredOthersField?.GetValue(minimap) as BitArray;
      // _exploredOthers may be missing; IsExplored checks it for null.
      if (minimap.m_mapTexture == null || heights == null || _explored == null)
      {
        // A game update moved the fields; keep the map as it is rather than guessing.
        _broken = true;
        Plugin.Log.LogError("Biome borders disabled: the map textures were not found in this game version");
        return false;
      }

      // Set before Trace, which reads them through ToWorld.
      _owner = minimap;
      _size = minimap.m_mapTexture.width;
      _pixelSize = minimap.m_pixelSize;
      Trace(minimap.m_mapTexture.GetPixels32(), heights);
      return true;
    }

    /// <summary>The border echoes biomes, so it follows exploration just like the map does.</summary>
    internal static bool IsExplored(Vector3 world)
    {
      // Needs a Refresh that returned true; until then _explored is null.
      var half = _size / 2;
      var x = Mathf.FloorToInt(world.x / _pixelSize + half);
      var z = Mathf.FloorToInt(world.z / _pixelSize + half);
      if (x < 0 || z < 0 || x >= _size || z >= _size)
      {
        return false;
      }
      var i = z * _size + x;
      return _explored[i] || (_exploredOthers != null && _exploredOthers[i]);
    }

    /// <summary>
    ///   Find every boundary edge between two different colours (land only), chain the edges that
    ///   meet end to end, smooth them and drop the corners a straight line can stand in for.
    /// </summary>
    private static void Trace(Color32[] colors, Texture2D heights)
    {
      // Cleared first so a retrace replaces the old lines instead of adding to them.
      Lines.Clear();
      var n = _size;
      // 30 is used when no ZoneSystem exists.
      var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

      // Corners are addressed by the index of their east-north cell.
      var stride = n + 1;
      var links = new Dictionary<int, List<int>>();
      var borderEdges = 0;
      for (var z = 0; z < n; z++)
      {
        for (var x = 0; x < n; x++)
        {
          var index = z * n + x;
          if (x + 1 < n && Differs(colors, heights, water, index, x, z, index + 1, x + 1, z))
          {
            Link(links, z * stride + x + 1, (z + 1) * stride + x + 1);
            borderEdges++;
          }
          if (z + 1 < n && Differs(colors, heights, water, index, x, z, index + n, x, z + 1))
          {
            Link(links, (z + 1) * stride + x, (z + 1) * stride + x + 1);
            borderEdges++;
          }
        }
      }

      var used = new HashSet<long>();
      var drawn = 0;
      foreach (var pass in new[] { false, true }) // chains from ends and junctions first, then rings
      {
        foreach (var corner in links)
        {
          // A corner with exactly two links lies inside a chain, and starting there would split
          // the chain in two. The first pass starts only at ends and junctions, so the second pass
          // finds only rings, where any corner will do.
          if (!pass && corner.Value.Count == 2)
          {
            continue;
          }
          foreach (var next in corner.Value)
          {
            // Every walked edge goes into used, so each edge ends up in exactly one chain, even
            // one too short to draw.
            if (used.Contains(Key(corner.Key, next)))
            {
              continue;
            }
            var corners = Walk(links, used, corner.Key, next);
            // The closing corner counts too: a ring round a single cell has 4 edges and 5 corners,
            // so it is drawn.
            if (corners.Count <= MinEdges)
            {
              continue;
            }
            // Thin runs before ToWorld so Tolerance stays in pixels.
            var line = ToWorld(Thin(Smooth(corners, stride)));
            drawn += line.Count;
            Lines.Add(line);
          }
        }
      }

      Plugin.Log.LogInfo($"Biome borders: {borderEdges} border edges on land, {Lines.Count} lines, {drawn} points");
    }

    /// <summary>A border is two adjacent land cells the texture colours differently.</summary>
    private static bool Differs(Color32[] colors, Texture2D heights, float water,
      int a, int ax, int ay, int b, int bx, int by)
    {
      var ca = colors[a];
      var cb = colors[b];
      if (ca.r == cb.r && ca.g == cb.g && ca.b == cb.b)
      {
        return false;
      }
      // Heights are read at the cells' own map coordinates, so the height texture is indexed as if
      // it had the map texture's size.
      return IsLand(ca, heights.GetPixel(ax, ay).r, water) && IsLand(cb, heights.GetPixel(bx, by).r, water);
    }

    /// <summary>
    ///   White cells count as land from the water level up, all other colours from a little
    ///   below it.
    /// </summary>
    private static bool IsLand(Color32 color, float height, float water)
    {
      var white = UnityEngine.Mathf.Approximately(color.r, 255) &&
                  UnityEngine.Mathf.Approximately(color.g, 255) &&
                  UnityEngine.Mathf.Approximately(color.b, 255);
      // With water at 30, a white cell is land from 30 up and any other colour from 27 up.
      return height >= (white ? water : water - ShallowDepth);
    }

    private static void Link(Dictionary<int, List<int>> links, int a, int b)
    {
      // Stored both ways, so a corner's list length is its number of border edges: 1 at a dead
      // end, 2 inside a chain, 3 or 4 at a junction.
      Add(links, a, b);
      Add(links, b, a);
    }

    private static void Add(Dictionary<int, List<int>> links, int from, int to)
    {
      List<int> ends;
      if (!links.TryGetValue(from, out ends))
      {
        ends = new List<int>(2);
        links[from] = ends;
      }
      ends.Add(to);
    }

    private static long Key(int a, int b)
    {
      // Orders the pair so both directions give the same key; the cast to uint keeps a negative b
      // from filling the high half.
      return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    }

    /// <summary>Follow links from a corner until the ring returns or the chain stops.</summary>
    private static List<int> Walk(Dictionary<int, List<int>> links, HashSet<long> used, int start, int next)
    {
      var corners = new List<int> { start };
      int previous = start, current = next;
      used.Add(Key(previous, current));
      while (true)
      {
        corners.Add(current);
        var ends = links[current];
        // Stopping at any corner that is not a plain link makes junctions chain ends. A ring stops
        // on reaching start, so its first and last corners are equal.
        if (ends.Count != 2 || current == start)
        {
          break;
        }
        var step = ends[0] == previous ? ends[1] : ends[0];
        if (!used.Add(Key(current, step)))
        {
          break;
        }
        previous = current;
        current = step;
      }
      return corners;
    }

    /// <summary>Average each corner over a few neighbours so the map's pixels stop showing.</summary>
    private static List<Vector2> Smooth(List<int> corners, int stride)
    {
      var points = corners.ConvertAll(c => new Vector2(c % stride, c / stride));
      var closed = corners[0] == corners[corners.Count - 1];
      var count = closed ? points.Count - 1 : points.Count;

      for (var pass = 0; pass < SmoothPasses; pass++)
      {
        // Averages go into a copy so each pass reads only the previous pass's points.
        var averaged = new List<Vector2>(points);
        // Open chains keep their end points fixed so they still meet at their junctions. Near an
        // end the window is cut short and divided by the points it used.
        for (var i = closed ? 0 : 1; i < (closed ? count : count - 1); i++)
        {
          var sum = Vector2.zero;
          var used = 0;
          for (var k = -SmoothRadius; k <= SmoothRadius; k++)
          {
            var j = i + k;
            if (closed)
            {
              // C# % keeps the sign, so the second add wraps negatives: with count 10, j = -2
              // gives 8.
              j = ((j % count) + count) % count;
            }
            else if (j < 0 || j >= count)
            {
              continue;
            }
            sum += points[j];
            used++;
          }
          averaged[i] = sum / used;
        }
        if (closed)
        {
          // Keeps the repeated closing point equal to the first.
          averaged[count] = averaged[0];
        }
        points = averaged;
      }
      return points;
    }

    /// <summary>
    ///   Drop every point a straight line between two kept points can stand in for. A line's
    ///   rounded corners then barely stick out of the straight segments between its few points.
    /// </summary>
    private static List<Vector2> Thin(List<Vector2> points)
    {
      var keep = new bool[points.Count];
      // Both ends are always kept, so chains still meet at junctions and a ring keeps its shared
      // start.
      keep[0] = true;
      keep[points.Count - 1] = true;
      var pending = new Stack<KeyValuePair<int, int>>();
      pending.Push(new KeyValuePair<int, int>(0, points.Count - 1));

      while (pending.Count > 0)
      {
        var range = pending.Pop();
        var worst = -1;
        // The threshold rises to each larger distance found, so worst ends as the farthest point,
        // and only if that point lies beyond Tolerance.
        var tolerance = Tolerance;
        for (var i = range.Key + 1; i < range.Value; i++)
        {
          var distance = RouteMap.DistanceToSegment(points[i], points[range.Key], points[range.Value]);
          if (distance > tolerance)
          {
            tolerance = distance;
            worst = i;
          }
        }
        if (worst >= 0)
        {
          keep[worst] = true;
          pending.Push(new KeyValuePair<int, int>(range.Key, worst));
          pending.Push(new KeyValuePair<int, int>(worst, range.Value));
        }
      }

      var kept = new List<Vector2>();
      for (var i = 0; i < points.Count; i++)
      {
        if (keep[i])
        {
          kept.Add(points[i]);
        }
      }
      return kept;
    }

    private static List<Vector3> ToWorld(List<Vector2> points)
    {
      var half = _size / 2;
      // The inverse of the mapping in IsExplored: with _size 100 and _pixelSize 2, corner x 60
      // becomes world x 20.
      return points.ConvertAll(p => new Vector3((p.x - half) * _pixelSize, 0f, (p.y - half) * _pixelSize));
    }
  }
}
