/*
 * Reads Bezier spline data from Newtonsoft JSON tokens and turns it into a SplineDefinition.
 * Either constructor parses a points array into BezierPointInfo records through the Parse helpers,
 * which return a default instead of throwing when a key is missing or malformed. The object
 * constructor also reads closeLoop and an origin. ToSpline walks the points in order, shifts each
 * anchor and both control points by the origin, and flips Y. It then hands the marker, UV-name,
 * bone and UV-range data to SplineBezierPoint.Create under the given owner.
 */
using System;
using CodeModel.Blockly.Models.Splines;
using SandboxLib.Cache;
using SandboxLib.Utils;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CodeModel.Blockly.Models
{
  /// <summary>
  /// Holds the parsed spline input; its fields are set once in a constructor and read by ToSpline
  /// and ToJSON.
  /// </summary>
  public class BezierInfo
  {
    public class Vec2
    {
      public float x;
      public float y;

      public Vec2(float x, float y)
      {
        this.x = x;
        this.y = y;
      }
    }

    public class Vec3
    {
      public float x;
      public float y;
      public float z;

      public Vec3(float x, float y, float z)
      {
        this.x = x;
        this.y = y;
        this.z = z;
      }
    }

    /// <summary>
    /// The array-only constructor leaves this false, so a spline built that way is open.
    /// </summary>
    public readonly bool closeLoop;
    /// <summary>
    /// Null only after the array-only constructor. The object constructor always yields a Vec3,
    /// with zeros when origin is absent, because ParseFloat swallows the failure of indexing a null
    /// node.
    /// </summary>
    public readonly Vec3 origin;

    public readonly List<BezierPointInfo> points;
    
    public readonly bool reverseBones;

    public BezierInfo(JArray points)
    {
      this.points = ParsePoints(points);
    }

    public BezierInfo(JObject obj)
    {
      // Unlike the Parse helpers, this explicit bool cast throws when closeLoop is missing or not
      // convertible, so the key is required.
      closeLoop = (bool)obj["closeLoop"];
      origin = ParseVector3(obj, "origin");
      // A missing points key reaches ParsePoints as null, and Select then throws; there is no
      // fallback here.
      points = ParsePoints((JArray)obj["points"]);
      reverseBones = false;
    }

    /// <summary>
    /// Maps each array entry to one BezierPointInfo in the same order, so the list index matches
    /// the entry's position in the JSON. Missing numbers read as 0 and missing booleans as false,
    /// except uvEnabled, which defaults to true.
    /// </summary>
    private List<BezierPointInfo> ParsePoints(JArray pointsList)
    {
      return pointsList.Select(p =>
      {
        return new BezierPointInfo
        {
          x = ParseFloat(p, "x"),
          y = ParseFloat(p, "y"),
          z = ParseFloat(p, "z"),
          cp1X = ParseFloat(p, "cp1X"),
          cp1Y = ParseFloat(p, "cp1Y"),
          cp1Z = ParseFloat(p, "cp1Z"),
          cp2X = ParseFloat(p, "cp2X"),
          cp2Y = ParseFloat(p, "cp2Y"),
          cp2Z = ParseFloat(p, "cp2Z"),
          isSurfacePoint = ParseBool(p, "isSurfacePoint"),
          markerData = ParseStringArray(p, "markerData"),
          uvName = ParseString(p, "uvName"),
          boneName = ParseString(p, "boneName"),
          uvEnabled = ParseBool(p, "uvEnabled", true),
          uvRangesInput = ParseStringArray(p, "uvRangesInput"),
        };
      }).ToList();
    }

    private float ParseFloat(JToken dict, string name)
    {
      try
      {
        // some floats dont get converted because they are null.. oopsie...
        float result;
        // Reads the token as text and parses it with the invariant culture, allowing exponents and
        // thousands separators, so "1,250.5" gives 1250.5.
        if (float.TryParse((string)dict[name], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
          return result;

        return 0;
      }
      catch
      {
        // Reached when dict itself is null or not an object, such as a missing origin node passed
        // on by ParseVector3.
        return 0;
      }
    }

    private bool ParseBool(JToken dict, string name, bool defaultValue = false)
    {
      try
      {
        string result = (string)dict[name];
        if (result == null)
          return defaultValue;

        // Only a case-insensitive "true" gives true. Any other text that is present, such as "1"
        // or "yes", gives false rather than the default.
        return result.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);
      }
      catch
      {
        // Also covers values that cannot be read as a string, such as a nested object or array.
        return defaultValue;
      }
    }

    private string ParseString(JToken dict, string name)
    {
      try
      {
        var result = dict[name];
        if (result == null)
          return null;

        return (string)result;
      }
      catch
      {
        return null;
      }
    }

    private string[] ParseStringArray(JToken dict, string name)
    {
      try
      {
        // A value that is not an array makes this cast throw, which returns null, the same as a
        // missing key.
        var result = (JArray)dict[name];
        if (result == null)
          return null;

        string[] strings = new string[result.Count];
        for (int i = 0; i < result.Count; i++)
          strings[i] = (string)result[i];

        return strings;
      }
      catch
      {
        return null;
      }
    }

    private Vec2 ParseVector2(JToken dict, string name)
    {
      try
      {
        var node = dict[name];
        return new Vec2(ParseFloat(node, "x"), ParseFloat(node, "y"));
      }
      catch
      {
        return new Vec2(0, 0);
      }
    }

    private Vec3 ParseVector3(JToken dict, string name)
    {
      try
      {
        var node = dict[name];
        // Each component falls back to 0 on its own, so {"x":1} gives (1, 0, 0).
        return new Vec3(ParseFloat(node, "x"), ParseFloat(node, "y"), ParseFloat(node, "z"));
      }
      catch
      {
        return new Vec3(0, 0, 0);
      }
    }

    public string ToJSON()
    {
      // Serializes the public fields, with origin as a nested object and the points as an array of
      // records.
      return JsonConvert.SerializeObject(this);
    }

    public SplineDefinition ToSpline(IGCFreeOwner owner)
    {
      var spline = new List<SplinePoint>();
      // Covers the array-only constructor, which leaves origin null.
      var origin = this.origin ?? new Vec3(0, 0, 0);

      for (int i = 0; i < points.Count; i++)
      {
        BezierPointInfo point = points[i];

        // Y is negated after the origin is subtracted: y 10 with origin y 4 becomes -6.
        const int YDIR = -1;

        var p1 = new Vector3(point.x - origin.x, (point.y - origin.y) * YDIR, point.z - origin.z);
        var cp1 = new Vector3(point.cp1X - origin.x, (point.cp1Y - origin.y) * YDIR, point.cp1Z - origin.z);
        var cp2 = new Vector3(point.cp2X - origin.x, (point.cp2Y - origin.y) * YDIR, point.cp2Z - origin.z);
        // A blank uvName becomes an empty array instead of a one-element array.
        var uvNameArray = string.IsNullOrWhiteSpace(point.uvName) ? new string[0] : new string[] { point.uvName };
        OpenList<string> markerData = null;

        if (point.markerData != null)
        {
          // Capacity is the raw entry count, but blank entries are dropped below, so the list can
          // end up shorter. Without markerData the point gets null rather than an empty list.
          markerData = OpenList<string>.Create(owner, point.markerData.Length);
          for (int k = 0; k < point.markerData.Length; k++)
          {
            if (string.IsNullOrWhiteSpace(point.markerData[k]))
              continue;

            markerData.Add(point.markerData[k]);
          }
        }

        string boneName = point.boneName;
        // Disabled UV gives null ranges, while enabled UV always gets a non-null array from
        // GetUVRanges.
        UVRange[] uvRanges = point.uvEnabled ? GetUVRanges(point) : null;

        // The control points are wrapped as SplinePoints while the anchor p1 is passed as a raw
        // vector; i records the point's index in the input.
        var bezierPoint = SplineBezierPoint.Create(owner, SplinePoint.Create(owner, cp1), SplinePoint.Create(owner, cp2), p1, -1f, i, markerData, uvNameArray, boneName, uvRanges);
        spline.Add(bezierPoint);
      }

      return new SplineDefinition(spline, closeLoop);
    }

    private UVRange[] GetUVRanges(BezierPointInfo point)
    {
      // An enabled point with no range list gets the shared UVIsEnabledButNoRanges value rather
      // than a new empty array.
      if (point.uvRangesInput == null)
        return UVRange.UVIsEnabledButNoRanges;

      var ranges = new List<UVRange>();

      foreach (string rangeStr in point.uvRangesInput)
      {
        if (string.IsNullOrWhiteSpace(rangeStr))
          continue;

        // Each entry must be exactly two names joined by one hyphen. "a-b" yields a range, while
        // "a-b-c", "a-" and "-b" are skipped. Names are not trimmed, so "a - b" keeps its spaces.
        string[] pointsStr = rangeStr.Split('-');
        if (pointsStr.Length != 2)
          continue;

        string uvPoint1Name = pointsStr[0];
        string uvPoint2Name = pointsStr[1];

        if (string.IsNullOrWhiteSpace(uvPoint1Name) || string.IsNullOrWhiteSpace(uvPoint2Name))
          continue;

        var range = new UVRange(uvPoint1Name, uvPoint2Name);
        ranges.Add(range);
      }

      // If every entry is skipped, the result is an empty array, not UVIsEnabledButNoRanges.
      return ranges.ToArray();
    }
  }

  /// <summary>
  /// Plain per-point record filled by ParsePoints. Its positions are in input space, before
  /// ToSpline applies the origin offset and the Y flip.
  /// </summary>
  public class BezierPointInfo
  {
    public float x;
    public float y;
    public float z;
    public float cp1X;
    public float cp1Y;
    public float cp1Z;
    public float cp2X;
    public float cp2Y;
    public float cp2Z;
    public bool isSurfacePoint;
    public string[] markerData;
    public string uvName;
    public string boneName;
    public bool uvEnabled;
    public string[] uvRangesInput;
  }
}
