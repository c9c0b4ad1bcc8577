/*
 * Shows one sent or received log entry in its own window, as a type and date header, a grid of
 * labelled detail rows and the full message text. The constructor fills these and adds rows
 * through AddInfoRow, which appends each row below the last. The copy button puts the same text
 * shown in the text box on the clipboard, and the static Show opens the window from an untyped
 * item.
 */
using Alarmmonitor.Global;
using Localization;
using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alarmmonitor.Class.SendDataToWeb;

namespace Alarmmonitor.Form
{
    [SupportedOSPlatform("windows")]
    public partial class FormMessageDetails : Window
    {
        /// <summary>
        /// Text kept for both the text box and the clipboard, so both always hold the same string.
        /// </summary>
        private readonly string fullText;

        public FormMessageDetails(SendLogEntry entry)
        {
            this.InitializeComponent();
            // Falls back to the short Text when FullText is null, empty or only whitespace.
            this.fullText = string.IsNullOrWhiteSpace(entry.FullText) ? entry.Text : entry.FullText;
            this.TypeBlock.Text = string.IsNullOrWhiteSpace(entry.Type) ? TranslationSource.Instance["Misc.Unknown"] : entry.Type;
            this.DateBlock.Text = entry.Date;
            this.AddInfoRow(TranslationSource.Instance["MesageDetails.Direction"], entry.Direction);
            // Direction is compared with the localized "in" text, so it must hold that translated
            // string. For example, an incoming entry gets the label "Source" and "Recipient"
            // below, and any other direction gets "Sender" and "Target".
            this.AddInfoRow(entry.Direction == TranslationSource.Instance["SendDataToWeb.In"] ? TranslationSource.Instance["MesageDetails.Source"] : TranslationSource.Instance["MesageDetails.Sender"], entry.Source);
            // Only the state row passes a brush, so only it is drawn as a coloured badge.
            this.AddInfoRow(TranslationSource.Instance["MesageDetails.State"], entry.State, entry.StateBackground);
            this.AddInfoRow(entry.Direction == TranslationSource.Instance["SendDataToWeb.In"] ? TranslationSource.Instance["MesageDetails.Recipient"] : TranslationSource.Instance["MesageDetails.Target"], entry.Receiver);
            this.AddInfoRow(TranslationSource.Instance["MesageDetails.Client"], entry.Client);
            this.FullTextBox.Text = this.fullText;
            this.CopyButton.Click += this.btnCopy_Click;
            this.CloseButton.Click += this.btnClose_Click;
        }

        /// <summary>
        /// Rows appear in call order. A null, empty or whitespace value adds nothing, so missing
        /// fields leave no blank rows.
        /// </summary>
        private void AddInfoRow(string label, string value, Brush? background = null)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            // The new row's index is the count before adding, so the first call uses row 0, the
            // next row 1, and so on.
            int row = this.gridInfo.RowDefinitions.Count;
            this.gridInfo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock labelBlock = new TextBlock
            {
                Text = label,
                Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                Margin = new Thickness(0, 3, 12, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(labelBlock, row);
            Grid.SetColumn(labelBlock, 0);
            this.gridInfo.Children.Add(labelBlock);
            TextBlock valueBlock = new TextBlock
            {
                Text = value,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A background wraps the value in a rounded, left-aligned Border. The Border then
            // carries the margin and grid position instead of the text block.
            if (background != null)
            {
                Border border = new Border
                {
                    Background = background,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(7, 2, 7, 2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 3, 0, 3),
                    Child = valueBlock
                };
                Grid.SetRow(border, row);
                Grid.SetColumn(border, 1);
                this.gridInfo.Children.Add(border);
            }
            else
            {
                valueBlock.Margin = new Thickness(0, 3, 0, 3);
                Grid.SetRow(valueBlock, row);
                Grid.SetColumn(valueBlock, 1);
                this.gridInfo.Children.Add(valueBlock);
            }
        }

        /// <summary>
        /// Any exception from the clipboard is caught. The status line then shows the failure and
        /// the message is logged, so the window stays open.
        /// </summary>
        private void CopyToClipboard()
        {
            try
            {
                Clipboard.SetText(this.fullText);
                this.StatusText.Text = StringTable.GetCachedString42();
            }
            catch (Exception ex)
            {
                this.StatusText.Text = StringTable.GetCachedString43();
                Class.Log.AddLine(StringTable.GetCachedString44() + ex.Message, Class.Log.Mode.most, StringTable.GetCachedString45(), null, null, default(TimeSpan), null, StringTable.GetCachedString46(), StringTable.GetCachedString47());
            }
        }

        /// <summary>
        /// Anything other than a SendLogEntry, including null, is ignored. The window opens
        /// non-modally, and the owner is set only when one is given.
        /// </summary>
        public static void Show(object data, Window owner)
        {
            if (data is not SendLogEntry entry)
                return;
            FormMessageDetails w = new FormMessageDetails(entry);
            if (owner != null && owner != w)
                w.Owner = owner;
            w.Show();
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e) => this.CopyToClipboard();

        private void btnClose_Click(object sender, RoutedEventArgs e) => this.Close();
    }
}
