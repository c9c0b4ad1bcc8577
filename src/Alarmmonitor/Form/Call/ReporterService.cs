/*
 * Holds simple data types for a reporter and for alarm keywords, and loads the keyword list from a
 * semicolon-separated file. KeywordService.Load clears the shared list, skips the header line and
 * reads one keyword per row. Each row gives Art, Stichwort, Meldebild and an optional synonym
 * list. Text and Auswahl expose the keyword and the report picture as non-null strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alarmmonitor.Class;

namespace Alarmmonitor.Form.Call
{
    public class ReporterData
    {
        public string? Name { get; set; } = null;
        public string? Telefon { get; set; } = null;
    }
    public class KeywordData
    {
        public string? Art { get; set; } = null;
        public string? Stichwort { get; set; } = null;
        public string? Meldebild { get; set; } = null;
        /// <summary>
        /// Filled by Load with trimmed, lowercase entries.
        /// </summary>
        public List<string> Synonyme { get; set; } = new();
        /// <summary>Suchtext: das Stichwort.</summary>
        public string Text => Stichwort ?? "";
        /// <summary>Vorschlag für das Meldebild.</summary>
        public string Auswahl => Meldebild ?? "";
    }
    public static class KeywordService
    {
        private static readonly List<KeywordData> _stichwoerter = new();

        public static IReadOnlyList<KeywordData> Stichwoerter => _stichwoerter;
        /// <summary>
        /// Each call replaces the list, and a missing file leaves it empty. Rows with fewer than
        /// three fields are skipped.
        /// </summary>
        public static void Load()
        {
            _stichwoerter.Clear();

            string path = Path.Combine(Constants.StrPath, Constants.StrKeywords);
            if (!File.Exists(path))
                return;

            foreach (string line in File.ReadAllLines(path).Skip(1))
            {
                string[] tokens = line.Split(';');
                if (tokens.Length < 3)
                    continue;

                List<string> synonyme = new();
                // The fourth field is split at commas, with empty parts dropped. Example: "Brand,
                // Feuer ,," gives ["brand", "feuer"].
                if (tokens.Length >= 4 && !string.IsNullOrWhiteSpace(tokens[3]))
                {
                    synonyme = tokens[3].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim().ToLower()).ToList();
                }

                _stichwoerter.Add(new KeywordData
                {
                    Art = tokens[0],
                    Stichwort = tokens[1],
                    Meldebild = tokens[2],
                    Synonyme = synonyme
                });
            }
        }
    }
}
