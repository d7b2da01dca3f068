/*
 * Helpers for a Foxit-based zone removal step. They map a color setting to an ARGB value, turn a
 * page zone given as fractions of the page into page coordinates for each rotation, and build a
 * local timestamp and a GUID string. They also recover where text was removed. FindRedactedBlocks
 * compares original and redacted text and writes StartIndex and EndIndex onto the shared
 * PagePosition entries. UpdateRedactedString then reads only entries with a nonzero EndIndex and
 * inserts their replacement text into the redacted string, so it must run after the search has
 * filled them.
 */
using CECommon.Structures;
using foxit.common;
using foxit.common.fxcrt;
using System;
using System.Collections.Generic;
using System.Text;

namespace CEActZoneRemoval.Engines.Foxit
{
  /// <summary>
  /// Pairs a marked-content element's Mcid and page index with its text before and after redaction.
  /// </summary>
  class MarkedContentTexts
  {
    internal int Mcid { get; set; }
    internal int PageIndex { get; set; }
    internal string Text { get; set; }
    internal string TextRedacted { get; set; }
    internal foxit.pdf.graphics.MarkedContent MarkedContent { get; set; }
  }
  public class FoxitHelper
  {
    public static uint GetFoxitColor(CEActZoneRemoval.Settings.ZoneRemovalColors color)
    {
      switch (color)
      {
        case Settings.ZoneRemovalColors.Black:
          return (uint)System.Drawing.Color.Black.ToArgb();
        case Settings.ZoneRemovalColors.Blue:
          return (uint)System.Drawing.Color.Blue.ToArgb();
        case Settings.ZoneRemovalColors.Green:
          // Green and the two greys are ARGB literals rather than System.Drawing colors.
          return 0xFF00FF00u;
        case Settings.ZoneRemovalColors.Grey:
          return 0xFFBFBFBFu;
        case Settings.ZoneRemovalColors.Orange:
          return (uint)System.Drawing.Color.Orange.ToArgb();
        case Settings.ZoneRemovalColors.Red:
          return (uint)System.Drawing.Color.Red.ToArgb();
        case Settings.ZoneRemovalColors.White:
          return (uint)System.Drawing.Color.White.ToArgb();
        case Settings.ZoneRemovalColors.Yellow:
          return (uint)System.Drawing.Color.Yellow.ToArgb();
        case Settings.ZoneRemovalColors.DarkGrey:
          return 0xFFA5A5A6u;
        case Settings.ZoneRemovalColors.None:
          // Zero means no color at all; an unlisted enum value throws below.
          return 0;
        default:
          throw new Exception($"Unhandled zone removal color: {color.ToString()}");
      }
    }

    public static void AdjustCoordinatesForRotation(OcrLine zone, foxit.common.Rotation rotation, double pageWidth, double pageHeight, RectF box, out double left, out double bottom, out double right, out double top)
    {
      left = 0d;
      bottom = 0d;
      right = 0d;
      top = 0d;

      // Each zone has percentage of width and height of the page and top,left
      // The zone.Left and zone.Top are top left corner of the zone. Therefore we need to calculate the bottom right corner.
      float x = box.left;
      float y = box.bottom;
      // Zone values are fractions of the page measured from its top-left, while the outputs run
      // bottom-up from the box origin. For rotation 0 on a 600x800 page, a zone with Left 0.1, Top
      // 0.2, Width 0.5 and Height 0.25 gives left 60, bottom 440, right 360 and top 640. A
      // rotation not listed leaves all four at zero, so only the origin is added.
      switch (rotation)
      {
        case foxit.common.Rotation.e_Rotation0:
          left = pageWidth * zone.Left;
          bottom = pageHeight * (1 - zone.Top - zone.Height);
          right = pageWidth * (zone.Left + zone.Width);
          top = pageHeight * (1 - zone.Top);
          break;
        case foxit.common.Rotation.e_Rotation90:
          left = pageHeight * zone.Top;
          bottom = pageWidth * zone.Left;
          right = pageHeight * (zone.Top + zone.Height);
          top = pageWidth * (zone.Left + zone.Width);
          break;
        case foxit.common.Rotation.e_Rotation180:
          left = pageWidth * (1 - zone.Left - zone.Width);
          bottom = pageHeight * zone.Top;
          right = pageWidth * (1 - zone.Left);
          top = pageHeight * (zone.Top + zone.Height);
          break;
        case foxit.common.Rotation.e_Rotation270:
          left = pageHeight * (1 - zone.Top - zone.Height);
          bottom = pageWidth * (1 - zone.Left - zone.Width);
          right = pageHeight * (1 - zone.Top);
          top = pageWidth * (1 - zone.Left);
          break;
      }

      // Add the origin values to the left, bottom, right and top.
      left += x;
      bottom += y;
      right += x;
      top += y;
    }

