/*
 * Provides a settings window for the Telegram connection. On opening, it reads the chat CSV
 * through SendMsgToTelegram and shows the group IDs and access key. On save, it stores the
 * use-Telegram flag in the settings XML and rewrites the CSV from the text boxes. It then reads
 * the CSV again so the statically imported values match the file. EvalRow is a separate data
 * holder whose ToString supplies a display label.
 */
using Alarmmonitor.Class;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using static Alarmmonitor.Class.SendDataToWeb.SendMsgToTelegram;

namespace Alarmmonitor.Form.SettingsUI
{
    [SupportedOSPlatform("windows")]
    public class EvalRow
    {
        public string Name { get; set; } = Const.DefaultString;
        public string Gssi { get; set; } = Const.DefaultString;
        public string Subgruppe { get; set; } = Const._hs;
        public int Anzeigen { get; set; } = 0;
        public bool ResetDIVERA { get; set; } = false;
        public bool Telegram { get; set; } = false;
        public System.Collections.Generic.List<string> AlarmMailRecipients { get; set; } = new();
        /// <summary>
        /// Blank names show as "(ohne Name)" so list entries are never empty.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(Name) ? "(ohne Name)" : Name;
    }

    [SupportedOSPlatform("windows")]
    public partial class FormTelegramSettings : System.Windows.Window
    {
        public FormTelegramSettings() : base()
        {
            InitializeComponent();

            Load();
        }

        private void Load()
        {
            UseTelegramCheckBox.IsChecked = Settings.UseTelegram;

            // ReadCsv has to run first; the fields read below come from SendMsgToTelegram through
            // the static using.
            SendMsgToTelegram.ReadCsv();
            AlarmGroupBox.Text = System.Convert.ToString(GroupIdAlarm);
            RequestGroupBox.Text = System.Convert.ToString(GroupIdRequest);
            HouseGroupBox.Text = System.Convert.ToString(GroupIdHouse);
            StatusGroupBox.Text = System.Convert.ToString(GroupIdStatus);
            PegelWeatherGroupBox.Text = System.Convert.ToString(GroupIdPegelWeather);
            AccessKeyBox.Text = System.Convert.ToString(AccessKey);
        }

        private void OnSave_OnClick()
        {
            Settings.UseTelegram = UseTelegramCheckBox.IsChecked.GetValueOrDefault();

            // After the header line, the values are written in the same order Load shows them:
            // alarm, request, house, status, PegelWeather, access key. Box texts are written
            // unchecked, so an empty box gives an empty line.
            List<string> lines = new List<string>
            {
                "ID;Chat_ID;",
                AlarmGroupBox.Text,
                RequestGroupBox.Text,
                HouseGroupBox.Text,
                StatusGroupBox.Text,
                PegelWeatherGroupBox.Text,
                AccessKeyBox.Text,
            };

            // The path is relative to the current working directory; creating an existing
            // directory does nothing, and WriteAllLines replaces any previous file.
            Directory.CreateDirectory(Path.Combine("dsgvo"));
            File.WriteAllLines(Path.Combine("dsgvo", "telegramChats.csv"), lines);
            Settings.SaveXML();

            // Reading again makes the statically held IDs reflect what was just written without
            // reopening the window.
            SendMsgToTelegram.ReadCsv();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            OnSave_OnClick();
        }
    }
}
