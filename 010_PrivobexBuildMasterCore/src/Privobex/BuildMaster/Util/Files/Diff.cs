using System;
using System.Collections.Generic;

namespace Privobex.BuildMaster.Util.Files
{
    public enum TextDifferenceType
    {
        Equal,
        Delete,
        Insert
    }

    /// <summary>
    /// A run of lines (with their line breaks) that both texts share, or that only the old (Delete) or new (Insert) text has.
    /// </summary>
    public sealed class TextDifference
    {
        public TextDifference(TextDifferenceType differenceType, string text)
        {
            this.DifferenceType = differenceType;
            this.Text = text;
        }

        public TextDifferenceType DifferenceType { get; }
        public string Text { get; }
    }

    public static class Diff
    {
        /// <summary>
        /// Compares two texts line by line (longest common subsequence) and gives, in order, the runs of equal,
        /// deleted and inserted lines; concatenating the Equal and Delete runs gives the old text, Equal and Insert the new.
        /// </summary>
        public static IEnumerable<TextDifference> FindDifferences(string oldText, string newText)
        {
            var a = SplitLines(oldText ?? string.Empty);
            var b = SplitLines(newText ?? string.Empty);

            // common[i, j]: length of the longest common subsequence of a[i..] and b[j..]
            var common = new int[a.Count + 1, b.Count + 1];
            for (int i = a.Count - 1; i >= 0; i--)
            {
                for (int j = b.Count - 1; j >= 0; j--)
                    common[i, j] = a[i] == b[j] ? common[i + 1, j + 1] + 1 : Math.Max(common[i + 1, j], common[i, j + 1]);
            }

            var result = new List<TextDifference>();
            int x = 0, y = 0;
            while (x < a.Count || y < b.Count)
            {
                if (x < a.Count && y < b.Count && a[x] == b[y])
                {
                    Add(result, TextDifferenceType.Equal, a[x]);
                    x++;
                    y++;
                }
                else if (y < b.Count && (x == a.Count || common[x, y + 1] >= common[x + 1, y]))
                {
                    Add(result, TextDifferenceType.Insert, b[y]);
                    y++;
                }
                else
                {
                    Add(result, TextDifferenceType.Delete, a[x]);
                    x++;
                }
            }

            return result;
        }

        private static void Add(List<TextDifference> result, TextDifferenceType type, string line)
        {
            if (result.Count > 0 && result[^1].DifferenceType == type)
                result[^1] = new TextDifference(type, result[^1].Text + line);
            else
                result.Add(new TextDifference(type, line));
        }

        private static List<string> SplitLines(string text)
        {
            var lines = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    lines.Add(text[start..(i + 1)]);
                    start = i + 1;
                }
            }
            if (start < text.Length)
                lines.Add(text[start..]);
            return lines;
        }
    }
}
