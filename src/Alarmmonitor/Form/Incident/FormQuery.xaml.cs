/*
 * Rebuilds the whole question panel from scratch whenever an answer changes, showing only the
 * questions whose Bedingung accepts the current answer dictionary. Answers are keyed by question
 * text. A free-text box stores its answer when it loses focus and an option stores its answer when
 * it is checked, both through Answer. Answer ignores unchanged values and defers the rebuild,
 * which is what makes dependent questions appear or vanish. Audio questions add a button that
 * plays the file through NAudio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alarmmonitor.Form.Call;
using NAudio.Wave;

namespace Alarmmonitor.Form.Incident
{
    /// <summary>
    /// Interaktive Abfrage: zeigt die Fragen, deren Bedingung die bisherigen Antworten erfüllen,
    /// eingerückt nach Ebene. Die Antworten stehen unter dem Fragetext in Outcome.Answers, auch
    /// wenn der Dialog ohne Speichern geschlossen wird.
    /// </summary>
    public partial class FormQuery : Window
    {
        public sealed class QueryOutcome
        {
            public Dictionary<string, string> Answers { get; } = new();
        }

        private readonly List<Question> _questions;

        public QueryOutcome Outcome { get; } = new();

        public FormQuery(string title, string einsatznummer, List<Question> questions, Dictionary<string, string> existingAnswers)
        {
            InitializeComponent();
            Title = string.IsNullOrWhiteSpace(einsatznummer) ? title : title + " – " + einsatznummer;
            _questions = questions;
            // A null existingAnswers counts as empty; the entries are copied into Outcome, so
            // answering leaves the caller's dictionary unchanged.
            foreach (var answer in existingAnswers ?? new Dictionary<string, string>())
                Outcome.Answers[answer.Key] = answer.Value;
            BuildView();
        }

        private void BuildView()
        {
            QuestionPanel.Children.Clear();
            foreach (Question frage in _questions.Where(q => q.Bedingung(Outcome.Answers)))
            {
                // The indent is 20 pixels per level, so Ebene 2 gives a left margin of 40.
                var block = new StackPanel { Margin = new Thickness(frage.Ebene * 20, 4, 0, 4) };
                block.Children.Add(new TextBlock { Text = frage.Text, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                Outcome.Answers.TryGetValue(frage.Text, out string antwort);

                if (frage.Typ == QuestionType.Freitext)
                {
                    var box = new TextBox { Text = antwort ?? "", Margin = new Thickness(0, 2, 0, 0) };
                    box.LostFocus += (_, _) => Answer(frage, box.Text);
                    block.Children.Add(box);
                }
                else if (frage.Typ == QuestionType.Audio)
                {
                    var play = new Button { Content = "▶ " + frage.Text, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 2, 0, 0) };
                    play.Click += (_, _) => Play(frage.AudioPath);
                    block.Children.Add(play);
                }

                // Options are added for every question type, so a free-text or audio question can
                // carry radio choices as well.
                var optionen = new WrapPanel();
                foreach (string option in frage.Optionen)
                {
                    // GroupName is the question text, so the options of one question exclude each
                    // other. IsChecked is set before the Checked handler is attached, so restoring
                    // a saved answer during a rebuild does not call Answer.
                    var radio = new RadioButton { Content = option, GroupName = frage.Text, IsChecked = option == antwort, Margin = new Thickness(0, 2, 12, 0) };
                    radio.Checked += (_, _) => Answer(frage, option);
                    optionen.Children.Add(radio);
                }
                block.Children.Add(optionen);
                QuestionPanel.Children.Add(block);
            }
        }

        private void Answer(Question frage, string antwort)
        {
            Outcome.Answers.TryGetValue(frage.Text, out string bisher);
            // Returning on an unchanged value avoids a needless rebuild, for example when a text
            // box loses focus without an edit.
            if (bisher == antwort) return;
            Outcome.Answers[frage.Text] = antwort;
            // Neu aufbauen erst nach dem laufenden Ereignis, damit Folgefragen erscheinen.
            Dispatcher.BeginInvoke(new Action(BuildView));
        }

        private static void Play(string path)
        {
            try
            {
                var reader = new AudioFileReader(path);
                var output = new WaveOutEvent();
                // Reader and output stay alive until playback ends and are disposed in this
                // handler; failures while opening or starting the file are only logged.
                output.PlaybackStopped += (_, _) => { output.Dispose(); reader.Dispose(); };
                output.Init(reader);
                output.Play();
            }
            catch (Exception ex)
            {
                Class.Log.AddLine("Abfrage: Audio " + path + " - " + ex.Message, Class.Log.Mode.minimal, "CALL");
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog; Outcome already holds
            // the answers, so nothing is copied here.
            DialogResult = true;
        }
    }
}
