/*
 * Draws a call's waveform as a filled shape mirrored about the horizontal center line, plus a
 * playback cursor, and turns clicks and drags into seek positions. SetPeaks stores the per-bin
 * peaks and drops the cached geometry; OnRender then calls EnsureGeometry, which builds one closed
 * figure from PeakAtPixel samples and keeps it until the width changes. Position drives the
 * cursor, and mouse input sets Position through SeekTo before raising Seek with the same
 * normalized value.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Vertikal an der Mittellinie gespiegeltes Wellenformbild eines Anrufs.
    /// Die Spitzenwerte werden über <see cref="SetPeaks"/> übergeben, die
    /// Geometrie wird hier gebaut und für die aktuelle Breite zwischengespeichert.
    /// Ein Klick (bzw. Ziehen) setzt die Wiedergabeposition.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class WaveformView : FrameworkElement
    {
        /// <summary>
        /// Never null, because SetPeaks replaces a null argument with an empty array.
        /// </summary>
        private float[] m_Peaks = Array.Empty<float>();
        private StreamGeometry? m_Geometry;
        /// <summary>
        /// Width the cached geometry was built for; -1 matches no real width.
        /// </summary>
        private double m_GeometryWidth = -1;

        public WaveformView()
        {
            Background = new SolidColorBrush(Color.FromRgb(0x26, 0x26, 0x26));
            Fill = new SolidColorBrush(Color.FromRgb(0x4C, 0x8F, 0xD0));
            CursorBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xC8, 0x40));
            // Frozen brushes cannot be changed afterwards and need no change tracking while
            // rendering.
            Background.Freeze();
            Fill.Freeze();
            CursorBrush.Freeze();
            // MeasureOverride reports this fixed height back as the desired height.
            Height = 42;
            Cursor = Cursors.Hand;
        }

        /// <summary>Hintergrundflächenfarbe der Wellenform.</summary>
        public Brush Background { get; set; }

        /// <summary>Fläche der Wellenform.</summary>
        public Brush Fill { get; set; }

        /// <summary>Farbe der Wiedergabe-Position.</summary>
        public Brush CursorBrush { get; set; }

        private double m_Position;
        /// <summary>Normierte Wiedergabeposition 0..1.</summary>
        public double Position
        {
            get => m_Position;
            set
            {
                // Changes below 0.0005 skip the redraw; on a 1000-pixel-wide view that is half a
                // pixel.
                if (Math.Abs(m_Position - value) < 0.0005) return;
                m_Position = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Wird bei einem Klick/Ziehen ausgelöst und meldet die angeklickte
        /// normierte Position 0..1.
        /// </summary>
        public event Action<double>? Seek;

        /// <summary>Stellt die Spitzenwerte (je ein Wert 0..1) des Anrufs dar.</summary>
        public void SetPeaks(float[] peaks)
        {
            m_Peaks = peaks ?? Array.Empty<float>();
            // Clearing the cache forces EnsureGeometry to rebuild on the next render.
            m_Geometry = null;
            m_GeometryWidth = -1;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            double h = ActualHeight;
            // Before layout the size is zero and there is nothing to draw.
            if (w <= 0 || h <= 0) return;

            dc.DrawRectangle(Background, null, new Rect(0, 0, w, h));

            if (m_Peaks.Length > 0)
            {
                EnsureGeometry(w, h);
                if (m_Geometry != null)
                    dc.DrawGeometry(Fill, null, m_Geometry);
            }

            // mittlere Nulllinie
            Pen centerPen = new Pen(new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50)), 1);
            centerPen.Freeze();
            dc.DrawLine(centerPen, new Point(0, h / 2), new Point(w, h / 2));

            if (Position is double pos)
            {
                Pen pen = new(CursorBrush, 2);
                pen.Freeze();
                // The cursor is clamped so a value outside 0..1 still lands on an edge.
                double x = Math.Clamp(pos, 0, 1) * w;
                dc.DrawLine(pen, new Point(x, 0), new Point(x, h));
            }
        }

        /// <summary>
        /// Baut die Wellenform als an der Mittellinie gespiegelte Geometrie
        /// und hält sie für die aktuelle Breite vor.
        /// </summary>
        private void EnsureGeometry(double w, double h)
        {
            // The cached figure is reused while the width differs by less than half a pixel.
            if (m_Geometry != null && Math.Abs(m_GeometryWidth - w) < 0.5) return;

            StreamGeometry geometry = new();
            using (var ctx = geometry.Open())
            {
                double midY = h / 2.0;
                // Leaves a 2-pixel margin: at height 42, midY is 21 and halfRange 19, so a peak of
                // 1 reaches y 2 and y 40.
                double halfRange = h / 2.0 - 2.0;
                // One sample per whole pixel column, at least one so a very narrow view still
                // yields a figure.
                int pixelCount = Math.Max(1, (int)w);
                bool started = false;

                // obere Halbwelle (links → rechts)
                for (int px = 0; px < pixelCount; px++)
                {
                    float peak = PeakAtPixel(px, pixelCount);
                    Point p = new(px, midY - peak * halfRange);
                    if (!started)
                    {
                        // The first top-edge point opens a filled, closed figure; every later
                        // point extends it with a line.
                        ctx.BeginFigure(p, isFilled: true, isClosed: true);
                        started = true;
                    }
                    else ctx.LineTo(p, isStroked: true, isSmoothJoin: false);
                }

                // untere Halbwelle zurück (nach rechts → links) spiegelnd
                for (int px = pixelCount - 1; px >= 0; px--)
                {
                    // The bottom edge runs back from right to left, so closing the figure joins
                    // the two points at column 0.
                    float peak = PeakAtPixel(px, pixelCount);
                    ctx.LineTo(new Point(px, midY + peak * halfRange), isStroked: true, isSmoothJoin: false);
                }
            }

            geometry.Freeze();
            m_Geometry = geometry;
            m_GeometryWidth = w;
        }

        /// <summary>
        /// Bin-Wert einer Pixelspalte – die Spitze der dort zusammenfallenden
        /// Bins.
        /// </summary>
        private float PeakAtPixel(int px, int pixelCount)
        {
            // Maps the column to bins [first, last) in proportion, with long keeping px times the
            // length from overflowing; 1000 peaks over 250 pixels give column 3 the bins 12 to 15.
            int first = (int)((long)px * m_Peaks.Length / pixelCount);
            int last = (int)((long)(px + 1) * m_Peaks.Length / pixelCount);
            // With fewer bins than pixels the range can be empty and is widened to one bin: 100
            // peaks over 400 pixels give column 5 bin 1, so each bin covers four columns.
            if (last <= first) last = first + 1;

            // Starting at 0 means the result is never negative.
            float peak = 0;
            for (int i = first; i < last && i < m_Peaks.Length; i++)
                if (m_Peaks[i] > peak) peak = m_Peaks[i];
            return peak;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps drags outside the control arriving in OnMouseMove until
            // the button is released.
            CaptureMouse();
            SeekTo(e.GetPosition(this).X);
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (IsMouseCaptured)
                SeekTo(e.GetPosition(this).X);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (IsMouseCaptured) ReleaseMouseCapture();
            e.Handled = true;
        }

        private void SeekTo(double x)
        {
            if (ActualWidth <= 0) return;
            // Clamped because a captured drag can report points outside the control; x 150 on a
            // 300-wide view gives 0.5.
            double pos = Math.Clamp(x / ActualWidth, 0, 1);
            Position = pos;
            // An exception from a Seek handler is logged instead of escaping into mouse handling.
            try
            {
                Seek?.Invoke(pos);
            }
            catch (Exception ex)
            {
                Class.Log.AddLine(RecordingTexts.WaveformSeekFailed + ex.Message, Class.Log.Mode.most, global::Localization.StringTable.GetCachedString45(), null, null);
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Under an unbounded width, such as in a horizontal stack, 200 is requested instead of
            // infinity.
            double width = double.IsInfinity(availableSize.Width) ? 200 : availableSize.Width;
            return new Size(width, Height);
        }
    }
}
