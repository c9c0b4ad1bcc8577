/*
 * Dialog that asks for the date and time of a planned send. It is prefilled from the simulation
 * date setting when one is set, and otherwise from the current time. Each field is reformatted
 * when it loses focus. OK reformats and parses both fields again, combines them into Preplanning
 * and closes with a true result. Clear also closes with true but leaves Preplanning at
 * DateTime.MinValue, so a caller can tell "clear" apart from a real time. Cancel closes with
 * false.
 */
using System.IO; using System.Windows;
using Alarmmonitor.Class;
using Alarmmonitor.Form.Styles;


namespace Alarmmonitor.Form.Alarm
{
    //___________________________________________________________
    public partial class FormPreplanning : Window
    //___________________________________________________________
	{
		/// <summary>
		/// Stays DateTime.MinValue unless OK succeeds. MinValue together with a true dialog result
		/// means the user chose to clear.
		/// </summary>
		public DateTime Preplanning { get; private set; } = DateTime.MinValue;

		public FormPreplanning(bool showdelbutton = true)
		//___________________________________________
		{
			InitializeComponent();
			TimeTextBox.LostFocus += TextBoxTime_LostFocus;
			DateTextBox.LostFocus += TxtDate_LostFocus;
			// Callers can pass false to hide the clear option when there is nothing to remove.
			ClearButton.Visibility = showdelbutton ? Visibility.Visible : Visibility.Collapsed;
			// Both null and MinValue count as "no simulation date", so the fields then fall back
			// to the current date and time.
			if (Settings.SimulationVorplanungDatum != null && Settings.SimulationVorplanungDatum != DateTime.MinValue)
			{
				DateTextBox.Text = ((DateTime)Settings.SimulationVorplanungDatum).ToString("d");
				TimeTextBox.Text = ((DateTime)Settings.SimulationVorplanungDatum).ToString("HH:mm");
			}
			else
			{
				DateTextBox.Text = DateTime.Now.ToString("d");
				TimeTextBox.Text = DateTime.Now.ToString("HH:mm");
			}
		}

        //------------------------------------------------------------
        private void TextBoxTime_LostFocus(object? sender, RoutedEventArgs e)
        {
            //_________________________________
            TimeTextBox.Text = Functions.FormatTime(TimeTextBox.Text, true);
            
        }

        //----------------------------------------------------------------
        private void TxtDate_LostFocus(object? sender, RoutedEventArgs e)
        //________________________________________________________
        {
            DateTextBox.Text = Functions.FormatDate(DateTextBox.Text);
        }


        //----------------------------------------------------------------
        private void BtnOK_Click(object? sender, RoutedEventArgs e)
        //________________________________________________________
        { 
            // Reformats the field again before parsing, because OK can be clicked while the field
            // still has focus and LostFocus has not yet run.
            DateTextBox.Text = Functions.FormatDate(DateTextBox.Text);
            // An unparsable date shows a warning and keeps the dialog open with no result set.
            if (!Functions.TryParseDate(DateTextBox.Text, out DateTime warningtdate))
            {
                DarkMessageBox.Show(Alarmmonitor.Language.FormAlarminfoWarningError, Alarmmonitor.Language.Announcement, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning);
                return;
            }

            TimeTextBox.Text = Functions.FormatTime(TimeTextBox.Text, true);
            if (!Functions.TryParseTime(TimeTextBox.Text, out TimeSpan warningtime, true))
            {
                DarkMessageBox.Show(Alarmmonitor.Language.FormAlarminfoWarningWarning, Alarmmonitor.Language.Announcement, DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning);
                return;
            }

            // The time is added to the date's midnight. Example: a parsed time of 14:30 gives that
            // day at 14:30.
            Preplanning = warningtdate.Date + warningtime;

			DialogResult = true;
			
        }

        //----------------------------------------------------------------
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        //________________________________________________________
        {
            // Resets any earlier value, so the caller receives MinValue as the signal to clear.
            Preplanning = DateTime.MinValue;
            DialogResult = true;
        }

        //----------------------------------------------------------------
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        //________________________________________________________
        {
            DialogResult = false;
        }
    }
}
