/*
 * Resolves the symbol keys stored on map objects into glyphs, names, colors and images. Built-in
 * keys are looked up in the fixed Vorgegeben list, and unknown or blank keys fall back to the
 * entry for Vorgabe. Keys that start with EigenPraefix instead name an image file in the Symbole
 * folder under the Lagekarte storage folder. Uebernehmen copies files there, EigeneSchluessel
 * lists them, and BildVon decodes each one once into a shared cache that CacheLeeren disposes and
 * empties.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alarmmonitor.Class.Maps
{
    /// <summary>
    /// Vorgegebene Symbole fuer Kartenobjekte. Stabile Schluessel werden gespeichert, Zeichen/Farbe
    /// aber zur Laufzeit nachgeschlagen - so wirken neue Vorgaben sofort auf alle Objekte, auch aeltere.
    /// </summary>
    public static class Kartensymbole
    {
        /// <summary>
        /// Fallback key; if no entry has this key, Finde uses the first list entry instead.
        /// </summary>
        public const string Vorgabe = "punkt";

        private static readonly SKColor rot = new SKColor(229, 57, 53);
        private static readonly SKColor blau = new SKColor(30, 136, 229);
        private static readonly SKColor gruen = new SKColor(67, 160, 71);
        private static readonly SKColor orange = new SKColor(249, 168, 37);
        private static readonly SKColor grau = new SKColor(158, 158, 158);
        private static readonly SKColor lila = new SKColor(142, 36, 170);

        /// <summary>
        /// Immutable description of a built-in symbol: the stored key, the glyph drawn inside the
        /// marker, a display name and a default color.
        /// </summary>
        public sealed class Symbol
        {
            public Symbol(string schluessel, string zeichen, string name, SKColor farbe)
            {
                Schluessel = schluessel;
                Zeichen = zeichen;
                Name = name;
                Farbe = farbe;
            }

            public string Schluessel { get; }
            public string Zeichen { get; }
            public string Name { get; }
            public SKColor Farbe { get; }
            /// <summary>
            /// Glyph and name joined by a space, for example "! Gefahrstelle" for the first entry.
            /// </summary>
            public string Anzeige => Zeichen + " " + Name;
        }

        /// <summary>
        /// Several entries share a glyph, such as F for both Feuerwehr and Fahrzeug, so only the
        /// key identifies a symbol; Finde matches keys exactly and takes the first hit.
        /// </summary>
        public static IReadOnlyList<Symbol> Vorgegeben { get; } = new List<Symbol>
        {
            new Symbol("gefahr", "!", "Gefahrstelle", rot),
            new Symbol("feuerwehr", "F", "Feuerwehr", blau),
            new Symbol("einsatz", "E", "Einsatzstelle", blau),
            new Symbol("bereitstellung", "B", "Bereitstellung", blau),
            new Symbol("verkehrsunfall", "V", "Verkehrsunfall", rot),
            new Symbol("fahrzeug", "F", "Fahrzeug", grau),
            new Symbol("feuer", "🔥", "Feuer", rot),
            new Symbol("rauch", "R", "Rauch", orange),
            new Symbol("wasser", "~", "Wasser", orange),
            new Symbol("person", "P", "Person in Not", rot),
            new Symbol("patient", "+", "Patient", orange),
            new Symbol("verletzt", "V", "Verletzte Person", gruen),
            new Symbol("notfall", "!", "Notfall", orange),
            new Symbol("rettung", "R", "Rettung", gruen),
            new Symbol("krankenhaus", "K", "Krankenhaus", rot),
            new Symbol("polizei", "P", "Polizei", lila),
            new Symbol("treff", "T", "Treffpunkt", blau),
            new Symbol("sammel", "S", "Sammelpunkt", grau),
            new Symbol("stab", "S", "Stab", grau),
            new Symbol("punkt", "●", "Punkt", rot)
        };

        /// <summary>
        /// Kennung fuer ein beliebiges Bild aus dem Symbol-Ordner.
        /// </summary>
        public const string EigenPraefix = "eigen:";

        /// <summary>
        /// Decoded custom images by key, compared ignoring case. A null value records a missing or
        /// failed file, so it is not retried until CacheLeeren runs.
        /// </summary>
        private static readonly Dictionary<string, SKBitmap> bilderCache =
            new Dictionary<string, SKBitmap>(StringComparer.OrdinalIgnoreCase);

        public static Symbol Finde(string schluessel)
        {
            Symbol standard = Vorgegeben.FirstOrDefault(d => d.Schluessel == Vorgabe) ?? Vorgegeben[0];
            // Null or blank keys fall back to Vorgabe.
            if (string.IsNullOrWhiteSpace(schluessel)) return standard;
            // Built-in keys match case-sensitively, so a differently cased key, an unknown key or
            // any custom key also yields the standard symbol.
            return Vorgegeben.FirstOrDefault(d => d.Schluessel == schluessel) ?? standard;
        }

        /// <summary>
        /// The prefix test ignores case, so a key starting with EIGEN: also counts as custom.
        /// </summary>
        public static bool IstEigenes(string schluessel)
            => !string.IsNullOrWhiteSpace(schluessel) && schluessel.StartsWith(EigenPraefix, StringComparison.OrdinalIgnoreCase);

        public static string DateinameVon(string schluessel)
            => IstEigenes(schluessel) ? schluessel.Substring(EigenPraefix.Length) : string.Empty;

        public static string Ordner => Path.Combine(LagekarteSpeicher.Ordner, "Symbole");

        /// <summary>
        /// Empty for built-in keys, and File.Exists is false for an empty path, so BildVon finds no
        /// file for them.
        /// </summary>
        public static string PfadVon(string schluessel)
            => IstEigenes(schluessel) ? Path.Combine(Ordner, DateinameVon(schluessel)) : string.Empty;

        private static readonly string[] erlaubteEndungen = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

        /// <summary>Alle vom Nutzer hinzugefuegten Bilddateien.</summary>
        public static List<string> EigeneSchluessel()
        {
            try
            {
                // A missing folder means no custom symbols. Otherwise only files with a listed
                // extension (compared lower-cased) are kept, sorted by file name and turned into
                // prefixed keys.
                if (!Directory.Exists(Ordner)) return new List<string>();
                return Directory.GetFiles(Ordner)
                    .Where(d => erlaubteEndungen.Contains(Path.GetExtension(d).ToLowerInvariant()))
                    .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)
                    .Select(d => EigenPraefix + Path.GetFileName(d))
                    .ToList();
            }
            catch (Exception ex)
            {
                // Any I/O error is logged and treated as an empty list.
                Log.AddLine("Lagekarte " + ex.Message, Log.Mode.most);
                return new List<string>();
            }
        }

        /// <summary>Kopiert ein ausgewaehltes Bild in den Symbol-Ordner und gibt den Schluessel zurueck.</summary>
        public static string Uebernehmen(string quelle)
        {
            try
            {
                // A missing source returns null, as does any error during the copy, which is
                // logged.
                if (!File.Exists(quelle)) return null;
                Directory.CreateDirectory(Ordner);
                string name = Path.GetFileNameWithoutExtension(quelle);
                // The copy gets a lower-cased extension, and a counter is appended while the name
                // is taken: a second Haus.PNG becomes Haus_2.png, then Haus_3.png.
                string endung = Path.GetExtension(quelle).ToLowerInvariant();
                string ziel = Path.Combine(Ordner, name + endung);
                int n = 2;
                while (File.Exists(ziel))
                {
                    ziel = Path.Combine(Ordner, name + "_" + n + endung);
                    n++;
                }
                File.Copy(quelle, ziel);
                // The returned key uses the final file name, including any counter suffix.
                return EigenPraefix + Path.GetFileName(ziel);
            }
            catch (Exception ex)
            {
                Log.AddLine("Lagekarte Symbol: " + ex.Message, Log.Mode.minimal);
                return null;
            }
        }

        public static SKBitmap BildVon(string schluessel)
        {
            if (!IstEigenes(schluessel)) return null;
            // The lock makes lookup, decoding and insertion one step, so concurrent callers decode
            // a key at most once and CacheLeeren cannot dispose an entry mid-lookup.
            lock (bilderCache)
            {
                if (bilderCache.TryGetValue(schluessel, out SKBitmap vorhanden)) return vorhanden;
                SKBitmap bild = null;
                try
                {
                    string pfad = PfadVon(schluessel);
                    if (File.Exists(pfad)) bild = SKBitmap.Decode(pfad);
                }
                catch (Exception ex)
                {
                    Log.AddLine("Lagekarte Symbol " + schluessel + ": " + ex.Message, Log.Mode.most);
                }
                // The result is cached even when null, so a file added later under the same key
                // stays invisible until CacheLeeren runs.
                bilderCache[schluessel] = bild;
                return bild;
            }
        }

        public static void CacheLeeren()
        {
            lock (bilderCache)
            {
                // Every cached bitmap is disposed before the cache is cleared, so bitmaps returned
                // earlier by BildVon must not be used after this call.
                foreach (SKBitmap d in bilderCache.Values) d?.Dispose();
                bilderCache.Clear();
            }
        }

        public static SKColor FarbeVon(Kartenmarker marker)
        {
            // A valid color stored on the marker wins. Otherwise the symbol's default applies,
            // which for custom keys is the Vorgabe symbol's color.
            if (!string.IsNullOrWhiteSpace(marker.Farbe) && SKColor.TryParse(marker.Farbe, out SKColor eigene))
            {
                return eigene;
            }
            return Finde(marker.Symbol).Farbe;
        }

        /// <summary>
        /// Custom symbols have no glyph, so a custom key whose image cannot be loaded is drawn as a
        /// plain circle.
        /// </summary>
        public static string ZeichenVon(string schluessel)
            => IstEigenes(schluessel) ? string.Empty : Finde(schluessel).Zeichen;

        /// <summary>
        /// A custom symbol is named by its file name, extension included.
        /// </summary>
        public static string NameVon(string schluessel)
            => IstEigenes(schluessel) ? DateinameVon(schluessel) : Finde(schluessel).Name;
    }
}
