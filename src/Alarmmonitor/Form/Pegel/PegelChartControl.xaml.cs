/*
 * Draws a list of level values as a line chart, using SkiaSharp to paint straight into a WPF
 * WriteableBitmap, with optional dashed orange and red warning lines. Changing any of the three
 * dependency properties triggers a redraw. Size changes rebuild the bitmap at device-pixel
 * resolution and then redraw. The vertical scale spans the data plus any positive warning levels,
 * so those lines always stay inside the plot.
 */
namespace Alarmmonitor.Form.Pegel;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

/// <summary>
/// Chart für Pegelstände: Y-Achse zeigt den Wert.
/// Warnstufen als horizontale Linien.
/// </summary>
public partial class PegelChartControl : UserControl
{
	/// <summary>
	/// Only assigning a different list instance raises OnChanged; changing the same list in place
	/// does not redraw.
	/// </summary>
	public static readonly DependencyProperty ValuesProperty =
		DependencyProperty.Register(nameof(Values), typeof(IReadOnlyList<double>), typeof(PegelChartControl),
			new PropertyMetadata(null, OnChanged));

	/// <summary>
	/// A value of zero or below means no line is drawn and the level does not affect the scale.
	/// </summary>
	public static readonly DependencyProperty Warning1Property =
		DependencyProperty.Register(nameof(Warning1), typeof(double), typeof(PegelChartControl),
			new PropertyMetadata(0.0, OnChanged));

	public static readonly DependencyProperty Warning2Property =
		DependencyProperty.Register(nameof(Warning2), typeof(double), typeof(PegelChartControl),
			new PropertyMetadata(0.0, OnChanged));

	public IReadOnlyList<double>? Values { get => (IReadOnlyList<double>?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
	public double Warning1 { get => (double)GetValue(Warning1Property); set => SetValue(Warning1Property, value); }
	public double Warning2 { get => (double)GetValue(Warning2Property); set => SetValue(Warning2Property, value); }

	public PegelChartControl()
	{
		this.InitializeComponent();
	}

	private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		((PegelChartControl)d).Render();
	}

	private void OnSizeChanged(object sender, SizeChangedEventArgs e) => EnsureBitmapSize();

	private void EnsureBitmapSize()
	{
		// Before layout the size is zero, so no bitmap is created yet.
		if (ActualWidth <= 0 || ActualHeight <= 0) return;
		var dpi = VisualTreeHelper.GetDpi(this);
		// For example, 200 DIPs at 150 % scaling gives 300 pixels.
		int w = Math.Max(1, (int)Math.Round(ActualWidth * dpi.DpiScaleX));
		int h = Math.Max(1, (int)Math.Round(ActualHeight * dpi.DpiScaleY));
		if (w == wbW && h == wbH && wb != null) return;
		wbW = w; wbH = h;
		// Setting the DPI to 96 times the scale makes the bitmap cover exactly ActualWidth by
		// ActualHeight DIPs.
		wb = new WriteableBitmap(w, h, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, System.Windows.Media.PixelFormats.Bgra32, null);
		chartImage.Source = wb;
		chartImage.Width = ActualWidth;
		chartImage.Height = ActualHeight;
		Render();
	}

	private void Render()
	{
		// A property change can arrive before the first size change, so the bitmap is created on
		// demand.
		if (wb == null) EnsureBitmapSize();
		if (wb == null || wbW <= 0 || wbH <= 0) return;

		var info = new SKImageInfo(wbW, wbH, SKColorType.Bgra8888, SKAlphaType.Premul);
		wb.Lock();
		// The surface wraps the locked back buffer directly, so the pixels land in the bitmap
		// without copying.
		using (var surface = SKSurface.Create(info, wb.BackBuffer, wb.BackBufferStride))
		{
			var c = surface.Canvas;
			c.Clear(new SKColor(30, 30, 30));
			DrawChart(c);
			c.Flush();
		}
		wb.AddDirtyRect(new Int32Rect(0, 0, wbW, wbH));
		wb.Unlock();
	}

	private void DrawChart(SKCanvas c)
	{
		var vals = Values;
		if (vals == null || vals.Count == 0) return;

		double min = vals.Min();
		double max = vals.Max();
		if (Warning1 > 0) { min = Math.Min(min, Warning1); max = Math.Max(max, Warning1); }
		if (Warning2 > 0) { min = Math.Min(min, Warning2); max = Math.Max(max, Warning2); }
		double range = max - min;
		// If every value is equal, a range of 1 avoids dividing by zero and puts the line at the
		// bottom of the plot.
		if (range <= 0) range = 1;

		float left = PadL, top = PadT;
		float plotW = wbW - PadL - PadR;
		float plotH = wbH - PadT - PadB;

		// Warnstufen-Linien
		if (Warning1 > 0) DrawWarn(c, Warning1, SKColors.Orange);
		if (Warning2 > 0) DrawWarn(c, Warning2, SKColors.Red);

		// Datenlinie
		using var path = new SKPathBuilder();
		for (int i = 0; i < vals.Count; i++)
		{
			// A single value is centred. For five values over a plot width of 192, x advances in
			// steps of 48.
			float x = vals.Count == 1 ? left + plotW / 2 : left + i / (float)(vals.Count - 1) * plotW;
			float y = ValueToY(vals[i]);
			if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
		}
		using var pathObj = path.Detach();
		using var paint = new SKPaint { Color = new SKColor(0, 180, 50), StrokeWidth = 3, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeJoin = SKStrokeJoin.Round, StrokeCap = SKStrokeCap.Round };
		c.DrawPath(pathObj, paint);

		// With min 100 and range 50, a value of 125 maps to top + plotH / 2. Higher values sit
		// nearer the top.
		float ValueToY(double v) => (float)(top + plotH - (v - min) / range * plotH);

		void DrawWarn(SKCanvas canvas, double level, SKColor color)
		{
			float y = ValueToY(level);
			using var warnPaint = new SKPaint { Color = color, StrokeWidth = 2, IsAntialias = true, PathEffect = SKPathEffect.CreateDash(new float[] { 6, 4 }, 0) };
			canvas.DrawLine(left, y, left + plotW, y, warnPaint);
		}
	}

	/// <summary>
	/// Padding is in bitmap pixels and keeps the strokes at the edges from being clipped.
	/// </summary>
	private const float PadL = 4, PadT = 10, PadR = 4, PadB = 10;
	private WriteableBitmap? wb;
	private int wbW, wbH;
}
