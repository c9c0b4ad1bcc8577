/*
 * Draws map overlays onto a SkiaSharp canvas: shapes, administrative areas, symbol markers and
 * distance measurements. Every public method converts geographic points to pixels with
 * StaticMapRenderer.ToScreen and the caller's viewport, so everything drawn for one frame must use
 * the same viewport. Shapes, areas and measurements all label themselves through
 * ZeichneBeschriftung, which draws a dark rounded box with a border in the object's color. Markers
 * get their image or glyph from Kartensymbole. The only state kept between calls is the emoji
 * typeface, which is looked up on first use.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alarmmonitor.Class.Maps
{
    /// <summary>
    /// Zeichenroutinen fuer Kartenobjekte.
    /// </summary>
    public static class KartenZeichnung
    {
        /// <summary>
        /// Typeface for marker glyphs, resolved on first use by EmojiFont and reused by every later
        /// call.
        /// </summary>
        private static SKTypeface emojiFont;

        /// <summary>
        /// Projects each point to canvas pixels in input order, so index i of the result matches
        /// index i of the input; ZeichneMessung relies on this to pair pixels with distances.
        /// </summary>
        private static SKPoint[] Bildschirm(IReadOnlyList<Kartenpunkt> punkte, StaticMapRenderer.MapViewport viewport)
            => punkte.Select(p => StaticMapRenderer.ToScreen(p.Lat, p.Lon, viewport)).ToArray();

        /// <summary>
        /// Wandelt eine Farbangabe in eine Zeichenfarbe um und
        /// faellt bei fehlender oder ungueltiger Angabe auf den Standard zurueck.
        /// </summary>
        private static SKColor FarbeAus(string wert, SKColor vorgabe)
        {
            // A blank or unparsable value yields the default, so a shape without a stored color is
            // drawn in the fallback red passed by ZeichneForm.
            return !string.IsNullOrWhiteSpace(wert) && SKColor.TryParse(wert, out SKColor farbe) ? farbe : vorgabe;
        }

        /// <summary>
        /// Zeichnet eine Kartenform. Flaechen werden gefuellt, Linien ohne Fuellung.
        /// </summary>
        public static void ZeichneForm(SKCanvas canvas, Kartenform form, StaticMapRenderer.MapViewport viewport,
            bool beschriftung = true, bool hervorgehoben = false)
        {
            // The outline comes from Kartengeometrie and can differ from the stored points; fewer
            // than two points cannot form a line, so nothing is drawn.
            List<Kartenpunkt> umriss = Kartengeometrie.Umriss(form);
            if (umriss.Count < 2) return;

            SKPoint[] punkte = Bildschirm(umriss, viewport);
            SKColor farbe = FarbeAus(form.Farbe, new SKColor(229, 57, 53));
            bool flaeche = Kartengeometrie.IstFlaeche(form);

            using SKPathBuilder builder = new SKPathBuilder();
            builder.MoveTo(punkte[0]);
            for (int i = 1; i < punkte.Length; i++) builder.LineTo(punkte[i]);
            // Only areas are closed, which joins the last point back to the first; lines stay
            // open.
            if (flaeche) builder.Close();
            using SKPath pfad = builder.Detach();

            // Opacity becomes an alpha byte: a Deckkraft of 0.3 gives 76.5, which the cast cuts to
            // 76. Values above 1 clamp to 255, and zero or less skips the fill entirely.
            if (flaeche && form.Deckkraft > 0)
            {
                using SKPaint fuellung = new SKPaint
                {
                    Color = farbe.WithAlpha((byte)Math.Clamp(form.Deckkraft * 255, 0, 255)),
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill
                };
                canvas.DrawPath(pfad, fuellung);
            }

            // Shapes of kind Legende get a dashed stroke 1.4 times wider: with Linienstaerke 3 and
            // highlighting on, the width is 3 × 2 = 6, or 8.4 for a Legende.
            bool gestrichelt = form.Art == "Legende";
            // Widths below 1 are raised to 1, so a zero or negative Linienstaerke still draws a
            // visible line.
            float staerke = (float)Math.Max(1, form.Linienstaerke) * (hervorgehoben ? 2f : 1f);
            using SKPaint rand = new SKPaint
            {
                Color = farbe,
                StrokeWidth = gestrichelt ? staerke * 1.4f : staerke,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeJoin = SKStrokeJoin.Round,
                StrokeCap = SKStrokeCap.Round,
                PathEffect = gestrichelt ? SKPathEffect.CreateDash(new float[] { 16f, 9f }, 0) : null
            };
            // The border is stroked after the fill, so it stays fully opaque on top of the
            // translucent area.
            canvas.DrawPath(pfad, rand);

            if (hervorgehoben)
            {
                using SKPaint ecke = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Fill };
                using SKPaint rahmen = new SKPaint { Color = farbe, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
                // Edit handles mark the stored points, not the computed outline. Each is a white
                // dot with a 2-pixel ring in the shape's color, and a null point list draws no
                // handles.
                foreach (SKPoint p in Bildschirm(form.Punkte ?? new List<Kartenpunkt>(), viewport))
                {
                    canvas.DrawCircle(p, 5, ecke);
                    canvas.DrawCircle(p, 5, rahmen);
                }
            }

            if (!beschriftung) return;
            // A label needs a center point; without one the shape is drawn unlabeled.
            Kartenpunkt mitte = form.Mittelpunkt();
            if (mitte == null) return;
            // With a name, the label reads the name, a middle dot and the short measurements;
            // without a name only the measurements are shown.
            string beschriftungText = string.IsNullOrWhiteSpace(form.Name)
                ? Kartengeometrie.MasseKurz(form)
                : form.Name + " · " + Kartengeometrie.MasseKurz(form);
            SKPoint mittePunkt = StaticMapRenderer.ToScreen(mitte.Lat, mitte.Lon, viewport);
            ZeichneBeschriftung(canvas, beschriftungText, mittePunkt, farbe);
        }

        /// <summary>Beschriftung als abgerundeter Kasten mit farbigem Rand, zentriert auf den Punkt.</summary>
        private static void ZeichneBeschriftung(SKCanvas canvas, string anzeige, SKPoint mittel, SKColor farbe,
            float massstab = 1f)
        {
            using SKFont font = new SKFont { Size = 16f * massstab };
            using SKPaint text = new SKPaint { Color = SKColors.White, IsAntialias = true };
            // Each newline starts a new label line. The box is as wide as the widest line and 20
            // units tall per line, all multiplied by massstab.
            string[] zeilen = anzeige.Split('\n');
            float breite = zeilen.Max(z => font.MeasureText(z));
            float zeilenhoehe = 20f * massstab;
            float hoehe = zeilenhoehe * zeilen.Length;
            // Padding is 6 units left and right and 4 above and below. Two lines at massstab 1
            // give a box 40 + 8 = 48 pixels high, centered on the point.
            SKRect hintergrund = new SKRect(mittel.X - breite / 2 - 6 * massstab, mittel.Y - hoehe / 2 - 4 * massstab,
                mittel.X + breite / 2 + 6 * massstab, mittel.Y + hoehe / 2 + 4 * massstab);
            using (SKPaint bgPaint = new SKPaint { Color = new SKColor(38, 46, 61, 225), IsAntialias = true })
            {
                // The background is filled before the border is stroked, so the colored edge is
                // not covered.
                canvas.DrawRoundRect(new SKRoundRect(hintergrund, 4 * massstab, 4 * massstab), bgPaint);
            }
            using (SKPaint rand = new SKPaint
            { Color = farbe, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2 * massstab })
            {
                canvas.DrawRoundRect(new SKRoundRect(hintergrund, 4 * massstab, 4 * massstab), rand);
            }
            for (int i = 0; i < zeilen.Length; i++)
            {
                // Each baseline sits 5 units above the bottom of its line slot: at massstab 1, the
                // first baseline is 15 pixels below the box top and the second 35.
                canvas.DrawText(zeilen[i], mittel.X, hintergrund.Top + zeilenhoehe * (i + 1) - 5 * massstab,
                    SKTextAlign.Center, font, text);
            }
        }

        /// <summary>Gebietsumriss gestrichelt und leicht gefuellt, Name in der Mitte des groessten Rings.</summary>
        public static void ZeichneGebiet(SKCanvas canvas, Gebietsgrenzen.Gebiet gebiet,
            StaticMapRenderer.MapViewport viewport, bool beschriftung = true)
        {
            // Ortsteil areas are blue; every other level is purple.
            SKColor farbe = gebiet.Stufe == Gebietsgrenzen.Stufe.Ortsteil
                ? new SKColor(66, 165, 245)
                : new SKColor(171, 71, 188);
            using SKPaint stroke = new SKPaint
            {
                Color = farbe,
                StrokeWidth = 4,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeJoin = SKStrokeJoin.Round,
                PathEffect = SKPathEffect.CreateDash(new float[] { 16f, 9f }, 0)
            };
            using SKPaint fill = new SKPaint
            {
                Color = farbe.WithAlpha(24),
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
            // Each ring is drawn as its own closed path, with a faint fill (alpha 24) under a
            // dashed 4-pixel border. Rings with fewer than three points cannot enclose an area and
            // are skipped.
            foreach (List<Kartenpunkt> ring in gebiet.Ringe)
            {
                if (ring.Count < 3) continue;
                SKPoint[] screen = Bildschirm(ring, viewport);
                using SKPathBuilder builder = new SKPathBuilder();
                builder.MoveTo(screen[0]);
                for (int i = 1; i < screen.Length; i++) builder.LineTo(screen[i]);
                builder.Close();
                using SKPath path = builder.Detach();
                canvas.DrawPath(path, fill);
                canvas.DrawPath(path, stroke);
            }
            if (!beschriftung) return;
            // The label goes on the ring with the most points, not the largest area, at the plain
            // average of its vertex coordinates. With no rings, or an empty ring, no label is
            // drawn.
            List<Kartenpunkt> groesster = gebiet.Ringe.OrderByDescending(r => r.Count).FirstOrDefault();
            if (groesster == null || groesster.Count == 0) return;
            SKPoint mittelpunkt = StaticMapRenderer.ToScreen(groesster.Average(p => p.Lat), groesster.Average(p => p.Lon), viewport);
            ZeichneBeschriftung(canvas, gebiet.Anzeige, mittelpunkt, farbe, massstab: 1f);
        }

        /// <summary>
        /// Tries the emoji family, then the symbol family, then the default typeface, and keeps the
        /// first non-null result in emojiFont.
        /// </summary>
        private static SKTypeface EmojiFont()
        {
            return emojiFont ??= SKTypeface.FromFamilyName("Segoe UI Emoji")
                                 ?? SKTypeface.FromFamilyName("Segoe UI Symbol")
                                  ?? SKTypeface.Default;
        }

        /// <summary>
        /// Draws one marker centered on the projected point plus a pixel offset, with a base radius
        /// of 14 pixels times scale. A custom image replaces the circle; otherwise a filled circle
        /// with a white border and the symbol's glyph is drawn. Highlighting adds a yellow ring
        /// around either form.
        /// </summary>
        public static void ZeichneMarker(SKCanvas canvas, double lat, double lon, StaticMapRenderer.MapViewport viewport,
            string symbol, SKColor farbe, float scale = 1f, SKPoint offset = default, bool hervorgehoben = false)
        {
            SKPoint punkt = StaticMapRenderer.ToScreen(lat, lon, viewport) + offset;
            float radius = 14 * scale;

            // Only keys with the custom prefix can return a bitmap; a missing or undecodable file
            // also yields null and falls back to the drawn circle.
            SKBitmap bild = Kartensymbole.BildVon(symbol);
            if (bild != null)
            {
                // The image square is 2.2 times the radius wide, 30.8 pixels at scale 1, slightly
                // larger than the 28-pixel circle it replaces.
                float groesse = radius * 2.2f;
                SKRect ziel = new SKRect(punkt.X - groesse / 2f, punkt.Y - groesse / 2f,
                    punkt.X + groesse / 2f, punkt.Y + groesse / 2f);
                canvas.DrawBitmap(bild, ziel, SKSamplingOptions.Default);
            }
            else
            {
                using SKPaint fill = new SKPaint { Color = farbe, IsAntialias = true, Style = SKPaintStyle.Fill };
                using SKPaint rand = new SKPaint
                {
                    Color = SKColors.White,
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 2.5f * scale
                };
                canvas.DrawCircle(punkt, radius, fill);
                canvas.DrawCircle(punkt, radius, rand);

                string zeichen = Kartensymbole.ZeichenVon(symbol);
                if (!string.IsNullOrEmpty(zeichen))
                {
                    using SKFont nameFont = new SKFont(EmojiFont(), radius * 1.15f);
                    using SKPaint name = new SKPaint { Color = SKColors.White, IsAntialias = true };
                    // The baseline is shifted down by 0.42 of the radius so that the glyph, drawn
                    // at 1.15 times the radius, sits roughly centered in the circle.
                    canvas.DrawText(zeichen, punkt.X, punkt.Y + radius * 0.42f, SKTextAlign.Center, nameFont, name);
                }
            }

            if (hervorgehoben)
            {
                using SKPaint ring = new SKPaint
                {
                    Color = new SKColor(255, 213, 79),
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 3 * scale
                };
                // The highlight ring lies 5 units outside the marker radius, 19 pixels from the
                // center at scale 1.
                canvas.DrawCircle(punkt, radius + 5 * scale, ring);
            }
        }

        /// <summary>Messstrecke samt Teilstrecken und Gesamtlaenge, gezeichnet ueber die Karte.</summary>
        public static void ZeichneMessung(SKCanvas canvas, IReadOnlyList<Kartenpunkt> punkte,
            StaticMapRenderer.MapViewport viewport)
        {
            // Null or empty input draws nothing. A single point draws only its dot, since both the
            // segment loop and the total need two points.
            if (punkte == null || punkte.Count == 0) return;
            SKColor farbe = new SKColor(255, 213, 79);
            SKPoint[] screen = Bildschirm(punkte, viewport);

            using SKPaint linie = new SKPaint
            {
                Color = farbe,
                StrokeWidth = 3,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                PathEffect = SKPathEffect.CreateDash(new float[] { 10f, 6f }, 0)
            };
            using SKPaint ecken = new SKPaint { Color = farbe, IsAntialias = true, Style = SKPaintStyle.Fill };

            // Each segment gets a dashed line and, at its pixel midpoint, a label with its own
            // length at 0.85 scale; lengths come from the geographic points, not the pixels.
            for (int i = 1; i < screen.Length; i++)
            {
                canvas.DrawLine(screen[i - 1], screen[i], linie);
                double teil = Kartengeometrie.Entfernung(punkte[i - 1], punkte[i]);
                SKPoint mitte = new SKPoint((screen[i - 1].X + screen[i].X) / 2f, (screen[i - 1].Y + screen[i].Y) / 2f);
                ZeichneBeschriftung(canvas, Kartengeometrie.EntfernungText(teil), mitte, farbe, 0.85f);
            }
            // Vertex dots are drawn after every segment, so they sit on top of the lines and
            // segment labels.
            foreach (SKPoint p in screen)
            {
                canvas.DrawCircle(p, 5, ecken);
            }

            if (punkte.Count < 2) return;
            // The total label sits 34 pixels above the last point, so it does not cover the final
            // vertex.
            string gesamt = "Gesamt " + Kartengeometrie.EntfernungText(Kartengeometrie.Laenge(punkte));
            ZeichneBeschriftung(canvas, gesamt,
                new SKPoint(screen[^1].X, screen[^1].Y - 34), farbe);
        }
    }
}
