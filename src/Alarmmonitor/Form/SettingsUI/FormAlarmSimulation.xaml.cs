/*
 * Simulates an alarm run through AlarmPriorityEngine in a WPF window. The user picks a source
 * alarm, and optionally a target alarm with a delay in minutes. Run feeds the first alarm into a
 * fresh engine and logs what it reports. A one-second DispatcherTimer then counts one simulated
 * minute per tick, adds the second alarm once the count reaches the delay, and calls Engine.Tick
 * until the engine reports Finished. Log lines go to the list box, and the status line shows the
 * source of the latest triggered alarm.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Helper;
using Alarmmonitor.Class.Lang;

namespace Alarmmonitor.Form.SettingsUI;


[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class FormAlarmSimulation : Window
{
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Simulated minutes since Run, one per one-second tick; BtnSend_Click resets it to zero.
    /// </summary>
    int CurrentMinutes;


    FullAlarmData Evt1;
    FullAlarmData? Evt2;


    /// <summary>
    /// Set once the second alarm has been added, so it is added at most once per run.
    /// </summary>
    bool EE_sent = false;



    /// <summary>
    /// Built anew on each Run from the active sequence items; stays null until the first Run.
    /// </summary>
    AlarmPriorityEngine? Engine;


    public FormAlarmSimulation()
    {
        InitializeComponent();
        Loaded += Form_Loaded;

        RunButton.Click += BtnSend_Click;

        CloseButton.Click += Btn_Hide_Click;

        NoTargetCheckBox.Checked += ChkSingleOnly_Changed;
        NoTargetCheckBox.Unchecked += ChkSingleOnly_Changed;

        SourceComboBox.SelectionChanged += CmbAlarms1_SelectionChanged;

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        _timer.Tick += Timer_Tick;
    }


    /// <summary>
    /// Refills the target list with the active items in Order, leaving out any whose Source equals
    /// the chosen source, so both alarms cannot share a source; the first remaining item is then
    /// selected.
    /// </summary>
    private void CmbAlarms1_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SourceComboBox.SelectedItem == null) return;

        AlarmSequenceItem cmb1Selected = (AlarmSequenceItem)SourceComboBox.SelectedItem;
        TargetComboBox.Items.Clear();

        foreach (AlarmSequenceItem seqItem in Settings.AlarmSequence.Where(x => x.Active).OrderBy(x => x.Order))
        {
            if (seqItem.Source != cmb1Selected.Source)
                TargetComboBox.Items.Add(seqItem);
        }

        if (TargetComboBox.Items.Count > 0)
            TargetComboBox.SelectedIndex = 0;
    }

    void Form_Loaded(object sender, RoutedEventArgs e)
    {
        SourceComboBox.Items.Clear();
        TargetComboBox.Items.Clear();


        foreach (AlarmSequenceItem seqItem in Settings.AlarmSequence.Where(x => x.Active).OrderBy(x=> x.Order))
        {
            SourceComboBox.Items.Add(seqItem);
            TargetComboBox.Items.Add(seqItem);
        }

        // Setting the source selection after the Clear raises SelectionChanged, so
        // CmbAlarms1_SelectionChanged rebuilds the target list before the next line runs.
        if (SourceComboBox.Items.Count > 0) SourceComboBox.SelectedIndex = 0;
        if (TargetComboBox.Items.Count > 1) TargetComboBox.SelectedIndex = 1;

        DelayTextBox.Text = Globals.Language.SimulationValue;

        LogListBox.Items.Clear();

        StatusTextBlock.Text = Globals.Language.NoAlarms;

        // Applies the checkbox state to the target and delay controls; the handler ignores both
        // arguments, so nulls are fine.
        ChkSingleOnly_Changed(null, null);
    }



    void BtnSend_Click(object? sender, RoutedEventArgs e)
    {
        AlarmSequenceItem? Cmb1 = SourceComboBox.SelectedItem as AlarmSequenceItem;
        if (Cmb1 == null) return;

        Evt1 = new FullAlarmData()
        {
            Source = Cmb1.Source,
        };

        // A second alarm is prepared only when the no-target box is unchecked and a target is
        // selected; otherwise Evt2 is null and the timer never adds one.
        if (NoTargetCheckBox.IsChecked != true && TargetComboBox.SelectedItem is AlarmSequenceItem Cmb2)
        {
            Evt2 = new FullAlarmData()
            {
                Source = Cmb2.Source,
            };
        }
        else
        {
            Evt2 = null;
        }

        CurrentMinutes = 0;
        EE_sent = false;

        LogListBox.Items.Clear();

        StatusTextBlock.Text = Globals.Language.NoAlarms;

        Engine = new AlarmPriorityEngine(Settings.AlarmSequence.Where(x => x.Active));

        foreach (var log in Engine.AddAlarm(Evt1))
        {
            AddProtokollEntry(Globals.Language.Beginning + log.Text);

            if (log.Type == AlarmEventType.Triggered)
            {
                StatusTextBlock.Text = Globals.Language.AlarmFoundLocal + AlarmSequenceItem.GetSourceDisplay(log.AlarmData.Source);
            }
        }

        // If the first alarm already finishes the engine, the timer is not started.
        if (Engine?.Finished ?? true) return;

        _timer.Start();
    }



    void Timer_Tick(object? sender, EventArgs e)
    {
        CurrentMinutes++;


        // The delay is read from the text box on every tick; text that does not parse as an int
        // means the second alarm is never added. Example: with a delay of 5, it is added on the
        // fifth tick, and its log lines carry the MinutesPlus prefix formatted with 5.
        if (!EE_sent && Evt2 != null && int.TryParse(DelayTextBox.Text, out int AddMinutes))
        {
            if (CurrentMinutes >= AddMinutes)
            {
                EE_sent = true;

                var evt = new FullAlarmData
                {
                    Source = Evt2.Source
                };

                foreach (var log in Engine?.AddAlarm(evt) ?? [])
                {
                    AddProtokollEntry($"{string.Format(Globals.Language.MinutesPlus, CurrentMinutes)}{log.Text}");

                    if (log.Type == AlarmEventType.Triggered)
                    {
                        StatusTextBlock.Text = Globals.Language.AlarmFoundLocal + AlarmSequenceItem.GetSourceDisplay(log.AlarmData.Source);
                    }
                }

                // Stops early and skips this tick's Engine.Tick call.
                if (Engine?.Finished ?? true)
                {
                    _timer.Stop();
                    return;
                }
            }
        }

        // The engine is ticked with the real clock, and each entry is prefixed with its own
        // HH:mm:ss time.
        foreach (var log in Engine?.Tick(DateTime.Now) ?? [])
        {
            AddProtokollEntry($"{log.Time:HH:mm:ss}	{log.Text}");

            if (log.Type == AlarmEventType.Triggered)
            {
                StatusTextBlock.Text = $"{Globals.Language.AlarmFoundLocal}{AlarmSequenceItem.GetSourceDisplay(log.AlarmData.Source)}";
            }
        }

        if (Engine?.Finished ?? true)
        {
            _timer.Stop();
        }
    }




    void ChkSingleOnly_Changed(object? sender, RoutedEventArgs? e)
    {
        // True when the box is unchecked, which enables the target and delay inputs only when a
        // second alarm will be simulated.
        bool Checked = NoTargetCheckBox.IsChecked != true;

        TargetComboBox.IsEnabled = Checked;
        DelayTextBox.IsEnabled = Checked;
    }


    /// <summary>
    /// Appends a log line and scrolls to the newest entry so that it stays visible.
    /// </summary>
    void AddProtokollEntry(string text)
    {
        LogListBox.Items.Add(text);

        if (LogListBox.Items.Count > 0)
        {
            LogListBox.ScrollIntoView(LogListBox.Items[LogListBox.Items.Count - 1]);
        }
    }




    //---------- Nav -----------------
    void Btn_Hide_Click(object? sender, RoutedEventArgs? e) => this.Close();

}
