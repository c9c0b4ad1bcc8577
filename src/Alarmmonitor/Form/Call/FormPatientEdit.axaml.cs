using Localization;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Alarmmonitor.Form.Call;

public partial class FormPatientEdit : Window
{
    /// <summary>
    /// Stays null when the dialog is cancelled.
    /// </summary>
    public string NewPatient { get; private set; }

    public FormPatientEdit(string nachname = "", string vorname = "", string geburtsdatum = "")
    {
        InitializeComponent();

        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        lastNameBox.Text = nachname;
        firstNameBox.Text = vorname;
        // Keeps only the date part of the passed text, matched by the string table pattern.
        birthDateBox.Text = ExtractBirthdate(geburtsdatum);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The date is normalised again here, whether or not LostFocus has already run.
        string formattedBirthdate = FormatBirthdate(birthDateBox.Text);
        string birthdateWithoutTime = formattedBirthdate;

        // Calculate age using DateTime format (DD.MM.YYYY)
        if (DateTime.TryParseExact(formattedBirthdate, "dd.MM.yyyy", 
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
        {
            birthdateWithoutTime += $" ({CalculateAge(parsedDate)} Jahre)";
        }

        NewPatient = $"{lastNameBox.Text}{StringTable.GetCachedString59()}{firstNameBox.Text}, geb. {birthdateWithoutTime}{StringTable.GetCachedString126()}";
        DialogResult = true;
        Close();
    }

    private void BirthDateLostFocus(object sender, RoutedEventArgs e)
    {
        // Format masked input (XX.XX.XXXX or TTMMJJJJ) to DD.MM.YYYY
        birthDateBox.Text = FormatBirthdate(birthDateBox.Text);
    }

    /// <summary>
    /// Takes the birthdate part out of the passed text, or the trimmed text if none is found.
    /// </summary>
    private string ExtractBirthdate(string? birthdate)
    {
        if (string.IsNullOrWhiteSpace(birthdate))
            return string.Empty;

        var match = System.Text.RegularExpressions.Regex.Match(birthdate, StringTable.LoadString1775());
        if (match.Success)
            return match.Value;

        return birthdate.Trim();
    }

    /// <summary>
    /// Normalize birthdate to DD.MM.YYYY (for display and transmission).
    /// Handles: "10.05.1990" (unchanged), "10051990" (parse to 10.05.1990).
    /// </summary>
    private string FormatBirthdate(string? birthdate)
    {
        if (string.IsNullOrWhiteSpace(birthdate))
            return string.Empty;

        birthdate = birthdate.Trim();

        // If no dots but has 8+ digits: reconstruct as DD.MM.YYYY
        if (System.Text.RegularExpressions.Regex.IsMatch(birthdate, @"^\d{8,}$"))
        {
            // Split into chunks: 2-2-4
            birthdate = $"{birthdate.Substring(0, 2)}.{birthdate.Substring(2, 2)}.{birthdate.Substring(4, 4)}";
        }
        // Short form with a two-digit year
        else if (System.Text.RegularExpressions.Regex.IsMatch(birthdate, @"^\d{6,7}$"))
        {
            var day = birthdate.Substring(0, 2);
            var month = birthdate.Substring(2, 2);
            var yearPart = birthdate.Substring(4, 2);
            // Only 2 digits for year, assume 19XX or 20XX
            int year = int.Parse(yearPart);
            // 31 to 99 map to 19xx, 00 to 30 to 20xx. "30" becomes 2030 and "31" becomes 1931.
            year += year > 30 ? 1900 : 2000;
            birthdate = $"{day}.{month}.{year}";
        }

        // Ensure DD.MM.YYYY format (with zero-padding)
        if (DateTime.TryParseExact(birthdate, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, 
            System.Globalization.DateTimeStyles.None, out DateTime parsed))
        {
            return parsed.ToString("dd.MM.yyyy");
        }

        return birthdate;
    }

    /// <summary>
    /// Calculate age from birthdate (DateTime format)
    /// </summary>
    private int CalculateAge(DateTime birthDate)
    {
        var today = DateTime.Today;
        var age = today.Year - birthDate.Year;

        // Adjust if birthday hasn't occurred this year yet
        if (birthDate.Date > today.AddYears(-age))
        {
            age--;
        }

        return age;
    }
}
