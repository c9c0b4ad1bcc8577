/*
 * Shows a 4 by 3 grid of status tiles for one radio device and sends a tile's status value when
 * the tile is pressed and held until the ripple animation finishes. Releasing the tile or moving
 * off it before then cancels the send. A one-second timer keeps the destination text current and
 * starts a new lookup when the device group changes. HomeModeDisplayStore updates move the
 * highlight to the tile matching the status the device reports. lastActiveTile and tileByKey let
 * every path find and highlight tiles by key. Each send to a destination runs under a shared modem
 * gate, between a setup command and a closing command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using windows = System.Windows.Controls.Canvas;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.SerialCom;
using Localization;

namespace Alarmmonitor.Form
{
    public partial class StatusSendWindow : Window
    {
        /// <summary>
        /// Hold time: the ripple reaches full size after this many milliseconds, and reaching it
        /// triggers the send.
        /// </summary>
        private const double RippleDurationMs = 1000d;
        /// <summary>
        /// Final ripple radius, so the ellipse ends 180 units wide.
        /// </summary>
        private const double RippleMaxRadius = 90d;

        /// <summary>
        /// Tile backgrounds: the normal brush when idle, the touch brush while held, and the active
        /// brush for the status last sent or reported.
        /// </summary>
        private static readonly SolidColorBrush NormalBrush = new(Color.FromRgb(58, 58, 58));
        private static readonly SolidColorBrush TouchBrush = new(Color.FromRgb(80, 80, 80));
        private static readonly SolidColorBrush ActiveBrush = new(Color.FromRgb(46, 204, 113));
        private static readonly SolidColorBrush BorderBrush = new(Color.FromRgb(102, 102, 102));
        /// <summary>
        /// Semi-transparent fill (alpha 110 of 255) for the ripple ellipse.
        /// </summary>
        private static readonly SolidColorBrush TouchDotBrush = new(Color.FromArgb(110, 77, 163, 255));

        /// <summary>
        /// Tile labels, row by row. Each label also serves as the tile key in tileByKey,
        /// RadioStatusValues and RadioLastStatusStore. The array's dimensions set the grid shape in
        /// BuildStatusGrid.
        /// </summary>
        private static readonly string[,] StatusGridLayout =
        {
            { StringTable.GetCachedString310(), StringTable.Fa(), StringTable.FB() },
            { StringTable.Fb(), StringTable.FC(), StringTable.Fc() },
            { StringTable.FD(), StringTable.Fd(), StringTable.FE() },
            { StringTable.Fe(), StringTable.GetCachedString14(), StringTable.FF() }
        };

        /// <summary>
        /// Minimum gap between on-demand reads for the same group in FetchStatusDestinationsAsync.
        /// Within this gap the bare group is used instead.
        /// </summary>
        private static readonly TimeSpan GatewayOnDemandRetryCooldown = TimeSpan.FromMinutes(10);

        private readonly ComToMotorola radioDevice;
        public ComToMotorola Device { get { return radioDevice; } }

        /// <summary>
        /// Hold state, non-null only between a left press and FinishCapture. captureBorder also
        /// blocks a second press while one is tracked.
        /// </summary>
        private Border? captureBorder;
        private Ellipse? animatedDot;
        private DispatcherTimer? captureTimer;
        private Stopwatch? captureSw;
        /// <summary>
        /// Ripple center in RippleCanvas coordinates, fixed at press time.
        /// </summary>
        private Point dotCenter;
        private DispatcherTimer? statusByteRefresh_Timer;
        /// <summary>
        /// The tile that is currently highlighted. Cancelling a hold on it restores the active
        /// brush instead of the normal one.
        /// </summary>
        private Border? lastActiveTile;
        /// <summary>
        /// False until the first refresh, so the first call always starts a destination load even
        /// when the group equals the initial LastGatewayGroup.
        /// </summary>
        private bool GatewayGridInitialized;

        private readonly Dictionary<string, Border> tileByKey = new Dictionary<string, Border>();
        /// <summary>
        /// Group for which the last load started, and the text of the last resolved destinations
        /// shown in DeviceText.
        /// </summary>
        private string LastGatewayGroup = StringTable.GetCachedString20();
        private string LastGatewayData = StringTable.er();
        /// <summary>
        /// Group and time of the last on-demand read, used for the cooldown. MinValue lets the
        /// first read through.
        /// </summary>
        private string lastOnDemandGroup = StringTable.GetCachedString20();
        private DateTime lastOnDemandRead = DateTime.MinValue;

        public StatusSendWindow(ComToMotorola device)
        {
            // The grid is built before any status is loaded, so tileByKey already holds every tile
            // when the highlight is chosen.
            InitializeComponent();
            radioDevice = device;
            BuildStatusGrid();
            LoadGroupAddressInfo();
            LoadSelectedGroupStatusByte();

            statusByteRefresh_Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            statusByteRefresh_Timer.Tick += StatusByteRefresh_Timer_Tick;
            statusByteRefresh_Timer.Start();

            // This is a static event, so the Closed handler unsubscribes to stop updates reaching
            // a closed window. The refresh timer is stopped there as well.
            HomeModeDisplayStore.Updated += OnHomeDisplaysUpdated;
            Closed += (s, e) =>
            {
                HomeModeDisplayStore.Updated -= OnHomeDisplaysUpdated;
                statusByteRefresh_Timer?.Stop();
                statusByteRefresh_Timer = null;
            };
        }

        private void StatusByteRefresh_Timer_Tick(object? sender, EventArgs e)
        {
            LoadGroupAddressInfo();
        }

        /// <summary>
        /// Resets the previous highlight unless it is the same tile, then paints the given tile
        /// active.
        /// </summary>
        private void ApplyActiveTile(Border tile)
        {
            if (lastActiveTile != null && !ReferenceEquals(lastActiveTile, tile))
                lastActiveTile.Background = NormalBrush;
            tile.Background = ActiveBrush;
            lastActiveTile = tile;
        }

        /// <summary>
        /// Always shows the cached destination text first. A new load starts only on the first call
        /// or when the group differs; a null group counts as the default string. The load is not
        /// awaited, so its result appears on a later tick.
        /// </summary>
        private void LoadGroupAddressInfo()
        {
            DeviceText.Text = StringTable.eS() + LastGatewayData;
            if (!GatewayGridInitialized || (Device.Group ?? StringTable.GetCachedString20()) != LastGatewayGroup)
            {
                GatewayGridInitialized = true;
                LastGatewayGroup = Device.Group ?? StringTable.GetCachedString20();
                _ = LoadGatewayGridAsync();
            }
        }

        /// <summary>
        /// Resolves the destinations and stores a joined, readable description in LastGatewayData.
        /// An empty result or any exception stores the fallback text, so nothing escapes the
        /// discarded task.
        /// </summary>
        private async Task LoadGatewayGridAsync()
        {
            try
            {
                List<string> addresses = await FetchStatusDestinationsAsync();
                LastGatewayData = addresses.Count == 0
                    ? StringTable.EV()
                    : string.Join(StringTable.GetCachedString59(), addresses.Select(DescribeAddress));
            }
            catch
            {
                LastGatewayData = StringTable.EV();
            }
        }

        /// <summary>
        /// Blank addresses give a fixed text, and a known group gives its name. Otherwise the short
        /// form is parsed as a number, and a subscriber with a non-empty display name is used. If
        /// nothing matches, the raw address is returned; a non-numeric short form skips the
        /// subscriber lookup.
        /// </summary>
        private static string DescribeAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return StringTable.GetCachedString268();
            RadioGroupEntry? group = RadioGroupStore.FindGroupAnyRadio(address);
            if (group != null) return group.Name;
            string shortId = TetraId.Short(address);
            if (int.TryParse(shortId, out int issi))
            {
                Subscriber? subscriber = Subscriber.GetSubscriberFromIssi(issi);
                if (subscriber != null && subscriber.DisplayName.Length > 0) return subscriber.DisplayName;
            }
            return address;
        }

        /// <summary>
        /// Updates for other ports are ignored (case-insensitive id compare). The rest are run on
        /// the UI thread through Dispatcher.Invoke, which blocks the caller until the highlight is
        /// reloaded.
        /// </summary>
        private void OnHomeDisplaysUpdated(string comPort, string display)
        {
            if (!string.Equals(comPort, Device.Id, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.Invoke(LoadSelectedGroupStatusByte);
        }

        /// <summary>
        /// The status reported through HomeModeDisplayStore comes first. It is mapped back to a
        /// tile key by a case-insensitive value match, and if a tile is found it is highlighted and
        /// the method returns. Otherwise the last status sent from this window is shown with a
        /// different suffix. With neither, the neutral text appears and the highlight is left as it
        /// was.
        /// </summary>
        private void LoadSelectedGroupStatusByte()
        {
            var status = HomeModeDisplayStore.MatchStatus(Device.Id);
            if (status != null)
            {
                // On no match, FirstOrDefault over key-value pairs returns a default pair whose
                // Key is null, which the next check catches.
                var map = RadioStatusValues.Values.FirstOrDefault(kv => string.Equals(kv.Value, status.StatusValue, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(map.Key) && tileByKey.TryGetValue(map.Key, out var activeB))
                {
                    ApplyActiveTile(activeB);
                    ApplyStatusHintAndPresentationState(status.StatusName, StringTable.GetCachedString446());
                    return;
                }
            }
            RadioLastStatusStore.Entry? lastStatus = RadioLastStatusStore.GetLast(Device.Id);
            if (lastStatus == null || string.IsNullOrEmpty(lastStatus.Key))
            {
                ApplyStatusHintAndPresentationState(null, null);
            }
            else
            {
                // If no known status has this value, the raw stored value is shown as the name.
                var status2 = Status.StatusList.FirstOrDefault(s => string.Equals(s.StatusValue, lastStatus.Value, StringComparison.OrdinalIgnoreCase));
                ApplyStatusHintAndPresentationState(status2?.StatusName ?? lastStatus.Value, StringTable.GetCachedString97());
                if (tileByKey.TryGetValue(lastStatus.Key, out var lastB)) ApplyActiveTile(lastB);
            }
        }

        /// <summary>
        /// A blank name gives the neutral text whatever the suffix. The suffix and its wrapping
        /// strings are appended only when the suffix is non-blank.
        /// </summary>
        private void ApplyStatusHintAndPresentationState(string? statusName, string? radioStatusSuffix)
        {
            if (string.IsNullOrWhiteSpace(statusName))
                StatusText.Text = StringTable.es();
            else
                StatusText.Text = StringTable.eT() + statusName + (string.IsNullOrWhiteSpace(radioStatusSuffix) ? "" : StringTable.GetCachedString284() + radioStatusSuffix + StringTable.GetCachedString126());
        }

        /// <summary>
        /// One tile per layout cell, placed in the matching Grid row and column, giving 12 tiles
        /// for the 4 by 3 layout.
        /// </summary>
        private void BuildStatusGrid()
        {
            for (int row = 0; row < StatusGridLayout.GetLength(0); row++)
            {
                for (int col = 0; col < StatusGridLayout.GetLength(1); col++)
                {
                    var tile = CreateTile(StatusGridLayout[row, col]);
                    Grid.SetRow(tile, row);
                    Grid.SetColumn(tile, col);
                    StatusGrid.Children.Add(tile);
                }
            }
        }

        private Border CreateTile(string statusKey)
        {
            // Tag carries the key so handlers can recover it from the sender.
            Border border = new Border
            {
                Background = NormalBrush,
                BorderBrush = BorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(8),
                Tag = statusKey
            };

            border.Child = new TextBlock
            {
                Text = statusKey,
                Foreground = Brushes.White,
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Preview left-button events drive press-and-hold; the right button opens the key
            // editor.
            border.PreviewMouseLeftButtonDown += Border_PreviewMouseLeftButtonDown;
            border.PreviewMouseMove += Border_PreviewMouseMove;
            border.PreviewMouseLeftButtonUp += Border_PreviewMouseLeftButtonUp;
            border.MouseRightButtonUp += Border_MouseRightButtonUp;
            ToolTipService.SetToolTip(border, BuildTileTooltip(statusKey));
            // Indexer assignment means a repeated label replaces the earlier entry, so only its
            // last tile is reachable by key.
            tileByKey[statusKey] = border;

            return border;
        }

        /// <summary>
        /// A blank value gives a fixed text. Otherwise the first line is the status name with the
        /// value in the wrapper strings, or the value alone if no named status matches. The match
        /// here is exact, unlike the case-insensitive matches elsewhere.
        /// </summary>
        private static string BuildTileTooltip(string statusKey)
        {
            var hex = RadioStatusValues.GetValue(statusKey);
            if (string.IsNullOrWhiteSpace(hex)) return StringTable.et();
            var status = Status.StatusList.FirstOrDefault(s => s.StatusValue == hex);
            var codeLine = status != null && !string.IsNullOrWhiteSpace(status.StatusName)
                ? $"{status.StatusName}{StringTable.GetCachedString284()}{hex}{StringTable.GetCachedString126()}"
                : hex;
            return codeLine + Environment.NewLine + StringTable.eU();
        }

        private void Border_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border b) return;
            if (b.Tag is not string key) return;
            // Any running hold is cancelled before the modal editor opens.
            FinishCapture(restoreBackground: true);
            var editWindow = new StatusKeyEditWindow(key) { Owner = this };
            if (editWindow.ShowDialog() != true) return;
            // Rebuilt only after a confirmed edit, because the key's value may have changed.
            // e.Handled is set only on that path.
            ToolTipService.SetToolTip(b, BuildTileTooltip(key));
            e.Handled = true;
        }

        private void Border_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only one hold at a time, so a press during another hold is ignored.
            if (captureBorder != null) return;

            Border border = (Border)sender;
            // Capturing the mouse keeps move and release events coming to this tile after the
            // pointer leaves it, which the cancel logic relies on.
            border.CaptureMouse();
            captureBorder = border;
            border.Background = TouchBrush;
            dotCenter = e.GetPosition(RippleCanvas);

            // Starts at zero size and ignores hit testing, so it never takes the tile's mouse
            // events.
            animatedDot = new Ellipse { Fill = TouchDotBrush, Width = 0, Height = 0, IsHitTestVisible = false };
            windows.SetLeft(animatedDot, dotCenter.X);
            windows.SetTop(animatedDot, dotCenter.Y);
            RippleCanvas.Children.Add(animatedDot);

            captureSw = Stopwatch.StartNew();
            // Ticks about every 16 ms. Progress comes from the stopwatch, not the tick count, so
            // slow ticks do not lengthen the hold.
            captureTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            captureTimer.Tick += CaptureTimer_Tick;
            captureTimer.Start();

            e.Handled = true;
        }

        private void CaptureTimer_Tick(object? sender, EventArgs e)
        {
            if (captureSw == null || animatedDot == null) return;

            // At 500 ms progress is 0.5, the radius 45 and the ellipse 90 by 90, offset 45 left
            // and up so it stays centered. From 1000 ms progress stays at 1 and the send fires.
            double progress = Math.Min(1d, captureSw.Elapsed.TotalMilliseconds / RippleDurationMs);
            double currentRadius = RippleMaxRadius * progress;
            animatedDot.Width = currentRadius * 2;
            animatedDot.Height = currentRadius * 2;
            windows.SetLeft(animatedDot, dotCenter.X - currentRadius);
            windows.SetTop(animatedDot, dotCenter.Y - currentRadius);

            if (progress >= 1d) CompleteCapture();
        }

        private void CompleteCapture()
        {
            // Tile and key are saved before FinishCapture clears captureBorder. The touch
            // background is kept so the result below decides the color.
            Border? currentBorder = captureBorder;
            string? tileKey = currentBorder?.Tag as string;
            FinishCapture(restoreBackground: false);

            // The optional sound plays even if no value exists for the key.
            if (Alarmmonitor.Class.Settings.UseAudioStatus) AlarmJobs.AudioPlayer.Play(Alarmmonitor.Class.Settings.AudioStatusPath);
            if (currentBorder == null || tileKey == null) return;

            // On success the tile becomes active. On failure it returns to normal unless it is
            // already the highlighted tile.
            if (TryLoadByte(tileKey) && tileByKey.TryGetValue(tileKey, out var activeBorder))
                ApplyActiveTile(activeBorder);
            else if (!ReferenceEquals(currentBorder, lastActiveTile))
                currentBorder.Background = NormalBrush;
        }

        private void Border_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the held tile before the ripple completes cancels the send.
            if (captureBorder != null && ReferenceEquals(sender, captureBorder))
                FinishCapture(restoreBackground: true);
        }

        private void Border_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (captureBorder != null && ReferenceEquals(sender, captureBorder))
            {
                Point border_point = e.GetPosition(captureBorder);
                // Bounds are in the tile's own coordinates, from 0,0 to its actual size, so any
                // point outside them cancels.
                Rect bounds = new Rect(0, 0, captureBorder.ActualWidth, captureBorder.ActualHeight);
                if (!bounds.Contains(border_point)) FinishCapture(restoreBackground: true);
            }
        }

        /// <summary>
        /// Each part is null-checked, so this also works when no hold is active, as in the
        /// right-click path. The background is restored only on request: the highlighted tile gets
        /// the active brush, any other the normal one.
        /// </summary>
        private void FinishCapture(bool restoreBackground)
        {
            captureTimer?.Stop();
            captureTimer = null;
            captureSw = null;

            if (animatedDot != null)
            {
                RippleCanvas.Children.Remove(animatedDot);
                animatedDot = null;
            }
            if (captureBorder != null)
            {
                captureBorder.ReleaseMouseCapture();
                if (restoreBackground)
                {
                    captureBorder.Background = ReferenceEquals(captureBorder, lastActiveTile) ? ActiveBrush : NormalBrush;
                }
                captureBorder = null;
            }
        }

        /// <summary>
        /// A key without a value is logged and reports false. Otherwise the send starts without
        /// being awaited. The status is then stored as last for this device, and the hint and
        /// highlight update at once. True therefore means the send was started, not that it
        /// succeeded.
        /// </summary>
        private bool TryLoadByte(string tileKey)
        {
            string? messageStatus = RadioStatusValues.GetValue(tileKey);
            if (messageStatus == null)
            {
                Alarmmonitor.Class.Log.AddLine(StringTable.eu() + Device.Id + StringTable.eV() + tileKey + StringTable.ev(),
                    Alarmmonitor.Class.Log.Mode.minimal, StringTable.GetCachedString45(), null, null, default, null, StringTable.eW(), StringTable.ew());
                return false;
            }

            _ = SendStatus(messageStatus, tileKey);
            RadioLastStatusStore.SetLast(Device.Id, tileKey, messageStatus);

            var status = Status.StatusList.FirstOrDefault(s => string.Equals(s.StatusValue, messageStatus, StringComparison.OrdinalIgnoreCase));
            ApplyStatusHintAndPresentationState(status?.StatusName ?? messageStatus, StringTable.GetCachedString97());

            if (tileByKey.TryGetValue(tileKey, out var border)) ApplyActiveTile(border);
            return true;
        }

        /// <summary>
        /// A blank group short form gives no destinations. Outside TdcAi mode the group itself is
        /// the only destination. In TdcAi mode stored status addresses are used if any exist.
        /// Otherwise the radio is asked for address bundles, at most once per group per cooldown,
        /// and an empty result falls back to the group.
        /// </summary>
        private async Task<List<string>> FetchStatusDestinationsAsync()
        {
            var groupShort = TetraId.Short(Device.Group);
            if (string.IsNullOrWhiteSpace(groupShort))
                return new List<string>();
            if (Device.AiMode != AiMode.TdcAi)
                return new List<string> { groupShort };

            var sourceIssis = RadioGroupStore.GetStatusAddresses(Device.Port, Device.Group)
                .Select(TetraId.Short).Where(s => s.Length > 0).ToList();
            if (sourceIssis.Count > 0)
                return sourceIssis;

            var entry = RadioGroupStore.FindGroup(Device.Port, Device.Group);
            // A second call for the same group five minutes after a read returns the group without
            // asking the radio. After ten minutes it reads again, and a different group reads at
            // once.
            bool sameGroup = string.Equals(lastOnDemandGroup, groupShort, StringComparison.Ordinal);
            if (sameGroup && DateTime.Now - lastOnDemandRead < GatewayOnDemandRetryCooldown)
                return new List<string> { groupShort };
            // Stamped before the await, so a call made during the read falls inside the cooldown
            // and does not start another read.
            lastOnDemandGroup = groupShort;
            lastOnDemandRead = DateTime.Now;

            // The wait ends on a line equal to the success text or starting with either error
            // prefix; 6000 is the timeout passed through.
            var answer = await Device.SendAtAsync(StringTable.BbT() + groupShort + StringTable.alz(),
                line => line.Trim() == StringTable.Fs()
                    || line.StartsWith(StringTable.abq(), StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith(StringTable.abp(), StringComparison.OrdinalIgnoreCase),
                6000);
            var bundles = RadioGroupStore.ParseAddressBundles(answer);
            // Bundles, even empty ones, are stored and saved only when the group entry exists.
            if (entry != null)
            {
                entry.AddressBundles = bundles;
                entry.AddressBundlesRead = DateTime.Now;
                RadioGroupStore.Save();
            }

            // Flattens every bundle, shortens each address, drops blanks and one excluded value,
            // and removes duplicates while keeping first-seen order.
            var onDemand = bundles
                .SelectMany(b => b.Addresses).Select(TetraId.Short).Where(s => s.Length > 0 && s != StringTable.GetCachedString14()).Distinct().ToList();
            if (onDemand.Count > 0)
            {
                Log.AddLine(StringTable.eu() + Device.Id + StringTable.Bbt() + groupShort + StringTable.pk() + string.Join(StringTable.GetCachedString59(), onDemand),
                    Log.Mode.most, null, null, null, default, null, StringTable.BbU(), StringTable.ew());
                return onDemand;
            }
            return new List<string> { groupShort };
        }

        /// <summary>
        /// BeginInvoke posts to the UI thread without waiting, so this can be called after awaits
        /// on any thread.
        /// </summary>
        private void ShowSendFeedback(string message)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() => StatusText.Text = StringTable.Bbs() + message + StringTable.GetCachedString126()));
            }
            catch
            {
                // Feedback is best-effort and must never propagate.
            }
        }

        /// <summary>
        /// A null result means success. A null or empty reply means no answer, and two specific
        /// lines each have their own text. Otherwise all digits of the first error-prefixed line
        /// are joined and parsed as a code, so digits 2 and 1 give code 21. An error line without
        /// digits gives a generic text.
        /// </summary>
        private static string? TranslateSendAtFailure(List<string>? answer)
        {
            if (answer == null || answer.Count == 0)
                return StringTable.eX();
            if (answer.Contains(StringTable.ex()))
                return StringTable.eY();
            if (answer.Contains(StringTable.ey()))
                return StringTable.eZ();
            var cme = answer.FirstOrDefault(l =>
                l.StartsWith(StringTable.abp(), StringComparison.OrdinalIgnoreCase)
                || l.StartsWith(StringTable.abq(), StringComparison.OrdinalIgnoreCase));
            if (cme == null)
                return null;

            var digits = new string(cme.Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out var code)
                ? HandleMotorola.DescribeCmeError(code)
                : StringTable.ez();
        }

        /// <summary>
        /// Destinations are handled one at a time in list order. The groupId parameter receives the
        /// tile key from TryLoadByte.
        /// </summary>
        private async Task SendStatus(string statusCode, string groupId)
        {
            List<string> destinations = await FetchStatusDestinationsAsync();
            if (destinations.Count == 0)
            {
                Log.AddLine(StringTable.eu() + Device.Id + StringTable.Bbu() + statusCode + StringTable.BbV() + groupId + StringTable.Bbv(),
                    Log.Mode.minimal, StringTable.GetCachedString45(), null, null, default, null, StringTable.BbW(), StringTable.ew());
                ShowSendFeedback(StringTable.Bbw());
                return;
            }

            // One wrapper is created and reused for every destination.
            var device = new Alarmmonitor.Class.SendDataToWeb.MotorolaRadioDevice(Device, Device.Port);
            foreach (var targetIssi in destinations)
            {
                List<string>? answer = null;
                // The shared gate keeps the setup, send and closing commands of one destination
                // together on the modem.
                await ModemGate.Gate.WaitAsync();
                try
                {
                    await device.SendCmdAsync(StringTable.BbX(),
                        line => line == StringTable.Fs() || line.StartsWith(StringTable.abq(), StringComparison.OrdinalIgnoreCase),
                        TimeSpan.FromSeconds(3));
                    try
                    {
                        // Sends to the destination with the status code, false, a 20-second
                        // timeout and 16, as given.
                        answer = await device.SendCmgsAsync(targetIssi, statusCode, false, TimeSpan.FromSeconds(20), 16);
                    }
                    finally
                    {
                        await device.SendCmdAsync(StringTable.Bbx(),
                            line => line == StringTable.Fs() || line.StartsWith(StringTable.abq(), StringComparison.OrdinalIgnoreCase),
                            TimeSpan.FromSeconds(5));
                    }
                }
                finally
                {
                    ModemGate.Gate.Release();
                }

                // Each destination is logged separately. A failure also replaces the status line
                // with the failure text.
                string? failure = TranslateSendAtFailure(answer);
                if (failure != null)
                {
                    Log.AddLine(StringTable.eu() + Device.Id + StringTable.Bbu() + statusCode + StringTable.BbV() + groupId + StringTable.BbY() + targetIssi + StringTable.Bby() + failure + StringTable.GetCachedString108(),
                        Log.Mode.minimal, StringTable.GetCachedString45(), null, null, default, null, StringTable.BbW(), StringTable.ew());
                    ShowSendFeedback(failure);
                }
                else
                {
                    Log.AddLine(StringTable.eu() + Device.Id + StringTable.Bbu() + statusCode + StringTable.BbV() + groupId + StringTable.BbY() + targetIssi + StringTable.BbZ(),
                        Log.Mode.minimal, StringTable.GetCachedString45(), null, null, default, null, StringTable.BbW(), StringTable.ew());
                }
            }
        }
    }
}
