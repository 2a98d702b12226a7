using System;
using System.Collections.Generic;

namespace GUI.Library
{
  /// <summary>Greedy word-wrap measured by the host toolkit.</summary>
  ///
  /// <remarks>
  /// Kept free of any drawing type so the routine is testable off the UI
  /// thread.
  ///
  /// A word that is wider than the box on its own is cut per character
  /// rather than left to overflow.
  /// </remarks>
  public static class TextWrap
  {
    public static List<string> Lines(string text, double width, Func<string, double> measure)
    {
      var lines = new List<string>();
      // Blank text and zero or negative widths both yield an empty list rather than a single empty
      // line.
      if (string.IsNullOrWhiteSpace(text) || width <= 0) return lines;

      // Carriage returns are removed, so both CRLF and LF break paragraphs the same way. Blank
      // paragraphs add no line, so several line breaks in a row collapse.
      foreach (string paragraph in text.Replace("\r", "").Split('\n'))
      {
        string current = "";
        foreach (string word in paragraph.Split(' ',
          StringSplitOptions.RemoveEmptyEntries))
        {
          string candidate = current.Length == 0 ? word : current + " " + word;
          if (measure(candidate) <= width) { current = candidate; continue; }
          // If the line was empty, the word alone would already have fitted above. Because of
          // that, the line added here is never empty.
          if (measure(word) <= width) { lines.Add(current); current = word; continue; }

          // A word too wide for the box continues the current line after a space. When that line
          // overflows, it is cut and the rest of the word starts a new one.
          string line = current.Length == 0 ? "" : current + " ";
          foreach (char c in word)
          {
            string next = line + c;
            // Every line keeps at least one character, even when a single character is wider than
            // the box, so the loop always moves forward.
            if (line.Length > 0 && measure(next) > width)
            {
              lines.Add(line.TrimEnd());
              next = c.ToString();
            }
            line = next;
          }
          current = line;
        }
        if (current.Length > 0) lines.Add(current);
      }
      return lines;
    }
  }
}
