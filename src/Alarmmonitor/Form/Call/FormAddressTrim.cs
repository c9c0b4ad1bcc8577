/*
 * Lets the user pick which parts of an address, plus a separate location hint, to carry over,
 * through one checkbox per part. The constructor fills each row with its value and leaves empty
 * rows unclickable, and the select-all and select-none buttons change only the rows that can be
 * clicked. The selection is copied into Ergebnis only when OK is pressed, so after Cancel every
 * flag stays false.
 */
#nullable disable
namespace Alarmmonitor.Form.Call
{
    using System.Windows;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class FormAddressTrim : Window
    {
        /// <summary>
        /// Holds one flag per address part; a flag is true only if its checkbox was ticked when OK
        /// was pressed.
        /// </summary>
        public sealed class Auswahl
        {
            public bool Hausnummer;
            public bool Strasse;
            public bool Objekt;
            public bool Ortsteil;
            public bool Gemeinde;
            public bool Ortshinweis;
            /// <summary>
            /// True when no part was chosen, which is also the state after Cancel or after closing
            /// the window.
            /// </summary>
            public bool Nichts =>
                !Hausnummer && !Strasse && !Objekt
                && !Ortsteil && !Gemeinde && !Ortshinweis;
        }

        /// <summary>
        /// Created before InitializeComponent and never replaced, so callers can read it after the
        /// dialog closes.
        /// </summary>
        public Auswahl Ergebnis { get; }

        public FormAddressTrim(AddressData adresse, string ortshinweis)
        {
            Ergebnis = new Auswahl();
            InitializeComponent();

            // A null address passes null for each part, so all five address rows are shown as
            // having no value.
            SetzeZeile(HouseNumberCheck, HouseNumberText, adresse?.Hausnummer);
            SetzeZeile(StreetCheck, StreetText, adresse?.Straße);
            SetzeZeile(ObjectCheck, ObjectText, adresse?.Objekt);
            SetzeZeile(DistrictCheck, DistrictText, adresse?.Ortsteil);
            SetzeZeile(MunicipalityCheck, MunicipalityText, adresse?.Gemeinde);
            SetzeZeile(HintCheck, HintText, ortshinweis);

            // The house number is preselected only when it has a value; a disabled box is never
            // ticked.
            if (HouseNumberCheck.IsEnabled) HouseNumberCheck.IsChecked = true;

            SelectAllButton.Click += (_, _) => SetzeAlle(true);
            SelectNoneButton.Click += (_, _) => SetzeAlle(false);
            OkButton.Click += (_, _) => Uebernehmen();
            CancelButton.Click += (_, _) => Close();
        }

        /// <summary>Setzt ein Häkchen und sein Beispiel. Eine Zeile ohne Inhalt
        /// bleibt gar nicht erst anklickbar.</summary>
        private static void SetzeZeile(System.Windows.Controls.CheckBox box,
            System.Windows.Controls.TextBlock beispiel, string wert)
        {
            bool vorhanden = !string.IsNullOrWhiteSpace(wert);
            beispiel.Text = vorhanden ? wert : Properties.Resources.KeinWert;
            box.IsEnabled = vorhanden;
            // Dims the row in addition to disabling it.
            if (!vorhanden) box.Opacity = 0.5;
        }

        private void SetzeAlle(bool an)
        {
            foreach (System.Windows.Controls.CheckBox box in new[]
            {
                HouseNumberCheck, StreetCheck, ObjectCheck,
                DistrictCheck, MunicipalityCheck, HintCheck
            })
            {
                // Disabled rows are skipped, so rows without a value stay unticked and report
                // false.
                if (box.IsEnabled) box.IsChecked = an;
            }
        }

        private void Uebernehmen()
        {
            Ergebnis.Hausnummer = HouseNumberCheck.IsChecked == true;
            Ergebnis.Strasse = StreetCheck.IsChecked == true;
            Ergebnis.Objekt = ObjectCheck.IsChecked == true;
            Ergebnis.Ortsteil = DistrictCheck.IsChecked == true;
            Ergebnis.Gemeinde = MunicipalityCheck.IsChecked == true;
            Ergebnis.Ortshinweis = HintCheck.IsChecked == true;

            // Setting DialogResult to true makes ShowDialog return true; Cancel leaves it unset,
            // so ShowDialog returns false.
            DialogResult = true;
            Close();
        }
    }
}
