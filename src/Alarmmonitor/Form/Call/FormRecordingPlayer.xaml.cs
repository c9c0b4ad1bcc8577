/*
 * Opens the audio files listed in a recording's info file and builds one row per opened track plus
 * a mix row. It plays them together through one mixer, whose volume for each track follows that
 * track's row controls. Load keeps each opened reader in _tracks, in the same order as the paths
 * handed to the background peak reader, so waveforms are paired with rows by index. The output is
 * created on the first Play and reads from the same readers that seeks move, so playback, the
 * position display and seeking share one current time. A 100 ms timer calls Refresh during
 * playback; Refresh both updates the display and pauses at the end, because the padded mixer
 * inputs keep returning full buffers. Closing the window stops the timer and releases the output
 * and every reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Alarmmonitor.Class.Telephony;
using Alarmmonitor.Form.Styles;
using Localization;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Log = Alarmmonitor.Class.Log;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Plays a stored call recording with one track per party. The radio buttons
    /// choose what to listen to: one track alone or the mix of all of them; in the
    /// mix, each track can be muted or turned up or down.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class FormRecordingPlayer : Window
    {
        /// <summary>
        /// One opened track holds its entry from the info file, the reader that playback and
        /// seeking move, the volume stage the mixer reads through, and the row controls that
        /// ApplyVolumes reads; soloBox holds the row's mute check box. Track fills in the controls
        /// after construction, so they stay null until the rows are built.
        /// </summary>
        private sealed class TrackEntry
        {
            public RecordingTrack track = null;
            public AudioFileReader reader = null;
            public VolumeSampleProvider volumeProvider = null;
            public RadioButton radio;
            public CheckBox soloBox;
            public Slider volumeSlider;
            public WaveformView waveform;
        }

        /// <summary>
        /// The tracks that could be opened, in the order of the recording.
        /// </summary>
        private readonly List<TrackEntry> _tracks = new List<TrackEntry>();

        /// <summary>
        /// How many columns each waveform is drawn with.
        /// </summary>
        private const int _peakCount = 4000;

        /// <summary>
        /// The waveform of all the tracks together, in the mix row.
        /// </summary>
        private WaveformView _mixWave;

        /// <summary>
        /// Ticks every 100 ms during playback so Refresh can move the position marks and catch the
        /// end of the recording; it is started and stopped together with the output.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) }; 
        private RadioButton _mixRadio;
        /// <summary>
        /// Start creates this on the first Play and Release sets it back to null, so null means no
        /// output exists yet.
        /// </summary>
        private WaveOutEvent _output;
        private MixingSampleProvider _mix;
        /// <summary>
        /// Length of the longest opened track; seeks by fraction and the end test are measured
        /// against it.
        /// </summary>
        private TimeSpan _total;

        /// <summary>
        /// The handlers are attached before Load, so the timer and the close cleanup are in place
        /// even when Load returns early.
        /// </summary>
        public FormRecordingPlayer(string infoFile)
        {
            InitializeComponent();
            _timer.Tick += Timer_Tick;
            Closed += Closed_Window;
            Load(infoFile);
        }

        /// <summary>
        /// True when at least one track of the recording is still on storage.
        /// </summary>
        public static bool CanPlay (string infoFile)
        {
            // Returns false for an unreadable info file or one with no tracks; otherwise returns
            // true as soon as any listed file exists beside the info file. It does not open the
            // files, so Load may still find none of them playable.
            RecordingInfo info = RecordingInfo.Load(infoFile);
            if (info == null || info.Tracks.Count == 0)
                return false;

            // Track file names are relative to the info file's folder; when that folder cannot be
            // found, a fixed string from the table is used instead.
            string dir = Path.GetDirectoryName(infoFile) ?? StringTable.GetCachedString20();

            return info.Tracks.Any(track => File.Exists(Path.Combine(dir, track.File)));
        }

        private void Load (string infoFile)
        {
            // An unreadable info file leaves the window with only a message and Play disabled.
            RecordingInfo info = RecordingInfo.Load(infoFile);
            if (info == null)
            {
                titleText.Text = StringTable.Sq();
                playButton.IsEnabled = false;

                return;
            }

            string dir            = Path.GetDirectoryName(infoFile) ?? StringTable.GetCachedString20();
            IList<string> paths   = new List<string>();
            // A blank name, or one equal to the number, shows the number alone; otherwise the name
            // is followed by the number, set between two fixed strings.
            string        caller = string.IsNullOrWhiteSpace(info.Name) || info.Name == info.Number ? info.Number : info.Name + StringTable.GetCachedString284() + info.Number + StringTable.GetCachedString126();
            // An empty caller, such as a blank number with no name, falls back to a fixed title.
            titleText.Text       = caller.Length > 0 ? caller : StringTable.rU();
            // Start time, direction and duration are joined by a fixed separator; the duration
            // uses the same time format as the position display.
            dateText.Text        = $"{info.Started.ToString(StringTable.fH())}{StringTable.Pd()}{(info.Outgoing ? StringTable.RO() : StringTable.Rn())}{StringTable.Pd()}{TimeSpan.FromSeconds(info.Seconds).ToString(StringTable.RY())}";
            // Missing files and files that fail to open are logged and skipped, so _tracks and
            // paths hold only the opened tracks, in the same order; LoadWaveforms relies on that
            // order to pair peaks with rows.
            foreach (RecordingTrack track in info.Tracks)
            {
                string path = Path.Combine(dir, track.File);
                if (!File.Exists(path))
                {
                    Log.AddLine(StringTable.SR() + track.File, Log.Mode.most, StringTable.GetCachedString45(), null, info.Id, default, null, StringTable.ec(), StringTable.Sr());

                    continue;
                }

                try
                {
                    // Each opened reader stays open for playback and seeking until Release
                    // disposes it.
                    AudioFileReader audio = new AudioFileReader(path);
                    _tracks.Add(new TrackEntry { 
                        track = track, 
                        reader = audio, 
                        volumeProvider = new VolumeSampleProvider(audio) 
                    });
                    paths.Add(path);
                }
                catch (Exception error)
                {
                    Log.AddLine(StringTable.SS() + error.Message, Log.Mode.most, StringTable.GetCachedString45(), null, track.File, default, null, StringTable.ec(), StringTable.Sr());
                }
            }
            // With nothing opened, the window shows a message, Play stays disabled and no rows are
            // built.
            if (_tracks.Count == 0)
            {
                titleText.Text = StringTable.Ss();
                playButton.IsEnabled = false;

                return;
            }

            // The whole recording lasts as long as its longest track; for example, tracks of 42 s
            // and 45 s give 45 s.
            _total = _tracks.Max(player => player.reader.TotalTime);
            // The rows come first because Refresh and the peaks both write into the waveforms they
            // create. LoadWaveforms is started without awaiting it, so the window opens while the
            // peaks are still being read.
            RebuildTracks();
            Refresh();
            LoadWaveforms(paths.ToArray());
        }

        /// <summary>
        /// Fills the list with the mix row and then one row for each track.
        /// </summary>
        private void RebuildTracks ()
        {
            // The mix row is added first, so its radio button, checked from the start, joins the
            // shared group before the track buttons do. ApplyVolumes then runs once every control
            // exists and gives each unmuted track its slider level.
            trackPanel.Children.Add(Mixrow());
            foreach (TrackEntry player in _tracks)
                trackPanel.Children.Add(Track(player));

            ApplyVolumes();
        }

        private UIElement Mixrow ()
        {
            Grid grid = CreateGrid();
            ((Panel)grid).Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = StringTable.ST(), FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White) },
                    new TextBlock { Text = _tracks.Count + StringTable.St(), FontSize = 12, Margin = new Thickness(0, 2, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 160)) }
                }
            });
            // The label stack is the grid's first child and goes in the name column; the mix row
            // leaves the mute and level columns empty.
            Grid.SetColumn((UIElement)((Panel)grid).Children[0], 0);
            // The Checked handler is attached after the initializer sets IsChecked, so this
            // initial check does not call ApplyVolumes before the track rows exist.
            _mixRadio = new RadioButton
            {
                Content = StringTable.SU(),
                GroupName = StringTable.Su(),
                IsChecked = true,
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)TryFindResource(StringTable.GetCachedString270())
            };
            ((ToggleButton)_mixRadio).Checked += Mix_Checked;
            Grid.SetColumn((UIElement)_mixRadio, 1);
            ((Panel)grid).Children.Add((UIElement)_mixRadio);
            // The mix waveform sits in the last, star-sized column, so it lines up with the track
            // waveforms below it; a click on it seeks every track.
            _mixWave = new WaveformView { Height = 58, Fill = new SolidColorBrush(Color.FromRgb(122, 122, 122)) };
            _mixWave.Seek += Seek;
            Grid.SetColumn((UIElement)_mixWave, 4);
            ((Panel)grid).Children.Add((UIElement)_mixWave);

            return Row((UIElement)grid, Color.FromRgb(51, 51, 56));
        }

        private UIElement Track (TrackEntry player)
        {
            // The name label stays in column 0 by default; a name too long for that column is cut
            // off with an ellipsis.
            Grid grid = CreateGrid();
            ((Panel)grid).Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = player.track.Name, FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = new SolidColorBrush(Colors.White) },
                    new TextBlock { Text = player.track.Kind == StringTable.SV() ? StringTable.SW() : StringTable.Sv(), FontSize = 12, Margin = new Thickness(0, 2, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 160)) }
                }
            });
            // Shares the mix button's group, so checking it unchecks the mix button or any other
            // track button; only Checked is handled, because the newly chosen button raises it.
            RadioButton radio = new RadioButton
            {
                Content = StringTable.Sw(),
                GroupName = StringTable.Su(),
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)TryFindResource(StringTable.GetCachedString270())
            };
            CheckBox mute = new CheckBox
            {
                Content = StringTable.SX(),
                Margin = new Thickness(10, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)TryFindResource(StringTable.TextAt1013())
            };
            // The slider value is used directly as the volume factor: 1 leaves the track as
            // recorded, 2 doubles its samples and 0 silences it.
            Slider level = new Slider
            {
                Minimum = 0,
                Maximum = 2,
                Value = 1,
                Width = 90,
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)TryFindResource(StringTable.Sx()),
                IsSnapToTickEnabled = false,
                SmallChange = 0.05,
                LargeChange = 0.2
            };
            WaveformView wave = new WaveformView 
            { 
                Fill = new SolidColorBrush(player.track.Kind == StringTable.SV() ? Color.FromRgb(200, 160, 64) : Color.FromRgb(76, 143, 208)) 
            };
            wave.Seek += Seek;            
            // Stored on the entry so that ApplyVolumes and Refresh can reach this row's controls
            // later.
            player.radio = radio;
            player.soloBox = mute;
            player.volumeSlider = level;
            player.waveform = wave;

            radio.Checked += TrackChange;
            // Both Checked and Unchecked are handled, because unmuting must restore the track's
            // level as well.
            mute.Checked += Toggle_Changed;
            mute.Unchecked += Toggle_Changed;
            level.ValueChanged += Slider_Changed;
            Grid.SetColumn((UIElement)radio, 1);
            Grid.SetColumn((UIElement)mute, 2);
            Grid.SetColumn((UIElement)level, 3);
            Grid.SetColumn((UIElement)wave, 4);
            ((Panel)grid).Children.Add((UIElement)radio);
            ((Panel)grid).Children.Add((UIElement)mute);
            ((Panel)grid).Children.Add((UIElement)level);
            ((Panel)grid).Children.Add((UIElement)wave);

            return Row((UIElement)grid, player.track.Kind == StringTable.SV() ? Color.FromRgb(56, 58, 48) : Color.FromRgb(58, 58, 58));
        }

        /// <summary>
        /// One grid with the fixed column definitions every track and the mix share,
        /// so the name, the radio button, the mute and the level line up.
        /// </summary>
        private static Grid CreateGrid()
        {
            // Columns: 0 for the name, 1 for the radio button, 2 for mute, 3 for level, and 4 for
            // the waveform, which takes the rest of the width.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            return grid;
        }

        /// <summary>
        /// A rounded row in the list of tracks, with a gap below it.
        /// </summary>
        private static Border Row (UIElement content, Color color)
        {
            Border border = new Border
            {
                Background = new SolidColorBrush(color),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8),
                Child = content
            };

            return border;
        }

        /// <summary>
        /// Reads the peaks of every track and of the mix off the UI thread and
        /// hands them to the waveforms.
        /// </summary>
        private async Task LoadWaveforms(string[] paths)
        {
            try
            {
                // ReadPeaks runs on a pool thread; ConfigureAwait(true) brings the rest of the
                // method back to the UI thread, where the waveform controls may be touched.
                WaveformPeaks set = await Task.Run(() => ReadPeaks(paths)).ConfigureAwait(true);
                if (set == null)
                    return;

                // Peaks are paired with rows by index, which works because paths was filled in
                // _tracks order. The _tracks.Count bound also covers a window closed before the
                // peaks arrive, since Release empties the list.
                for (int index = 0; index < _tracks.Count && index < set.channelPeaks.Length; index++)
                    _tracks[index].waveform?.SetPeaks(set.channelPeaks[index]);

                _mixWave?.SetPeaks(set.mixPeaks);
            }
            catch (Exception error)
            {
                Log.AddLine(StringTable.BEs() + error.Message, Log.Mode.most, StringTable.GetCachedString45(), null, null, default, null, StringTable.BET(), StringTable.Sr());
            }
        }

        /// <summary>
        /// The peaks of each track and of their sum, one value per waveform column.
        /// </summary>
        private sealed class WaveformPeaks
        {
            public float[][] channelPeaks = Array.Empty<float[]>();
            public float[] mixPeaks = Array.Empty<float>();
        }

        /// <summary>
        /// Walks the files once, in step with one another, and keeps the loudest
        /// peak of each column, needing only one block of each at a time. The mix
        /// is the sum of all the tracks, clipped to full scale.
        /// </summary>
        private static WaveformPeaks ReadPeaks (string[] paths)
        {
            // Opens its own readers instead of the playback ones, so reading the peaks does not
            // move the playback position; the finally block disposes them on every path.
            List<AudioFileReader> readers = new List<AudioFileReader>();
            try
            {
                foreach (string path in paths)
                    readers.Add(new AudioFileReader(path));
                if (readers.Count == 0)
                    return null;

                // Length counts bytes of float samples, so dividing by 4 gives the number of
                // sample values in the longest file; for example, 1,600,000 bytes give 400,000
                // values.
                long total = readers.Max(audio => audio.Length / sizeof(float));
                if (total <= 0)
                    return null;

                // Sample values per waveform column: 400,000 values over 4000 columns give 100
                // each. A file shorter than 4000 values gives a block below 1, which leaves some
                // columns at zero.
                double block   = (double)total / _peakCount;
                WaveformPeaks result = new WaveformPeaks { channelPeaks = new float[readers.Count][], mixPeaks = new float[_peakCount] };
                for (int index = 0; index < readers.Count; index++)
                    result.channelPeaks[index] = new float[_peakCount];

                // One 8192-value buffer per reader plus a shared sum buffer; each pass reads one
                // block from every file, so the tracks stay aligned sample by sample.
                float[][] samples = new float[readers.Count][];
                for (int index = 0; index < readers.Count; index++)
                    samples[index] = new float[8192];

                float[] sum  = new float[8192];
                long passed = 0;
                while (passed < total)
                {
                    // The sum must restart from zero on each pass, because a shorter read adds
                    // only into its own first values.
                    Array.Clear(sum);
                    int heard = 0;
                    for (int index = 0; index < readers.Count; index++)
                    {
                        // A track that has ended reads fewer values or none; heard keeps the
                        // longest read, so the pass covers every track that is still going.
                        int each = readers[index].Read(samples[index], 0, 8192);
                        if (each > heard)
                            heard = each;

                        for (int sample = 0; sample < each; sample++)
                        {
                            sum[sample] += samples[index][sample];

                            // The column is the running sample index divided by the block size;
                            // for example, passed 8192 and sample 108 with block 100 give column
                            // 83. Rounding can reach 4000 at the very end, so the result is
                            // clamped to the last column.
                            int pixel = (int)((passed + sample) / block);
                            if (pixel >= _peakCount)
                                pixel = _peakCount - 1;

                            float otherLevel = Math.Abs(samples[index][sample]);
                            if (otherLevel > result.channelPeaks[index][pixel])
                                result.channelPeaks[index][pixel] = otherLevel;
                        }
                    }
                    // The loop stops once no file yields anything, even if total has not been
                    // reached.
                    if (heard == 0)
                    {
                        break;
                    }

                    for (int sample = 0; sample < heard; sample++)
                    {
                        int pixel = (int)((passed + sample) / block);
                        if (pixel >= _peakCount)
                            pixel = _peakCount - 1;

                        // The mix peak is the absolute sum clipped to 1; for example, two tracks
                        // at 0.7 and 0.6 sum to 1.3 and are drawn as 1.
                        float level = Math.Min(1F, Math.Abs(sum[sample]));
                        if (level > result.mixPeaks[pixel])
                            result.mixPeaks[pixel] = level;
                    }
                    // Advancing by the longest read keeps the next pass's column numbers in step
                    // with the longest track that is still running.
                    passed += heard;
                }
                Scale(result);

                return result;
            }
            catch (Exception error)
            {
                Log.AddLine(StringTable.SY() + error.Message, Log.Mode.most, StringTable.GetCachedString45(), null, null, default, null, StringTable.Sy(), StringTable.Sr());

                return null;
            }
            finally
            {
                // Each reader is disposed on its own, so one failing file does not leave the
                // others open.
                foreach (AudioFileReader file in readers)
                {
                    try
                    {
                        file.Dispose();
                    }
                    catch (Exception error)
                    {
                        Log.AddLine(StringTable.SZ() + error.Message, Log.Mode.all, StringTable.GetCachedString45(), null, null, default, null, StringTable.Sy(), StringTable.Sr());
                    }
                }
            }
        }

        /// <summary>
        /// Scales the tracks by their common loudest peak and the mix by its own,
        /// drawing each on a square-root scale so quiet speech stays visible.
        /// </summary>
        private static void Scale (WaveformPeaks set)
        {
            // All tracks share one loudest peak, so a quiet party stays quieter than a loud one.
            // For example, a loudest peak of 0.25 gives factor 4; a peak of 0.0625 becomes 0.25
            // and then its square root, 0.5.
            float loudest = 0F;
            foreach (float[] peaks in set.channelPeaks)
            {
                foreach (float peak in peaks)
                {
                    if (peak > loudest)
                        loudest = peak;
                }
            }
            // Below 0.0005 the tracks count as silent and keep their raw peaks; returning here
            // also leaves the mix unscaled.
            if (loudest < 0.0005F)
                return;

            float factor = 1F / loudest;
            foreach (float[] peaks in set.channelPeaks)
            {
                for (int index = 0; index < peaks.Length; index++)
                    peaks[index] = (float)Math.Sqrt(Math.Min(1F, peaks[index] * factor));
            }

            // The mix is scaled by its own loudest column, so it fills its row whatever the track
            // levels are.
            float mixLoudest = set.mixPeaks.Length == 0 ? 0F : set.mixPeaks.Max();
            if (mixLoudest < 0.0005F)
                return;

            float mixFactor = 1F / mixLoudest;
            for (int index = 0; index < set.mixPeaks.Length; index++)
                set.mixPeaks[index] = (float)Math.Sqrt(Math.Min(1F, set.mixPeaks[index] * mixFactor));
        }

        /// <summary>
        /// Applies the radio button, the mute and the slider of each track: a chosen
        /// track plays alone at the level of its slider; with the mix chosen, every
        /// track that is not muted plays at its level.
        /// </summary>
        private void ApplyVolumes ()
        {
            // chosen is the track whose radio button is checked, or null while the mix button is
            // checked.
            TrackEntry chosen = _tracks.FirstOrDefault(player => player.radio?.IsChecked == true);
            foreach (TrackEntry player in _tracks)
            {
                // With the mix chosen, a track is heard unless it is muted; with a track chosen,
                // only that track is heard and the mute boxes are ignored.
                bool audible = chosen == null ? player.soloBox?.IsChecked != true : player == chosen;
                // A heard track plays at its slider value, or at 1 if its row has no slider yet;
                // for example, a slider at 0.5 halves the track's samples, and an unheard track
                // gets 0.
                player.volumeProvider.Volume = audible ? (float)(player.volumeSlider?.Value ?? 1) : 0F;
                // The mute boxes can be used only while the mix is chosen, matching the rule
                // above.
                if (player.soloBox != null)
                    player.soloBox.IsEnabled = chosen == null;
            }
        }

        /// <summary>
        /// Starts the playback over from the beginning when it has run down, pause
        /// or continue on any other press.
        /// </summary>
        private void Play_Click(object sender, RoutedEventArgs ev)
        {
            // A press during playback pauses and stops the timer; the output and the readers'
            // positions are kept for the next press.
            if (_output?.PlaybackState == PlaybackState.Playing)
            {
                _output.Pause();
                _timer.Stop();
                playButton.Content = StringTable.Sz();

                return;
            }

            // The output is built on the first press only; if that fails, Start has already logged
            // the error and released everything.
            if (_output == null && !Start())
                return;

            // A finished recording is rewound to the start before playing, so pressing Play after
            // the end replays it.
            if (Ended())
                Seek(TimeSpan.Zero);

            try
            {
                _output.Play();
                _timer.Start();
                playButton.Content = StringTable.sA();
            }
            catch (Exception error)
            {
                Log.AddLine(StringTable.sa() + error.Message, Log.Mode.minimal, StringTable.GetCachedString45(), null, null, default, null, StringTable.sB(), StringTable.Sr());
                DarkMessageBox.Show(StringTable.sb() + error.Message, StringTable.rU(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, this);
            }
        }

        /// <summary>
        /// Sets up the output that mixes all the tracks, each behind its own
        /// volume control.
        /// </summary>
        private bool Start()
        {
            try
            {
                // The mixer takes its format from the first track, and NAudio's AddMixerInput
                // throws for an input in a different format, which lands in the catch below.
                // ReadFully and the silence padding together keep every read full, so the output
                // never runs out on its own; Refresh pauses it at the end instead.
                _mix = new MixingSampleProvider(_tracks[0].volumeProvider.WaveFormat) { ReadFully = true };
                foreach (TrackEntry player in _tracks)
                    _mix.AddMixerInput(new SilencePaddingProvider(player.volumeProvider));

                _output = new WaveOutEvent { DesiredLatency = 150 };
                // The mix is resampled to 48000 Hz and then copied to two channels;
                // MonoToStereoSampleProvider accepts only a one-channel source.
                _output.Init(new MonoToStereoSampleProvider(new WdlResamplingSampleProvider(_mix, 48000)));
                _output.PlaybackStopped += PlaybackStopped;

                return true;
            }
            catch (Exception error)
            {
                Log.AddLine(StringTable.sC() + error.Message, Log.Mode.minimal, StringTable.GetCachedString45(), null, null, default, null, StringTable.sc(), StringTable.Sr());
                // Release also disposes every track reader and empties _tracks, so after a failure
                // here the window holds no tracks.
                Release();

                return false;
            }
        }

        /// <summary>
        /// Rewinds every track to the start without pausing; if playback is running, it carries on
        /// from the beginning.
        /// </summary>
        private void Stop_Click (object sender, RoutedEventArgs ev) => Seek(TimeSpan.Zero);

        /// <summary>
        /// Seeks to a fraction of the whole recording's length, as clicked on a
        /// waveform.
        /// </summary>
        private void Seek (double fraction) => Seek(TimeSpan.FromSeconds(_total.TotalSeconds * fraction));

        /// <summary>
        /// Puts all the tracks at the same point, each clamped to its own length.
        /// </summary>
        private void Seek (TimeSpan point)
        {
            foreach (TrackEntry player in _tracks)
            {
                try
                {
                    // A point past a shorter track's end is clamped to that track's length; for
                    // example, seeking to 44 s leaves a 42 s track at its end while a 45 s track
                    // plays on. A track that fails is logged, and the other tracks still move.
                    player.reader.CurrentTime = point > player.reader.TotalTime ? player.reader.TotalTime : point;
                }
                catch (Exception error)
                {
                    Log.AddLine(StringTable.sD() + error.Message, Log.Mode.most, StringTable.GetCachedString45(), null, player.track.File, default, null, StringTable.sd(), StringTable.Sr());
                }
            }

            // Refresh shows the new time and marks at once, even while paused.
            Refresh();
        }

        /// <summary>
        /// True once the playback has run down to its end.
        /// </summary>
        private bool Ended() => _tracks.Count > 0 && _tracks.Max(player => player.reader.CurrentTime) >= _total - TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// Shows the position and makes the playback stop itself when it comes to
        /// the end.
        /// </summary>
        private void Refresh()
        {
            if (_tracks.Count == 0)
                return;

            // The track that has got furthest sets the shown position, because shorter tracks stop
            // at their own ends.
            TimeSpan point = _tracks.Max(player => player.reader.CurrentTime);
            // Ended allows 50 ms of slack, so a 60 s recording counts as ended from 59.95 s.
            // Pausing here is what stops playback at the end, because the mixer keeps producing
            // silence.
            if (_output?.PlaybackState == PlaybackState.Playing && Ended())
            {
                _output.Pause();
                _timer.Stop();
                playButton.Content = StringTable.Sz();
            }

            timeText.Text = $"{point.ToString(StringTable.RY())}{StringTable.GetCachedString123()}{_total.ToString(StringTable.RY())}";
            // The waveform marks take a fraction of the whole length; for example, 15 s of 60 s
            // gives 0.25. A zero total gives 0 rather than a division by zero.
            double fraction = _total.TotalSeconds <= 0 ? 0 : point.TotalSeconds / _total.TotalSeconds;
            if (_mixWave != null)
                _mixWave.Position = fraction;

            foreach (TrackEntry player in _tracks)
            {
                if (player.waveform != null)
                    player.waveform.Position = fraction;
            }
        }

        private void Release()
        {
            // The output is stopped before it is disposed; the fields are cleared in finally, so a
            // failed dispose still leaves no stale output behind.
            try
            {
                _output?.Stop();
                _output?.Dispose();
            }
            catch (Exception error)
            {
                Log.AddLine(StringTable.sE() + error.Message, Log.Mode.most, StringTable.GetCachedString45(), null, null, default, null, StringTable.se(), StringTable.Sr());
            }
            finally
            {
                _output = null;
                _mix    = null;
            }
            // Each reader is disposed on its own, so one failure does not skip the rest; clearing
            // the list afterwards makes Refresh and Ended treat the window as empty.
            foreach (TrackEntry player in _tracks)
            {
                try
                {
                    player.reader.Dispose();
                }
                catch (Exception error)
                {
                    Log.AddLine(StringTable.SZ() + error.Message, Log.Mode.all, StringTable.GetCachedString45(), null, player.track.File, default, null, StringTable.se(), StringTable.Sr());
                }
            }

            _tracks.Clear();
        }

        /// <summary>
        /// Passes the source's samples through and fills the rest of the request with zeros; the
        /// array Read reports the full count. The mixer therefore never sees an input end, so a
        /// shorter track turns silent instead of being dropped, and seeking back brings it in
        /// again.
        /// </summary>
        private sealed class SilencePaddingProvider (ISampleProvider provider) : ISampleProvider
        {
            private readonly ISampleProvider _source = provider;
            public WaveFormat WaveFormat => _source.WaveFormat;
            public int Read(Span<float> buffer) => NAudioExtensions.ReadInto(buffer, Read);

            /// <inheritdoc/>
            public int Read(float[] buffer, int offset, int count)
            {
                int heard = _source.Read(buffer, offset, count);
                for (int index = heard; index < count; index++)
                    buffer[offset + index] = 0;

                return count;
            }
        }

        private void Timer_Tick(object sender, EventArgs ev) => Refresh();

        /// <summary>
        /// The timer is stopped before Release, so no tick reads from readers that are being
        /// disposed.
        /// </summary>
        private void Closed_Window(object sender, EventArgs ev)
        {
            _timer.Stop();
            Release();
        }

        /// <summary>
        /// The four control handlers each recompute every track's volume from the current state of
        /// all the controls.
        /// </summary>
        private void Mix_Checked(object sender, RoutedEventArgs ev) => ApplyVolumes();

        private void TrackChange(object sender, RoutedEventArgs ev) => ApplyVolumes();

        private void Toggle_Changed(object sender, RoutedEventArgs ev) => ApplyVolumes();

        private void Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> ev) => ApplyVolumes();

        /// <summary>
        /// NAudio may raise this event off the UI thread, so the button and timer updates are
        /// queued to the dispatcher.
        /// </summary>
        private void PlaybackStopped(object sender, StoppedEventArgs ev)
        {
            Dispatcher.BeginInvoke(new Action(_finish));
        }

        /// <summary>
        /// Runs on the UI thread once the output has stopped and puts the button back to the same
        /// text used when pausing.
        /// </summary>
        private void _finish()
        {
            _timer.Stop();
            playButton.Content = StringTable.Sz();
        }
    }
}
