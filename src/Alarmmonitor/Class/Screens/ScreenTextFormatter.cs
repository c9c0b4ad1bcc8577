/*
 * Turns alarm text that may contain HTML into plain, tidy text for display. StripHtml replaces
 * line-break and closing-paragraph tags with a StringTable string, removes all other tags and
 * decodes entities. Normalize unifies line ends and spaces and trims blank lines. NormalizeHtml
 * runs both, in that order.
 */
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Alarmmonitor.Class.Screens
{
    public static class ScreenTextFormatter
    {
        /// <summary>
        /// Null, empty or whitespace-only input returns an empty string, here and in Normalize.
        /// </summary>
        public static string StripHtml(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return "";

            string text = Regex.Replace(
                input,
                "<br\\s*/?>",
                StringTable.GetCachedString95(),
                RegexOptions.IgnoreCase);

            text = Regex.Replace(
                text,
                "</p\\s*>",
                StringTable.GetCachedString95(),
                RegexOptions.IgnoreCase);

            // Entities are decoded only after the tags are removed, so an encoded "&lt;" becomes
            // text and is not stripped as a tag.
            text = Regex.Replace(
                text,
                "<[^>]+>",
                string.Empty);

            return WebUtility.HtmlDecode(text);
        }

        public static string Normalize(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return "";

            // Zeilenenden vereinheitlichen
            string text = input
                .Replace("\r\n", StringTable.GetCachedString95())
                .Replace('\r', '\n')
                .Replace('\u00A0', ' ');

            // Runs of spaces and tabs in each line collapse to one space, and the line is trimmed,
            // so a line of only blanks becomes empty and is handled by the blank-line steps below.
            var lines = text
                .Split('\n')
                .Select(line => Regex.Replace(line, @"[ \t]+", " ").Trim())
                .ToList();

            // Führende und nachfolgende Leerzeilen entfernen
            while (lines.Count > 0 && lines[0].Length == 0)
                lines.RemoveAt(0);

            while (lines.Count > 0 && lines[^1].Length == 0)
                lines.RemoveAt(lines.Count - 1);

            // Mehrfache Leerzeilen auf eine reduzieren
            var result = new List<string>();
            bool lastWasEmpty = false;

            foreach (string line in lines)
            {
                bool isEmpty = line.Length == 0;

                // Example: the lines "a", "", "", "b" keep a single empty line and are joined as
                // "a", "", "b" with Environment.NewLine.
                if (isEmpty && lastWasEmpty)
                    continue;

                result.Add(line);
                lastWasEmpty = isEmpty;
            }

            return string.Join(Environment.NewLine, result);
        }

        public static string NormalizeHtml(string? input)
        {
            return Normalize(StripHtml(input));
        }
    }
}
