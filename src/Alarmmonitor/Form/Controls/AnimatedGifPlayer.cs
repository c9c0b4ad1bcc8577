using Alarmmonitor.Class;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Alarmmonitor.Form.Controls
{
    /// <summary>
    /// Plays an animated GIF in an Image: the frames are composed once at load (in colour and in
    /// grey) and switched by a timer with each frame's delay.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class AnimatedGifPlayer
    {
        private readonly List<(BitmapSource Color, BitmapSource Gray, TimeSpan Delay)> _frames;
        private readonly DispatcherTimer _timer = new();
        private Image? _image;
        private int _index;
        private bool _grayscale;

        private AnimatedGifPlayer(List<(BitmapSource, BitmapSource, TimeSpan)> frames)
        {
            _frames = frames;
            _timer.Tick += (_, _) => Next();
        }

        /// <summary>Null when the GIF cannot be read.</summary>
        public static AnimatedGifPlayer? Load(Uri gifUri)
        {
            try
            {
                BitmapDecoder decoder = BitmapDecoder.Create(gifUri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0) return null;
                // Logical screen size from the GIF header, or the first frame's size when the
                // header lacks it. Every frame is composed on a canvas of this size.
                int width = Query(decoder.Metadata as BitmapMetadata, "/logscrdesc/Width", decoder.Frames[0].PixelWidth);
                int height = Query(decoder.Metadata as BitmapMetadata, "/logscrdesc/Height", decoder.Frames[0].PixelHeight);
                var frames = new List<(BitmapSource, BitmapSource, TimeSpan)>();
                BitmapSource? previous = null;
                foreach (BitmapFrame frame in decoder.Frames)
                {
                    var metadata = frame.Metadata as BitmapMetadata;
                    var visual = new DrawingVisual();
                    using (DrawingContext dc = visual.RenderOpen())
                    {
                        // A frame may cover only part of the screen and rely on earlier pixels, so
                        // it is drawn over the previous composed frame. A null previous starts
                        // from a transparent canvas.
                        if (previous != null) dc.DrawImage(previous, new Rect(0, 0, width, height));
                        // The frame goes at its own offset from the image descriptor; a missing
                        // offset counts as 0.
                        dc.DrawImage(frame, new Rect(Query(metadata, "/imgdesc/Left", 0), Query(metadata, "/imgdesc/Top", 0), frame.PixelWidth, frame.PixelHeight));
                    }
                    // 96 dpi makes one unit one pixel. ToGray relies on the 4 bytes per pixel of
                    // Pbgra32.
                    var composed = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                    composed.Render(visual);
                    composed.Freeze();
                    // Disposal 2 restores the background before the next frame.
                    previous = Query(metadata, "/grctlext/Disposal", 0) == 2 ? null : composed;
                    int delay = Query(metadata, "/grctlext/Delay", 10);
                    // The GIF delay is in hundredths of a second, and values below 2 count as 2: 0
                    // gives 20 ms, and the fallback 10 gives 100 ms.
                    frames.Add((composed, ToGray(composed), TimeSpan.FromMilliseconds(Math.Max(2, delay) * 10)));
                }
                return new AnimatedGifPlayer(frames);
            }
            catch (Exception ex)
            {
                Log.AddLine("AnimatedGifPlayer: " + ex.Message, Log.Mode.most);
                return null;
            }
        }

        public void Attach(Image image)
        {
            _image = image;
            _index = 0;
            Show();
            // A single frame is shown once and never starts the timer.
            if (_frames.Count > 1) _timer.Start();
        }

        public void SetGrayscale(bool grayscale)
        {
            _grayscale = grayscale;
            Show();
        }

        private void Next()
        {
            _index = (_index + 1) % _frames.Count;
            Show();
        }

        private void Show()
        {
            if (_image == null) return;
            _image.Source = _grayscale ? _frames[_index].Gray : _frames[_index].Color;
            // The interval follows the frame now shown, so each frame stays up for its own delay.
            _timer.Interval = _frames[_index].Delay;
        }

        private static int Query(BitmapMetadata? metadata, string query, int fallback)
        {
            try
            {
                // A missing tag, a failing query or a value that cannot be converted all give the
                // fallback.
                return metadata?.GetQuery(query) is { } value ? Convert.ToInt32(value) : fallback;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>Grey by luminance; transparency is kept.</summary>
        private static BitmapSource ToGray(BitmapSource source)
        {
            int stride = source.PixelWidth * 4;
            byte[] pixels = new byte[stride * source.PixelHeight];
            source.CopyPixels(pixels, stride, 0);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // Pbgra32 stores blue, green, red, then alpha, so the weights go in that order and
                // alpha at i + 3 is kept. The weights sum to 1, so y never exceeds the largest
                // channel and stays a valid premultiplied value. Opaque pure red (0, 0, 255) gives
                // 76.
                byte y = (byte)(0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2]);
                pixels[i] = pixels[i + 1] = pixels[i + 2] = y;
            }
            BitmapSource gray = BitmapSource.Create(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32, null, pixels, stride);
            gray.Freeze();
            return gray;
        }
    }
}