    public static foxit.common.DateTime GetLocalDateTime()
    {
      System.DateTimeOffset now = System.DateTimeOffset.Now;
      foxit.common.DateTime localTime = new foxit.common.DateTime();
      localTime.year = (ushort)now.Year;
      localTime.month = (ushort)now.Month;
      localTime.day = (ushort)now.Day;
      localTime.hour = (ushort)now.Hour;
      localTime.minute = (ushort)now.Minute;
      localTime.second = (ushort)now.Second;
      // The sign of the offset sits in the hour field, and the minute field takes its absolute
      // value.
      localTime.utc_hour_offset = (short)now.Offset.Hours;
      localTime.utc_minute_offset = (ushort)Math.Abs(now.Offset.Minutes);
      return localTime;
    }

    public static string RandomUID()
    {
      // Default Guid format: 32 hex digits in hyphen-separated groups.
      return Guid.NewGuid().ToString();
    }

    internal static string UpdateRedactedString(string redacted, List<Common.PagePosition> pagePositions, string replacementPrefix)
    {
      // Runs from the last entry back, so each insertion leaves the earlier StartIndex values
      // valid as long as entries are in ascending position order.
      for (int i = pagePositions.Count - 1; i >= 0; i--)
      {
        var pagePosition = pagePositions[i];
        if (pagePosition.EndIndex > 0)
        {
          if (redacted.Length > 0)
          {
            StringBuilder replacement = new StringBuilder();
            replacement.Append($"{pagePosition.ReplacementPart}");

            // The '=' to 'z' range covers both letters and some punctuation. For "abcd" with
            // StartIndex 2 and replacement "X", 'c' adds a trailing space and 'b' a leading one,
            // giving "ab X cd".
            if (pagePosition.StartIndex < redacted.Length && ((redacted[pagePosition.StartIndex] >= '0' && redacted[pagePosition.StartIndex] <= '9') || (redacted[pagePosition.StartIndex] >= 'A' && redacted[pagePosition.StartIndex] <= 'Z') || (redacted[pagePosition.StartIndex] >= '=' && redacted[pagePosition.StartIndex] <= 'z')))
            {
              replacement.Append(" ");
            }
            if (pagePosition.StartIndex - 1 >= 0 && ((redacted[pagePosition.StartIndex - 1] >= '0' && redacted[pagePosition.StartIndex - 1] <= '9') || (redacted[pagePosition.StartIndex - 1] >= 'A' && redacted[pagePosition.StartIndex - 1] <= 'Z') || (redacted[pagePosition.StartIndex - 1] >= '=' && redacted[pagePosition.StartIndex - 1] <= 'z')))
            {
              replacement.Insert(0, ' ');
            }

            if (!string.IsNullOrWhiteSpace(replacementPrefix))
            {
              replacement.Insert(0, $"{replacementPrefix.Trim()} ");
            }
            // The removed text is already absent, so the replacement is inserted rather than
            // substituted.
            redacted = redacted.Insert(pagePosition.StartIndex, replacement.ToString());
          }
        }
      }
      return redacted;
    }

    internal static void FindRedactedBlocks(string original, string redacted, List<Common.PagePosition> pagePositions)
    {
      for (int i = 0; i < pagePositions.Count; i++)
      {
        int startIndex = 0;
        var pagePosition = pagePositions[i];
        // Only entries still unfound are searched, and the search restarts at 0 for each entry.
        while (pagePosition.EndIndex == 0 && startIndex < original.Length)
        {
          var originalIndex = original.IndexOf(pagePosition.RedactedPart, startIndex, StringComparison.OrdinalIgnoreCase);
          if (originalIndex == -1)
          {
            break;
          }

          var redactedIndex = redacted.IndexOf(pagePosition.RedactedPart, startIndex, StringComparison.OrdinalIgnoreCase);

          // When the match sits at the same index in both strings, the text survived there, so the
          // search moves past it.
          if (originalIndex != redactedIndex)
          {
            try
            {
              // The text before the match must be identical in both strings. A mismatch, or a
              // redacted string too short for Substring, stops all remaining entries, not just
              // this one.
              if (originalIndex > 0 && !original.Substring(0, originalIndex).Equals(redacted.Substring(0, originalIndex)))
              {
                return;
              }
            }
            catch (System.Exception)
            {
              return;
            }

            pagePosition.StartIndex = originalIndex;
            pagePosition.EndIndex = originalIndex + pagePosition.RedactedPart.Length;
            // Cutting the found text from the local copy keeps later matches aligned with the
            // redacted string's indices.
            original = original.Remove(pagePosition.StartIndex, pagePosition.RedactedPart.Length);
          }

          startIndex = originalIndex + 1;
        }
      }
    }
  }
}
