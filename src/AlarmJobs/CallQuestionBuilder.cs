/*
 * Builds a branching emergency-call questionnaire and turns the collected answers into one joined
 * text summary. BuildQuestions returns an ordered list of Question objects. Each one carries text,
 * options, a nesting level, a type and an optional visibility predicate over an answers
 * dictionary. Answers are keyed by question text, so the predicates and BuildInstructions look up
 * the same StringTable keys that serve as question texts, then compare the result against those
 * questions' options. BuildInstructions reads these keys in a fixed order and appends one line for
 * each relevant answer. Shared predicates are created once and cached in static fields of the
 * nested QuestionConditions class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Alarmmonitor.Form.Call;

using Localization;

namespace AlarmJobs
{
    /// <summary>
    /// Has no instance state; data moves through parameters, apart from the delegate cache in
    /// QuestionConditions.
    /// </summary>
    internal class CallQuestionBuilder
    {
        /// <summary>
        /// Public German prompt texts for the call script, from the on-site question through the
        /// CPR steps to the closing remark; because they are const, their values are compiled into
        /// any code that reads them, so changing one means rebuilding that code.
        /// </summary>
        public const string OnSiteQuestion = "Sind Sie vor Ort beim Notfall?";
        public const string GenderQuestion = "Geschlecht des Patienten:";
        public const string AgeQuestion = "Wie alt ist der Patient ungefähr?";
        public const string ConsciousQuestion = "Ist der Patient ansprechbar?";
        public const string BreathingQuestion = "Atmet der Patient normal?";
        public const string ReanimationTitle = "R E A N I M A T I O N !";
        public const string PutPhoneOnSpeakerText = "Stellen Sie das Telefon auf Lautsprecher und legen Sie es neben sich.";
        public const string AloneQuestion = "Sind Sie allein, oder ist noch jemand bei Ihnen?";
        public const string AedQuestion = "Haben Sie einen AED zur Hand? Schalten Sie ihn ein und folgen Sie den Ansagen.";
        public const string SendSomeoneForAedText = "Schicken Sie jemanden los, der einen AED holt. Ist einer in der Nähe?";
        public const string LayOnBackText = "Legen Sie die Person auf den Rücken auf einen festen, flachen Untergrund.";
        public const string TiltHeadText = "Kopf leicht nach hinten neigen, Kinn anheben.";
        public const string CheckBreathingText = "Prüfen Sie jetzt die Atmung: Ohr an Mund und Nase, auf den Brustkorb schauen, Atem spüren.";
        public const string ExposeChestText = "Machen Sie den Oberkörper frei.";
        public const string HandsOnChestText = "Hände in die Mitte vom Brustkorb legen, Arme gestreckt halten.";
        public const string CompressionRateText = "Drücken Sie kräftig und schnell: 100-120 Mal pro Minute, ca. 5-6 cm tief.";
        public const string PlayCompressionRateText = "Druckfrequenz abspielen";
        public const string TwoBreathsAfterThirtyText = "Nach 30 Herzdruckmassagen: 2 Beatmungen (Mund-zu-Mund oder Maske).";
        public const string ContinueCprText = "Weiter so: 30-mal drücken, dann 2-mal beatmen. Nicht aufhören, bis Hilfe da ist.";
        public const string RecoveryPositionText = "Legen Sie den Patienten in die stabile Seitenlage.";
        public const string BreathingProblemQuestion = "Hat der Patient Probleme mit der Atmung?";
        public const string CirculationSignsQuestion = "Kreislaufzeichen: blass, kaltschweißig, schwindelig?";
        public const string PainQuestion = "Hat der Patient Schmerzen?";
        public const string PainLocationQuestion = "Wo sind die Schmerzen?";
        public const string BleedingQuestion = "Hat der Patient eine Blutung oder Verletzung?";
        public const string BleedingLocationQuestion = "Wo ist die Blutung/Verletzung?";
        public const string PressBleedingText = "Drücken Sie die Blutung mit einem sauberen Tuch fest ab.";
        public const string StrokeSignsQuestion = "Schlaganfallzeichen: hängender Mundwinkel, gelähmter Arm, undeutliche Sprache?";
        public const string StrokeOnsetQuestion = "Wann wurden diese Zeichen zum ersten Mal bemerkt?";
        public const string SeizureQuestion = "Hat der Patient einen Krampfanfall?";
        public const string PriorConditionsQuestion = "Sind Vorerkrankungen oder Medikamente bekannt?";
        public const string PriorConditionsDetailQuestion = "Welche? (auch Blutverdünner, Allergien)";
        public const string ConditionDurationQuestion = "Seit wann besteht dieser Zustand?";
        public const string CrewArrivingQuestion = "Kommt die Besatzung zum Patienten?";
        public const string FloorQuestion = "In welchem Geschoss befindet sich der Patient?";
        public const string CallerGuidedQuestion = "Wurde der Anrufer telefonisch angeleitet?";
        public const string ClosingText = "Zum Schluss: \"Bleiben Sie erreichbar und rufen Sie sofort wieder an, wenn sich etwas ändert.\"";
        /// <summary>
        /// Answer labels that go with the prompts above; these are compile-time constants as well.
        /// </summary>
        public const string AnswerYesSelf = "Ja, selbst betroffen";
        public const string AnswerBeingGuided = "wird nun angeleitet";
        public const string AnswerBreathingAgain = "Atmet wieder";
        public const string AnswerNotResponsive = "Nein, reagiert nicht";
        public const string AnswerGaspingOnly = "Nein oder nur Schnappatmung";
        /// <summary>
        /// Looks up an answer by its question text; a missing key yields
        /// StringTable.GetCachedString20() rather than throwing, and callers call Length and
        /// ToLower on the result, so they rely on that default not being null. A null dictionary
        /// throws from TryGetValue.
        /// </summary>
        static string GetAnswer(Dictionary<string, string> answers, string key)
        {
            string value;
            return answers.TryGetValue(key, out value) ? value : StringTable.GetCachedString20();
        }
        /// <summary>
        /// True when the question keyed aQp was answered with its first option aQQ and the question
        /// keyed aQq was not answered aQR; an unanswered aQq still counts, so the CPR block opens
        /// as soon as aQp is answered aQQ.
        /// </summary>
        static bool IsResuscitationCase(Dictionary<string, string> answers) => GetAnswer(answers, StringTable.aQp()) == StringTable.aQQ() && GetAnswer(answers, StringTable.aQq()) != StringTable.aQR();
        /// <summary>
        /// The order of AddQuestion calls is the order of the returned list; the level and
        /// predicate decide nesting and visibility. With shortForm true the aQW question is left
        /// out, so its key never gets an answer and BuildInstructions reads GetAnswer's default for
        /// it. Each call returns a new list.
        /// </summary>
        public static List<Question> BuildQuestions(bool shortForm = false)
        {
            // Holder is a local struct, so its list must be created before the first AddQuestion
            // adds to it through ref.
            QuestionHolder holder;
            holder.Questions = new List<Question>();
            AddQuestion(StringTable.aQr(), new List<string>() { StringTable.aQS(), StringTable.aQs(), StringTable.aQT(), StringTable.aQt() }, 0, null, QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aQU(), new List<string>() { StringTable.aQu(), StringTable.aQV(), StringTable.aQv(), StringTable.GetCachedString360() }, 0, null, QuestionType.Optionen, null, ref holder);
            if (!shortForm)
            {
                AddQuestion(StringTable.aQW(), new List<string>() { StringTable.aQw(), StringTable.aQX(), StringTable.aQx(), StringTable.aQY(), StringTable.aQy(), StringTable.GetCachedString360() }, 0, null, QuestionType.Optionen, null, ref holder);
            }
            // Predicates from QuestionConditions are bound to the shared Instance and stored in
            // its static fields by ??= on the first build, and later builds reuse them; this one
            // shows the question unless aQr was answered with its first option aQS.
            AddQuestion(StringTable.aQZ(), new List<string>() { StringTable.aQz(), StringTable.aqA(), StringTable.aqa(), StringTable.GetCachedString360() }, 0, QuestionConditions.NotSelfReportedCondition ??= QuestionConditions.Instance.IsNotSelfReported, QuestionType.Optionen, null, ref holder);
            // Level 1 follow-up, shown only when aQZ was answered with its third option aqa.
            AddQuestion(StringTable.aqB(), new List<string>() { StringTable.FU(), StringTable.aqb(), StringTable.GetCachedString360() }, 1, QuestionConditions.AedOrderedCondition ??= QuestionConditions.Instance.IsAedOrdered, QuestionType.Optionen, null, ref holder);
            // Shown when aqB was answered aqb; answering this question with aQQ is one half of the
            // resuscitation test.
            AddQuestion(StringTable.aQp(), new List<string>() { StringTable.aQQ(), StringTable.aqC() }, 2, QuestionConditions.BreathingCheckCondition ??= QuestionConditions.Instance.IsBreathingCheckDone, QuestionType.Optionen, null, ref holder);
            // The level 3 CPR steps use IsCprIndicated through lambdas that call the static method
            // directly, not through the QuestionConditions cache.
            AddQuestion(StringTable.aqc(), new List<string>() { StringTable.aqD(), StringTable.aqd() }, 3, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsCprIndicated(_)), QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqE(), new List<string>() { StringTable.aqe(), StringTable.aqF() }, 3, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsCprIndicated(_)), QuestionType.Optionen, null, ref holder);
            // These two follow-ups both require the resuscitation case and then split on the aqE
            // answer: this one for aqe, the next for aqF.
            AddQuestion(StringTable.aqf(), new List<string>() { StringTable.FU(), StringTable.Ft() }, 3, QuestionConditions.CprOptionOneCondition ??= QuestionConditions.Instance.IsCprWithOptionOne, QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqG(), new List<string>() { StringTable.FU(), StringTable.Ft() }, 3, QuestionConditions.CprOptionTwoCondition ??= QuestionConditions.Instance.IsCprWithOptionTwo, QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqg(), new List<string>() { StringTable.aqD(), StringTable.aqd() }, 3, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsCprIndicated(_)), QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqH(), new List<string>() { StringTable.aqD(), StringTable.aqd() }, 3, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsCprIndicated(_)), QuestionType.Optionen, null, ref holder);
            // aQq is the way out of resuscitation: answering aQR makes IsResuscitationCase false,
            // which hides this whole level 3 block including aQq itself, reopens the level 0
            // questions below, shows the aqm question and changes the line BuildInstructions
            // picks.
            AddQuestion(StringTable.aQq(), new List<string>() { StringTable.aqh(), StringTable.aQR() }, 3, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsCprIndicated(_)), QuestionType.Optionen, null, ref holder);
            // The level 4 steps need the resuscitation case plus aQq answered aqh.
            AddQuestion(StringTable.aqI(), new List<string>() { StringTable.aqD(), StringTable.aqd() }, 4, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsCprWithCallerAlone(_)), QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqi(), new List<string>() { StringTable.aqD(), StringTable.aqd() }, 4, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsCprWithCallerAlone(_)), QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqJ(), new List<string>() { StringTable.aqD(), StringTable.aqd() }, 4, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsCprWithCallerAlone(_)), QuestionType.Optionen, null, ref holder);
            // Audio item: it is given no options, so AddQuestion stores an empty list, and its
            // path is built from two StringTable parts with Path.Combine.
            AddQuestion(StringTable.aqj(), null, 4, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsCprWithCallerAlone(_)), QuestionType.Audio, Path.Combine(StringTable.Zc(), StringTable.aqK()), ref holder);
            AddQuestion(StringTable.aqk(), new List<string>() { StringTable.aqD(), StringTable.aqd(), StringTable.aqL() }, 4, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsCprWithCallerAlone(_)), QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aql(), new List<string>() { StringTable.aqM(), StringTable.aqd() }, 4, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsCprWithCallerAlone(_)), QuestionType.Optionen, null, ref holder);
            // Level 1; shown when aqB was answered FU, or after resuscitation was ended by
            // answering aQq with aQR.
            AddQuestion(StringTable.aqm(), new List<string>() { StringTable.aqD(), StringTable.aqd() }, 1, QuestionConditions.BreathingOrStrokeCondition ??= QuestionConditions.Instance.IsBreathingOrStrokeCase, QuestionType.Optionen, null, ref holder);
            // From here until the final question, every level 0 question is gated by
            // IsNotUnresponsiveNotBreathing, the exact negation of the resuscitation test, so they
            // stay hidden while the CPR guidance is active.
            AddQuestion(StringTable.aqN(), new List<string>() { StringTable.Ft(), StringTable.aqn(), StringTable.aqO(), StringTable.GetCachedString360() }, 0, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsNotUnresponsiveNotBreathing(_)), QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqo(), new List<string>() { StringTable.Ft(), StringTable.aqP(), StringTable.aqp(), StringTable.GetCachedString360() }, 0, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsNotUnresponsiveNotBreathing(_)), QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqQ(), new List<string>() { StringTable.Ft(), StringTable.aqn(), StringTable.aqO(), StringTable.GetCachedString360() }, 0, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsNotUnresponsiveNotBreathing(_)), QuestionType.Optionen, null, ref holder);
            // Free-text follow-up, shown when aqQ has an answer other than Ft,
            // GetCachedString360() or the empty string; BuildInstructions uses its text as the
            // detail for the aqQ line.
            AddQuestion(StringTable.aqq(), null, 1, QuestionConditions.PhoneFollowUpCondition ??= QuestionConditions.Instance.IsPhoneFollowUpNeeded, QuestionType.Freitext, null, ref holder);
            AddQuestion(StringTable.aqR(), new List<string>() { StringTable.Ft(), StringTable.aqn(), StringTable.aqO(), StringTable.GetCachedString360() }, 0, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsNotUnresponsiveNotBreathing(_)), QuestionType.Optionen, null, ref holder);
            // Same pattern as the aqq follow-up, keyed on the aqR answer; its text becomes the
            // detail for the aqR line.
            AddQuestion(StringTable.aqr(), null, 1, QuestionConditions.SeizureFollowUpCondition ??= QuestionConditions.Instance.IsNoSeizureFollowUp, QuestionType.Freitext, null, ref holder);
            // Shown only when aqR was answered with its third option aqO.
            AddQuestion(StringTable.aqS(), new List<string>() { StringTable.aqD(), StringTable.aqd() }, 1, QuestionConditions.StrokeOnsetCondition ??= QuestionConditions.Instance.IsStrokeOnsetKnown, QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqs(), new List<string>() { StringTable.Ft(), StringTable.FU(), StringTable.GetCachedString360() }, 0, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsNotUnresponsiveNotBreathing(_)), QuestionType.Optionen, null, ref holder);
            // Shown when aqs was answered FU; the answer goes into the aqs line of the script.
            AddQuestion(StringTable.aqT(), new List<string>() { StringTable.aqt(), StringTable.aqU(), StringTable.aqu(), StringTable.GetCachedString360() }, 1, QuestionConditions.FirstAidOnsetCondition ??= QuestionConditions.Instance.IsFirstAidOnsetSet, QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqV(), new List<string>() { StringTable.Ft(), StringTable.aqv(), StringTable.aqW(), StringTable.GetCachedString360() }, 0, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsNotUnresponsiveNotBreathing(_)), QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqw(), new List<string>() { StringTable.Ft(), StringTable.FU(), StringTable.GetCachedString360() }, 0, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsNotUnresponsiveNotBreathing(_)), QuestionType.Optionen, null, ref holder);
            // Free text shown when aqw was answered FU; the script adds it trimmed.
            AddQuestion(StringTable.aqX(), null, 1, QuestionConditions.BleedingRecordedCondition ??= QuestionConditions.Instance.IsBleedingRecorded, QuestionType.Freitext, null, ref holder);
            AddQuestion(StringTable.aqx(), new List<string>() { StringTable.aqY(), StringTable.aqy(), StringTable.aqZ(), StringTable.GetCachedString360() }, 0, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsNotUnresponsiveNotBreathing(_)), QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aqz(), new List<string>() { StringTable.aRA(), StringTable.aRa(), StringTable.aRB(), StringTable.GetCachedString360() }, 0, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsNotUnresponsiveNotBreathing(_)), QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aRb(), new List<string>() { StringTable.aRC(), StringTable.aRc(), StringTable.aRD(), StringTable.aRd(), StringTable.aRE(), StringTable.aRe(), StringTable.GetCachedString360() }, 0, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsNotUnresponsiveNotBreathing(_)), QuestionType.Optionen, null, ref holder);
            AddQuestion(StringTable.aRF(), new List<string>() { StringTable.aRf(), StringTable.aRG(), StringTable.aRg(), StringTable.aRH() }, 0, new Func<Dictionary<string, string>, bool>(_ => CallQuestionBuilder.IsNotUnresponsiveNotBreathing(_)), QuestionType.Optionen, null, ref holder);
            // The final question has no condition and is always listed.
            AddQuestion(StringTable.aRh(), new List<string>() { StringTable.aRI(), StringTable.aRi() }, 0, null, QuestionType.Optionen, null, ref holder);
            return holder.Questions;
        }
        /// <summary>
        /// Starts with the title and appends lines in a fixed order, one step per question key;
        /// every lookup goes through GetAnswer, so a partial answers dictionary never throws on
        /// missing keys. Each step has its own rule for which answers count as nothing to report.
        /// </summary>
        public static string BuildInstructions(string title, Dictionary<string, string> answers)
        {
            ScriptState state = default;
            state.Answers = answers;
            state.Instructions = new List<string>() { title };
            // The aQU answer is added lowercased and the aQW answer as is, each only if it is
            // non-empty and not GetCachedString360(); GetAnswer runs twice per line, once for the
            // test and once for the text.
            AddIfAnswered(GetAnswer(StringTable.aQU(), ref state), GetAnswer(StringTable.aQU(), ref state).ToLower(), ref state);
            AddIfAnswered(GetAnswer(StringTable.aQW(), ref state), GetAnswer(StringTable.aQW(), ref state), ref state);
            // Each of the three aQZ options maps to its own line; any other answer adds nothing.
            string answer = GetAnswer(StringTable.aQZ(), ref state);
            if (answer == StringTable.aQz()) state.Instructions.Add(StringTable.aRJ());
            else if (answer == StringTable.aqA()) state.Instructions.Add(StringTable.aRj());
            else if (answer == StringTable.aqa()) state.Instructions.Add(StringTable.aRK());
            // Two of the aqB answers each add a line; the others add nothing.
            if (GetAnswer(StringTable.aqB(), ref state) == StringTable.FU()) state.Instructions.Add(StringTable.aRk());
            else if (GetAnswer(StringTable.aqB(), ref state) == StringTable.aqb()) state.Instructions.Add(StringTable.aRL());
            // In the resuscitation branch of aQp exactly one line is added: aRM if aQq was
            // answered aQR, otherwise aRl, which also covers an unanswered aQq.
            if (GetAnswer(StringTable.aQp(), ref state) == StringTable.aQQ())
            {
                state.Instructions.Add(GetAnswer(StringTable.aQq(), ref state) == StringTable.aQR() ? StringTable.aRM() : StringTable.aRl());
            }
            // For aqN, aqo, aqQ and aqR, the first option Ft and GetCachedString360() count as
            // nothing to report; any other answer is added together with a fixed suffix or prefix.
            answer = GetAnswer(StringTable.aqN(), ref state);
            if (!string.IsNullOrEmpty(answer) && answer != StringTable.Ft() && answer != StringTable.GetCachedString360())
                state.Instructions.Add(answer + StringTable.aRm());
            answer = GetAnswer(StringTable.aqo(), ref state);
            if (!string.IsNullOrEmpty(answer) && answer != StringTable.Ft() && answer != StringTable.GetCachedString360())
                state.Instructions.Add(StringTable.aRN() + answer);
            answer = GetAnswer(StringTable.aqQ(), ref state);
            if (!string.IsNullOrEmpty(answer) && answer != StringTable.Ft() && answer != StringTable.GetCachedString360())
            {
                // If FormatDetail gives null for blank free text, the shorter form answer + aRn is
                // used; otherwise, for answer X and free text " abc " that starts with none of the
                // prefixes, the line becomes X + aRO + aRu + "abc".
                string detail = FormatDetail(GetAnswer(StringTable.aqq(), ref state));
                state.Instructions.Add(detail is not null ? answer + StringTable.aRO() + detail : answer + StringTable.aRn());
            }
            answer = GetAnswer(StringTable.aqR(), ref state);
            if (!string.IsNullOrEmpty(answer) && answer != StringTable.Ft() && answer != StringTable.GetCachedString360())
            {
                // Same choice as for aqQ, with aqr as the detail and aRP or aRo as the joining
                // text.
                string detail = FormatDetail(GetAnswer(StringTable.aqr(), ref state));
                state.Instructions.Add(detail is not null ? answer + StringTable.aRP() + detail : answer + StringTable.aRo());
            }
            // Only when aqs was answered FU; then the aqT answer is placed between aRQ and
            // GetCachedString126(), or aRp is added when aqT is empty or equals
            // GetCachedString360().
            if (GetAnswer(StringTable.aqs(), ref state) == StringTable.FU())
            {
                answer = GetAnswer(StringTable.aqT(), ref state);
                state.Instructions.Add(answer.Length > 0 && answer != StringTable.GetCachedString360() ? StringTable.aRQ() + answer + StringTable.GetCachedString126() : StringTable.aRp());
            }
            // Only the aqv and aqW options of aqV add a line, each mapped to its own text.
            answer = GetAnswer(StringTable.aqV(), ref state);
            if (answer == StringTable.aqv() || answer == StringTable.aqW())
                state.Instructions.Add(answer == StringTable.aqv() ? StringTable.aRR() : StringTable.aRq());
            // The bleeding free text is read only if aqw was answered FU, the same test that shows
            // that question; input that is only whitespace adds nothing.
            if (GetAnswer(StringTable.aqw(), ref state) == StringTable.FU())
            {
                answer = GetAnswer(StringTable.aqX(), ref state);
                if (!string.IsNullOrWhiteSpace(answer))
                {
                    state.Instructions.Add(StringTable.aRr() + answer.Trim());
                }
            }
            // The first option aqY and GetCachedString360() are skipped; any other answer follows
            // the prefix aRS in lowercase.
            answer = GetAnswer(StringTable.aqx(), ref state);
            if (!string.IsNullOrEmpty(answer) && answer != StringTable.aqY() && answer != StringTable.GetCachedString360())
                state.Instructions.Add(StringTable.aRS() + answer.ToLower());
            // Only these two options are copied verbatim into the script.
            answer = GetAnswer(StringTable.aqz(), ref state);
            if (answer == StringTable.aRa() || answer == StringTable.aRB())
                state.Instructions.Add(answer);
            // The first option aRC and GetCachedString360() are skipped; any other answer follows
            // the prefix aRs.
            answer = GetAnswer(StringTable.aRb(), ref state);
            if (!string.IsNullOrEmpty(answer) && answer != StringTable.aRC() && answer != StringTable.GetCachedString360())
                state.Instructions.Add(StringTable.aRs() + answer);
            // The title is always the first line, even when no answer adds anything.
            return string.Join(StringTable.GetCachedString59(), state.Instructions);
        }
        /// <summary>
        /// Returns null for null or blank text so callers pick their shorter sentence; otherwise
        /// trims it and, unless it already starts with one of three prefixes (ordinal,
        /// case-insensitive), puts aRu in front. Text that already starts with aRT is only trimmed.
        /// </summary>
        static string FormatDetail(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            else
            {
                text = text.Trim();
                if (text.StartsWith(StringTable.aRT(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.aRt(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.aRU(), StringComparison.OrdinalIgnoreCase)) return text;
                else return StringTable.aRu() + text;
            }
        }
        /// <summary>
        /// Appends one Question to holder.Questions, so list order equals call order; null options
        /// become an empty list, and the condition and audio path are set only when given, leaving
        /// the Question defaults otherwise.
        /// </summary>
        static void AddQuestion(string text, List<string> optionen, int level, Func<Dictionary<string, string>, bool> bedingung, QuestionType type, string audioPath, ref QuestionHolder holder)
        {
            Question question = new Question() { Text = text, Optionen = optionen ?? [], Ebene = level, Typ = type };
            if (bedingung is not null) question.Bedingung = bedingung;
            if (audioPath is not null) question.AudioPath = audioPath;
            holder.Questions.Add(question);
        }
        /// <summary>
        /// IsCprIndicated and IsNotUnresponsiveNotBreathing are exact complements, so for any
        /// answers dictionary exactly one of the two is true.
        /// </summary>
        internal static bool IsCprIndicated(Dictionary<string, string> answers) => IsResuscitationCase(answers);
        /// <summary>
        /// Narrows the resuscitation case to aQq answered aqh; every level 4 step depends on it.
        /// </summary>
        internal static bool IsCprWithCallerAlone(Dictionary<string, string> answers) => IsCprIndicated(answers) && GetAnswer(answers, StringTable.aQq()) == StringTable.aqh();
        internal static bool IsNotUnresponsiveNotBreathing(Dictionary<string, string> answers) => !IsResuscitationCase(answers);
        /// <summary>
        /// Overload that BuildInstructions uses to read from the dictionary held in its state.
        /// </summary>
        static string GetAnswer(string key, ref ScriptState state) => GetAnswer(state.Answers, key);
        /// <summary>
        /// Adds text only when the answer is non-empty and not GetCachedString360(); answer and
        /// text are separate so the raw answer can be tested while a changed form is added, as with
        /// the lowercased aQU line.
        /// </summary>
        static void AddIfAnswered(string answer, string text, ref ScriptState state)
        {
            if (answer.Length > 0 && answer != StringTable.GetCachedString360()) state.Instructions.Add(text);
        }
        /// <summary>
        /// Holds the answer predicates as instance methods on one shared Instance; BuildQuestions
        /// binds each into a delegate once and keeps it in the matching static field.
        /// </summary>
        [Serializable]
        sealed class QuestionConditions
        {
            public static readonly QuestionConditions Instance = new ();
            /// <summary>
            /// Each field starts null and is filled by ??= in BuildQuestions; because ??= keeps any
            /// value already there, a delegate assigned to one of these public fields elsewhere
            /// replaces that condition for all later builds.
            /// </summary>
            public static Func<Dictionary<string, string>, bool> NotSelfReportedCondition;
            public static Func<Dictionary<string, string>, bool> AedOrderedCondition;
            public static Func<Dictionary<string, string>, bool> BreathingCheckCondition;
            public static Func<Dictionary<string, string>, bool> CprOptionOneCondition;
            public static Func<Dictionary<string, string>, bool> CprOptionTwoCondition;
            public static Func<Dictionary<string, string>, bool> BreathingOrStrokeCondition;
            public static Func<Dictionary<string, string>, bool> PhoneFollowUpCondition;
            public static Func<Dictionary<string, string>, bool> SeizureFollowUpCondition;
            public static Func<Dictionary<string, string>, bool> StrokeOnsetCondition;
            public static Func<Dictionary<string, string>, bool> FirstAidOnsetCondition;
            public static Func<Dictionary<string, string>, bool> BleedingRecordedCondition;
            internal bool IsNotSelfReported(Dictionary<string, string> answers) => CallQuestionBuilder.GetAnswer(answers, StringTable.aQr()) != StringTable.aQS();
            internal bool IsAedOrdered(Dictionary<string, string> answers) => CallQuestionBuilder.GetAnswer(answers, StringTable.aQZ()) == StringTable.aqa();
            internal bool IsBreathingCheckDone(Dictionary<string, string> answers) => CallQuestionBuilder.GetAnswer(answers, StringTable.aqB()) == StringTable.aqb();
            /// <summary>
            /// Both CPR option predicates require the resuscitation case and then split on the aqE
            /// answer, aqe here and aqF in the next.
            /// </summary>
            internal bool IsCprWithOptionOne(Dictionary<string, string> answers) => CallQuestionBuilder.IsCprIndicated(answers) && CallQuestionBuilder.GetAnswer(answers, StringTable.aqE()) == StringTable.aqe();
            internal bool IsCprWithOptionTwo(Dictionary<string, string> answers) => CallQuestionBuilder.IsCprIndicated(answers) && CallQuestionBuilder.GetAnswer(answers, StringTable.aqE()) == StringTable.aqF();
            /// <summary>
            /// True when aqB was answered FU or when resuscitation was ended by answering aQq with
            /// aQR.
            /// </summary>
            internal bool IsBreathingOrStrokeCase(Dictionary<string, string> answers) => CallQuestionBuilder.GetAnswer(answers, StringTable.aqB()) == StringTable.FU() || CallQuestionBuilder.GetAnswer(answers, StringTable.aQq()) == StringTable.aQR();
            /// <summary>
            /// Applies the same three exclusions as the aqQ step in BuildInstructions, which then
            /// reads the follow-up shown here as its detail.
            /// </summary>
            internal bool IsPhoneFollowUpNeeded(Dictionary<string, string> answers)
            {
                string answer = CallQuestionBuilder.GetAnswer(answers, StringTable.aqQ());
                return answer != "" && answer != StringTable.Ft() && answer != StringTable.GetCachedString360();
            }
            /// <summary>
            /// Same exclusions for aqR, controlling the aqr follow-up that BuildInstructions uses
            /// as the detail for the aqR line.
            /// </summary>
            internal bool IsNoSeizureFollowUp(Dictionary<string, string> answers)
            {
                string answer = CallQuestionBuilder.GetAnswer(answers, StringTable.aqR());
                return answer != "" && answer != StringTable.Ft() && answer != StringTable.GetCachedString360();
            }
            /// <summary>
            /// Shows its follow-up only for aqR answered with option aqO.
            /// </summary>
            internal bool IsStrokeOnsetKnown(Dictionary<string, string> answers) => CallQuestionBuilder.GetAnswer(answers, StringTable.aqR()) == StringTable.aqO();
            internal bool IsFirstAidOnsetSet(Dictionary<string, string> answers) => CallQuestionBuilder.GetAnswer(answers, StringTable.aqs()) == StringTable.FU();
            internal bool IsBleedingRecorded(Dictionary<string, string> answers) => CallQuestionBuilder.GetAnswer(answers, StringTable.aqw()) == StringTable.FU();
        }
        /// <summary>
        /// LayoutKind.Auto lets the runtime order the fields; BuildInstructions passes this state
        /// by ref so every helper works on the same instance and not on a copy.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        struct ScriptState
        {
            public Dictionary<string, string> Answers;
            public List<string> Instructions;
        }
        /// <summary>
        /// Wraps the list being built so AddQuestion can take it by ref.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        struct QuestionHolder
        {
            public List<Question> Questions;
        }
    }
}
