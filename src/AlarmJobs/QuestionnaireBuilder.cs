/*
 * Builds a branching questionnaire as an ordered list of Question objects and turns a finished set
 * of answers back into a one-line summary text. The answer dictionary is keyed by question text,
 * so every condition and summary step looks up earlier answers with the same StringTable strings
 * used as question texts. BuildQuestions registers each question through its local AddQuestion,
 * attaching an optional predicate that is evaluated later against the answers collected so far.
 * BuildSummary reads the same keys through GetAnswer and hands branch-specific fragments to
 * AppendHelpDetails and AppendFireDetails, passing its own lookup functions. The private predicate
 * helpers at the end are shared by many conditions.
 */
using Localization;
using System.Collections.Generic;
using Alarmmonitor.Form.Call;

namespace AlarmJobs;

/// <summary>
/// Static-only class: it holds no per-instance state, so both entry points can be called any number
/// of times and each call builds fresh results.
/// </summary>
internal class QuestionnaireBuilder {
    // Rettungsdienst
    public const string IsOnSiteQuestion = "Sind Sie vor Ort beim Notfall?";
    public const string PeopleInDangerQuestion = "Sind Menschen in Gefahr?";
    public const string PeopleCountQuestion = "Wie viele Personen sind in Gefahr?";
    public const string InjuredQuestion = "Ist jemand verletzt?";
    public const string ContinueRescueQueryPrompt = "Bitte mit der Rettungsdienst-Abfrage fortfahren";

    // Feuerwehr
    public const string IncidentTypeQuestion = "Um was für einen Einsatz handelt es sich?";
    public const string EmergencyStateQuestion = "Ist jemand in einer Notlage?";
    public const string PersonLocationQuestion = "Wo befindet sich die Person?";
    public const string PersonInWaterLocation = "Wo ist die Person im Wasser?";
    public const string PersonAboveWaterQuestion = "Ist die Person noch über Wasser?";
    public const string TimeInWaterQuestion = "Wie lange ist die Person schon im Wasser?";
    public const string HelpTypeQuestion = "Art der Hilfeleistung?";
    public const string VehiclesInvolvedQuestion = "Welche Fahrzeuge sind beteiligt?";
    public const string PeopleInVehicleQuestion = "Sind noch Personen im Fahrzeug?";
    public const string HazmatPlacardsQuestion = "Sind orange Gefahrguttafeln zu sehen?";
    public const string TreeFallenQuestion = "Ist der Baum umgestürzt oder droht er zu stürzen?";
    public const string TreeFallDirectionQuestion = "Worauf droht der Baum zu stürzen?";
    public const string TreeBlockingQuestion = "Was versperrt der Baum?";
    public const string TreeThicknessQuestion = "Wie dick ist der Baum?";
    public const string PowerLineAffectedQuestion = "Ist eine Stromleitung betroffen?";
    public const string WaterDepthQuestion = "Wie hoch steht das Wasser (cm)?";
    public const string WaterRisingQuestion = "Steigt das Wasser noch?";
    public const string PowerDistributionQuestion = "Ist die Stromverteilung betroffen?";
    public const string BoilerLocationQuestion = "Welche Heizung steht im Keller?";
    public const string LeakingSubstanceQuestion = "Was läuft aus?";
    public const string LeakAmountQuestion = "Wie viel ist es ungefähr?";
    public const string LeakIntoDrainQuestion = "Läuft es in Kanal, Gully oder Gewässer?";
    public const string PersonBehindDoorQuestion = "Ist die Person hinter der Tür ansprechbar?";
    public const string KeyAvailableQuestion = "Gibt es einen Schlüssel bei Nachbarn oder Angehörigen?";
    public const string AnimalTrappedQuestion = "Um welches Tier handelt es sich, und wo steckt es fest?";
    public const string OilTrailLengthQuestion = "Wie lang ist die Spur ungefähr?";
    public const string WhatHappenedQuestion = "Was ist passiert?";
    public const string WhatBurningQuestion = "Was brennt?";
    public const string WhatExactlyBurningQuestion = "Was genau brennt?";
    public const string SmokeVisibleQuestion = "Ist Rauch zu sehen?";
    public const string PeopleInBuildingQuestion = "Sind noch Personen im Gebäude?";
    public const string PeopleFloorQuestion = "In welchem Geschoss sind die Personen?";
    public const string FireFloorQuestion = "In welchem Geschoss brennt es?";
    public const string VehicleLocationQuestion = "Wo steht das Fahrzeug?";
    public const string DriveTypeQuestion = "Welche Antriebsart?";
    public const string PlateNumberPrompt = "Nummernschild des Fahrzeugs";
    public const string BinLocationQuestion = "Wo steht die Mülltonne/Container?";
    public const string BurningAreaQuestion = "Wie groß ist die brennende Fläche?";
    public const string FireSpreadQuestion = "Droht das Feuer sich auszubreiten?";
    public const string FireSizeQuestion = "Wie groß ist das Feuer?";
    public const string SiteHazardsQuestion = "Besondere Gefahren vor Ort?";
    public const string ConditionDurationQuestion = "Seit wann besteht dieser Zustand?";
    public const string AccessRoadQuestion = "Ist die Zufahrt für die Einsatzfahrzeuge frei?";
    public const string CallerGuidedQuestion = "Wurde der Anrufer telefonisch angeleitet?";
    /// <summary>
    /// The inner quotes are escaped so that the sentence to read to the caller appears in quotation
    /// marks inside the text.
    /// </summary>
    public const string ClosingNoticeText = "Zum Schluss: \"Bleiben Sie erreichbar und rufen Sie sofort wieder an, wenn sich etwas ändert.\"";
    public const string HelpCategoryLabel = "Hilfeleistung";
    public const string FireCategoryLabel = "Feuer";
    public const string ContinueFireQueryLabel = "Feuerwehrabfrage fortführen";
    public const string TrafficAccidentLabel = "Verkehrsunfall";
    public const string StormTreeLabel = "Sturm / Baum";
    public const string WaterInBuildingLabel = "Wasser im Gebäude";
    public const string LeakingSubstancesLabel = "Auslaufende Stoffe";
    public const string DoorOpeningLabel = "Türöffnung";
    public const string AnimalInDistressLabel = "Tier in Not";
    public const string OilTrailLabel = "Ölspur auf der Straße";
    public const string OtherLabel = "Sonstiges";
    public const string InWaterText = "im Wasser";

    /// <summary>
    /// Missing keys never throw; they yield the fixed fallback string GetCachedString20 instead, so
    /// every condition and summary step can compare answers to questions that were skipped or not
    /// yet reached. A null answers dictionary would throw on TryGetValue.
    /// </summary>
    private static string GetAnswer(
        Dictionary<string, string> answers,
        string key)
        => answers.TryGetValue(key, out string? v) ? v : StringTable.GetCachedString20();

    /// <summary>
    /// Returns a new list on every call, in the exact order of the AddQuestion calls below. Each
    /// condition reads only answers to questions that were added earlier in this method, so the
    /// questions can be evaluated top to bottom. When adding or moving a question, keep its gating
    /// question above it.
    /// </summary>
    public static List<Question> BuildQuestions() {
        List<Question> fragen = new();

        // No level, condition or type is passed, so this question gets level 0, the Optionen type
        // and no Bedingung.
        AddQuestion(StringTable.GetCachedString4403(),
            new() {StringTable.GetCachedString4404(), StringTable.GetCachedString4405(), StringTable.GetCachedString4406(), StringTable.GetCachedString4407()});

        // The answer to this question is compared with GetCachedString560 to gate the next
        // question, and BuildSummary compares it again to decide whether to add the location part.
        AddQuestion(StringTable.GetCachedString4514(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString560(), StringTable.GetCachedString4515()});

        // Shown only when the answer to the question added just before equals GetCachedString560.
        // The 1 passed here is stored as the question's Ebene.
        AddQuestion(StringTable.GetCachedString4516(),
            new() {StringTable.GetCachedString310(), StringTable.GetCachedString521(), StringTable.GetCachedString522(), StringTable.GetCachedString4517(), StringTable.GetCachedString4515()},
            1,
            d => GetAnswer(d, StringTable.GetCachedString4514()) == StringTable.GetCachedString560());

        // Its answer gates two questions: GetCachedString560 opens the follow-up at the next call,
        // and GetCachedString559 opens the main branching question directly.
        AddQuestion(StringTable.GetCachedString4518(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString560()});

        // Only reached when the previous answer equals GetCachedString560. Answering
        // GetCachedString4521 here also opens the branching question that follows.
        AddQuestion(StringTable.GetCachedString4519(),
            new() {StringTable.GetCachedString4520(), StringTable.GetCachedString4521()},
            1,
            d => GetAnswer(d, StringTable.GetCachedString4518()) == StringTable.GetCachedString560());

        // Main branching question. Its answer is compared with GetCachedString4523 by
        // HasMainAndHelpType (help branch) and with GetCachedString785 by IsIncidentAnswer (fire
        // branch), and any non-empty answer enables the HasMainAnswer questions. It is reachable
        // through either of two earlier answers, hence the OR.
        AddQuestion(StringTable.GetCachedString4522(),
            new() {StringTable.GetCachedString4523(), StringTable.GetCachedString785()},
            0,
            d => GetAnswer(d, StringTable.GetCachedString4518()) == StringTable.GetCachedString559() ||
                 GetAnswer(d, StringTable.GetCachedString4519()) == StringTable.GetCachedString4521());

        // Appears as soon as the branching question has any non-empty answer, whichever branch was
        // chosen. Its answer gates the next four questions.
        AddQuestion(StringTable.GetCachedString4524(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString4525(), StringTable.GetCachedString4526(), StringTable.GetCachedString4527(), StringTable.GetCachedString4528()},
            1,
            HasMainAnswer);

        // Unlike HasMainAnswer, this compares against the literal "" rather than testing Length.
        // It also excludes GetCachedString559 and GetCachedString4528; the answer
        // GetCachedString4528 instead opens the three questions that follow.
        AddQuestion(StringTable.GetCachedString4529(),
            new() {StringTable.GetCachedString4530(), StringTable.GetCachedString4531(), StringTable.GetCachedString4477(), StringTable.GetCachedString4532(), StringTable.GetCachedString4533(), StringTable.GetCachedString4534(), StringTable.GetCachedString360()},
            2,
            d => {
                string antwort = GetAnswer(d, StringTable.GetCachedString4524());
                return antwort != "" &&
                       antwort != StringTable.GetCachedString559() &&
                       antwort != StringTable.GetCachedString4528();
            });

        // The next three questions share the IsSpecificHelpType gate, which looks only at the
        // answer to GetCachedString4524 and not at the main branching answer.
        AddQuestion(StringTable.GetCachedString4535(),
            new() {StringTable.GetCachedString4536(), StringTable.GetCachedString4537(), StringTable.GetCachedString4538(), StringTable.GetCachedString4539(), StringTable.GetCachedString4540(), StringTable.GetCachedString4515()},
            2,
            IsSpecificHelpType);

        AddQuestion(StringTable.GetCachedString4541(),
            new() {StringTable.GetCachedString560(), StringTable.GetCachedString4542(), StringTable.GetCachedString4515()},
            2,
            IsSpecificHelpType);

        AddQuestion(StringTable.GetCachedString4543(),
            new() {StringTable.GetCachedString4544(), StringTable.GetCachedString4545(), StringTable.GetCachedString4546(), StringTable.GetCachedString4515()},
            2,
            IsSpecificHelpType);

        // Requires the help branch and a non-empty answer to GetCachedString4524. Each of its
        // eight options is matched by IsFollowUpAnswer below and by one branch of the if/else
        // chain in AppendHelpDetails, so any option added here also needs handling there.
        AddQuestion(StringTable.GetCachedString4547(),
            new() {StringTable.GetCachedString4548(), StringTable.GetCachedString4549(), StringTable.GetCachedString4550(), StringTable.GetCachedString4551(), StringTable.GetCachedString4552(), StringTable.GetCachedString4553(), StringTable.GetCachedString4554(), StringTable.GetCachedString4555()},
            1,
            HasMainAndHelpType);

        // This question and the next appear only when the help type answered above equals
        // GetCachedString4548.
        AddQuestion(StringTable.GetCachedString4556(),
            new() {StringTable.GetCachedString4530(), StringTable.GetCachedString4557(), StringTable.GetCachedString4558(), StringTable.GetCachedString4559(), StringTable.GetCachedString4560(), StringTable.GetCachedString4561(), StringTable.GetCachedString4515()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4548()));

        AddQuestion(StringTable.GetCachedString4562(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString310(), StringTable.GetCachedString521(), StringTable.GetCachedString522(), StringTable.GetCachedString4563(), StringTable.GetCachedString4515()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4548()));

        // Narrower than its siblings: besides the GetCachedString4548 help type, the answer to
        // GetCachedString4556 must be one of three listed values. For example, an answer of
        // GetCachedString4530 keeps this question hidden.
        AddQuestion(StringTable.GetCachedString4564(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString560(), StringTable.GetCachedString4515()},
            2,
            d => {
                if (!IsFollowUpAnswer(d, StringTable.GetCachedString4548()))
                    return false;
                string antwort = GetAnswer(d, StringTable.GetCachedString4556());
                return antwort == StringTable.GetCachedString4557() ||
                       antwort == StringTable.GetCachedString4561() ||
                       antwort == StringTable.GetCachedString4515();
            });

        // Its answer picks which level-3 question follows: GetCachedString4567 opens
        // GetCachedString4569, and GetCachedString4566 opens GetCachedString4576.
        AddQuestion(StringTable.GetCachedString4565(),
            new() {StringTable.GetCachedString4566(), StringTable.GetCachedString4567(), StringTable.GetCachedString4568(), StringTable.GetCachedString4515()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4549()));

        // Level 3, because it hangs under both the help type and the answer to
        // GetCachedString4565.
        AddQuestion(StringTable.GetCachedString4569(),
            new() {StringTable.GetCachedString4570(), StringTable.GetCachedString812(), StringTable.GetCachedString4571(), StringTable.GetCachedString2994(), StringTable.GetCachedString4572(), StringTable.GetCachedString4573(), StringTable.GetCachedString4574(), StringTable.GetCachedString4575(), StringTable.GetCachedString4515()},
            3,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4549()) &&
                 GetAnswer(d, StringTable.GetCachedString4565()) == StringTable.GetCachedString4567());

        AddQuestion(StringTable.GetCachedString4576(),
            new() {StringTable.GetCachedString4577(), StringTable.GetCachedString4578(), StringTable.GetCachedString4579(), StringTable.GetCachedString4580()},
            3,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4549()) &&
                 GetAnswer(d, StringTable.GetCachedString4565()) == StringTable.GetCachedString4566());

        // This question and the next depend only on the GetCachedString4549 help type, so they
        // appear whichever option was chosen for GetCachedString4565.
        AddQuestion(StringTable.GetCachedString4581(),
            new() {StringTable.GetCachedString4582(), StringTable.GetCachedString4583(), StringTable.GetCachedString4584(), StringTable.GetCachedString360()},
            3,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4549()));

        AddQuestion(StringTable.GetCachedString4585(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString560(), StringTable.GetCachedString4515()},
            3,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4549()));

        // Free-text question. The null options are replaced by an empty list in AddQuestion, and
        // BuildSummary trims whatever is typed here.
        AddQuestion(StringTable.GetCachedString4586(),
            null,
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4550()),
            Alarmmonitor.Form.Call.QuestionType.Freitext);

        AddQuestion(StringTable.GetCachedString4587(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString560(), StringTable.GetCachedString4515()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4550()));

        AddQuestion(StringTable.GetCachedString4588(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString560(), StringTable.GetCachedString4515()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4550()));

        AddQuestion(StringTable.GetCachedString4589(),
            new() {StringTable.GetCachedString4590(), StringTable.GetCachedString4591(), StringTable.GetCachedString4592(), StringTable.GetCachedString4593(), StringTable.GetCachedString4594(), StringTable.GetCachedString360()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4550()));

        // The next three questions belong to the GetCachedString4551 help type.
        AddQuestion(StringTable.GetCachedString4595(),
            new() {StringTable.GetCachedString4596(), StringTable.GetCachedString4597(), StringTable.GetCachedString4598(), StringTable.GetCachedString4591(), StringTable.GetCachedString4599(), StringTable.GetCachedString360()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4551()));

        AddQuestion(StringTable.GetCachedString4600(),
            new() {StringTable.GetCachedString4601(), StringTable.GetCachedString4602(), StringTable.GetCachedString4603(), StringTable.GetCachedString4515()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4551()));

        AddQuestion(StringTable.GetCachedString4604(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString560(), StringTable.GetCachedString4515()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4551()));

        // The options here start with GetCachedString560 and then GetCachedString559, the reverse
        // of the neighbouring questions. AppendHelpDetails reacts to GetCachedString559 for this
        // key.
        AddQuestion(StringTable.GetCachedString4605(),
            new() {StringTable.GetCachedString560(), StringTable.GetCachedString559(), StringTable.GetCachedString4515()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4552()));

        AddQuestion(StringTable.GetCachedString4606(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString560(), StringTable.GetCachedString4515()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4552()));

        // Free-text question for the GetCachedString4553 help type; its trimmed text replaces the
        // help-type label in the summary.
        AddQuestion(StringTable.GetCachedString4607(),
            null,
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4553()),
            Alarmmonitor.Form.Call.QuestionType.Freitext);

        AddQuestion(StringTable.GetCachedString4608(),
            new() {StringTable.GetCachedString4609(), StringTable.GetCachedString4610(), StringTable.GetCachedString4611(), StringTable.GetCachedString4515()},
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4554()));

        // Free text for the GetCachedString4555 help type. It is the only help-type branch whose
        // summary adds nothing when this text is blank.
        AddQuestion(StringTable.GetCachedString4612(),
            null,
            2,
            d => IsFollowUpAnswer(d, StringTable.GetCachedString4555()),
            Alarmmonitor.Form.Call.QuestionType.Freitext);

        // Start of the fire branch. The answer to this incident-type question is read by
        // IsFireOrVehicleIncident, IsSpecialIncident and the conditions below. GetCachedString4555
        // appears here as an option too, but because it is stored under this question's key, it
        // does not trigger the help branch's follow-ups.
        AddQuestion(StringTable.GetCachedString4613(),
            new() {StringTable.GetCachedString4614(), StringTable.GetCachedString4615(), StringTable.GetCachedString4616(), StringTable.GetCachedString4617(), StringTable.GetCachedString4477(), StringTable.GetCachedString4618(), StringTable.GetCachedString4619(), StringTable.GetCachedString4620(), StringTable.GetCachedString4621(), StringTable.GetCachedString4555(), StringTable.GetCachedString4515()},
            1,
            IsIncidentAnswer);

        // Free text shown only when the incident type is GetCachedString4555; AppendFireDetails
        // then uses this text in place of the type.
        AddQuestion(StringTable.GetCachedString4622(),
            null,
            2,
            d => IsIncidentAnswer(d) &&
                 GetAnswer(d, StringTable.GetCachedString4613()) == StringTable.GetCachedString4555(),
            Alarmmonitor.Form.Call.QuestionType.Freitext);

        AddQuestion(StringTable.GetCachedString4623(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString4624(), StringTable.GetCachedString4625(), StringTable.GetCachedString4515()},
            2,
            IsIncidentAnswer);

        // The next two questions appear only for the five incident types listed in
        // IsFireOrVehicleIncident.
        AddQuestion(StringTable.GetCachedString4626(),
            new() {StringTable.GetCachedString4477(), StringTable.GetCachedString4476(), StringTable.GetCachedString4478(), StringTable.GetCachedString4479(), StringTable.GetCachedString4480(), StringTable.GetCachedString4627(), StringTable.GetCachedString4515()},
            2,
            IsFireOrVehicleIncident);

        AddQuestion(StringTable.GetCachedString4628(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString310(), StringTable.GetCachedString521(), StringTable.GetCachedString522(), StringTable.GetCachedString4563(), StringTable.GetCachedString4515()},
            2,
            IsFireOrVehicleIncident);

        // Level 3. It needs a fire/vehicle incident and an answer to GetCachedString4628 among the
        // four listed values, so GetCachedString559 and GetCachedString4515 keep it hidden.
        AddQuestion(StringTable.GetCachedString4629(),
            new() {StringTable.GetCachedString4477(), StringTable.GetCachedString4476(), StringTable.GetCachedString4478(), StringTable.GetCachedString4479(), StringTable.GetCachedString4480(), StringTable.GetCachedString4627(), StringTable.GetCachedString4515()},
            3,
            d => {
                if (!IsFireOrVehicleIncident(d))
                    return false;
                string antwort = GetAnswer(d, StringTable.GetCachedString4628());
                return antwort == StringTable.GetCachedString310() ||
                       antwort == StringTable.GetCachedString521() ||
                       antwort == StringTable.GetCachedString522() ||
                       antwort == StringTable.GetCachedString4563();
            });

        // The next three questions share IsSpecialIncident, which means an incident type of
        // GetCachedString4618. AppendFireDetails reads them under the same test.
        AddQuestion(StringTable.GetCachedString4630(),
            new() {StringTable.GetCachedString4631(), StringTable.GetCachedString4632(), StringTable.GetCachedString4633(), StringTable.GetCachedString4634(), StringTable.GetCachedString4635(), StringTable.GetCachedString4515()},
            2,
            IsSpecialIncident);

        AddQuestion(StringTable.GetCachedString4636(),
            new() {StringTable.GetCachedString4637(), StringTable.GetCachedString4638(), StringTable.GetCachedString4639(), StringTable.GetCachedString814(), StringTable.GetCachedString4640(), StringTable.GetCachedString4515()},
            2,
            IsSpecialIncident);

        AddQuestion(StringTable.GetCachedString4641(),
            null,
            2,
            IsSpecialIncident,
            Alarmmonitor.Form.Call.QuestionType.Freitext);

        // Only for the incident type GetCachedString4619, matching the art check that
        // AppendFireDetails applies before summarising this answer.
        AddQuestion(StringTable.GetCachedString4642(),
            new() {StringTable.GetCachedString4643(), StringTable.GetCachedString4644(), StringTable.GetCachedString4515()},
            2,
            d => IsIncidentAnswer(d) &&
                 GetAnswer(d, StringTable.GetCachedString4613()) == StringTable.GetCachedString4619());

        // Only for incident types GetCachedString4620 or GetCachedString4621.
        AddQuestion(StringTable.GetCachedString4645(),
            new() {StringTable.GetCachedString4646(), StringTable.GetCachedString4647(), StringTable.GetCachedString4648(), StringTable.GetCachedString4515()},
            2,
            d => {
                if (!IsIncidentAnswer(d))
                    return false;
                string antwort = GetAnswer(d, StringTable.GetCachedString4613());
                return antwort == StringTable.GetCachedString4620() ||
                       antwort == StringTable.GetCachedString4621();
            });

        // This question and the next appear for every fire-branch answer, whatever the incident
        // type.
        AddQuestion(StringTable.GetCachedString4649(),
            new() {StringTable.GetCachedString559(), StringTable.GetCachedString560(), StringTable.GetCachedString4515()},
            1,
            IsIncidentAnswer);

        AddQuestion(StringTable.GetCachedString4650(),
            new() {StringTable.GetCachedString4651(), StringTable.GetCachedString4652(), StringTable.GetCachedString4653(), StringTable.GetCachedString4515()},
            1,
            IsIncidentAnswer);

        // The remaining five questions close the questionnaire for both branches, at level 0, once
        // the main branching question has any answer.
        AddQuestion(StringTable.GetCachedString4654(),
            new() {StringTable.GetCachedString712(), StringTable.GetCachedString4655(), StringTable.GetCachedString4656(), StringTable.GetCachedString4657(), StringTable.GetCachedString4658(), StringTable.GetCachedString4515()},
            0,
            HasMainAnswer);

        AddQuestion(StringTable.GetCachedString4467(),
            new() {StringTable.GetCachedString4468(), StringTable.GetCachedString4469(), StringTable.GetCachedString4470(), StringTable.GetCachedString360()},
            0,
            HasMainAnswer);

        AddQuestion(StringTable.GetCachedString4659(),
            new() {StringTable.GetCachedString560(), StringTable.GetCachedString4660(), StringTable.GetCachedString4515()},
            0,
            HasMainAnswer);

        AddQuestion(StringTable.GetCachedString4482(),
            new() {StringTable.GetCachedString4483(), StringTable.GetCachedString4484(), StringTable.GetCachedString4485(), StringTable.GetCachedString4486()},
            0,
            HasMainAnswer);

        AddQuestion(StringTable.GetCachedString4487(),
            new() {StringTable.GetCachedString4488(), StringTable.GetCachedString4489()},
            0,
            HasMainAnswer);

        // The local function declared after this return is still callable above, and it captures
        // fragen, so every call appends to the list that is returned here.
        return fragen;

        // Optional parameters give the defaults used by the short calls above: level 0, no
        // condition, and the Optionen type. Callers pass the condition as a delegate that is
        // stored, not run.
        void AddQuestion(
            string text,
            List<string>? optionen = null,
            int ebene = 0,
            System.Func<Dictionary<string, string>, bool>? bedingung = null,
            Alarmmonitor.Form.Call.QuestionType typ =
                Alarmmonitor.Form.Call.QuestionType.Optionen) {
            // Optionen is never left null: free-text questions passed null get an empty list.
            Question fr = new() {
                Text = text,
                Optionen = optionen ?? new List<string>(),
                Ebene = ebene,
                Typ = typ
            };

            // Bedingung is assigned only when a condition was given, so unconditional questions
            // keep whatever default Question itself provides.
            if (bedingung is not null)
                fr.Bedingung = bedingung;

            fragen.Add(fr);
        }
    }

    /// <summary>
    /// Builds the summary from fragments in a fixed order: location, the GetCachedString4518
    /// answer, the GetCachedString4524 details, help or fire details, then the closing questions.
    /// The fragments are joined with GetCachedString1972 and ended with GetCachedString108. Every
    /// lookup goes through GetAnswer, so unanswered questions produce the fallback string and are
    /// handled like other non-matching values.
    /// </summary>
    public static string BuildSummary(
        Dictionary<string, string> data) {
        List<string> teile = new();

        // The branching answer is read once up front; the help and fire sections below both
        // compare against it.
        string hauptAntwort = ReadAnswer(StringTable.GetCachedString4522());
        if (ReadAnswer(StringTable.GetCachedString4514()) == StringTable.GetCachedString560()) {
            string ort = ReadAnswer(StringTable.GetCachedString4516());
            // Example: if the location answer is some text X that is non-empty and not
            // GetCachedString4515, the part becomes X followed by GetCachedString4662. An empty
            // answer or GetCachedString4515 gives the fixed text GetCachedString4661 instead.
            teile.Add(
                ort.Length > 0 && ort != StringTable.GetCachedString4515() ?
                    ort + StringTable.GetCachedString4662() :
                    StringTable.GetCachedString4661());
        }

        if (ReadAnswer(StringTable.GetCachedString4518()) == StringTable.GetCachedString560())
            teile.Add(StringTable.GetCachedString4663());

        // This section is skipped when the answer is empty, GetCachedString559 or
        // GetCachedString360. The answer GetCachedString4528 takes the detail path; any other
        // answer takes the prefix path in the else branch.
        if (IsAnswerOtherThan(StringTable.GetCachedString4524(), StringTable.GetCachedString559(), StringTable.GetCachedString360())) {
            if (ReadAnswer(StringTable.GetCachedString4524()) == StringTable.GetCachedString4528()) {
                string detail = ReadAnswer(StringTable.GetCachedString4535());
                // The detail answer is wrapped between GetCachedString4665 and GetCachedString126.
                // Without a usable detail, the fixed GetCachedString4664 is used.
                teile.Add(
                    detail.Length > 0 && detail != StringTable.GetCachedString4515() ?
                        StringTable.GetCachedString4665() + detail + StringTable.GetCachedString126() :
                        StringTable.GetCachedString4664());

                if (ReadAnswer(StringTable.GetCachedString4541()) == StringTable.GetCachedString4542())
                    teile.Add(StringTable.GetCachedString4666());
            }
            else {
                // The extra answer is appended after GetCachedString4668 only when
                // IsAnswerOtherThan reports that it is non-empty and not GetCachedString360.
                // Otherwise the part is just the prefix plus the GetCachedString4524 answer.
                string zusatz = ReadAnswer(StringTable.GetCachedString4529());
                teile.Add(
                    IsAnswerOtherThan(StringTable.GetCachedString4529(), StringTable.GetCachedString360())
                        ? StringTable.GetCachedString4667() + ReadAnswer(StringTable.GetCachedString4524()) +
                          StringTable.GetCachedString4668() + zusatz
                        : StringTable.GetCachedString4667() + ReadAnswer(StringTable.GetCachedString4524()));
            }
        }

        // The local functions are passed as delegates, so the helper methods read the same data
        // dictionary without receiving it directly.
        if (hauptAntwort == StringTable.GetCachedString4523())
            AppendHelpDetails(teile, ReadAnswer, IsAnswerOtherThan);

        if (hauptAntwort == StringTable.GetCachedString785())
            AppendFireDetails(teile, ReadAnswer, IsAnswerOtherThan);

        if (IsAnswerOtherThan(StringTable.GetCachedString4654(), StringTable.GetCachedString712(), StringTable.GetCachedString4515()))
            teile.Add(StringTable.GetCachedString4669() + ReadAnswer(StringTable.GetCachedString4654()));

        // The answer is lower-cased with ToLower, which uses the current culture, before being
        // appended to the prefix.
        if (IsAnswerOtherThan(StringTable.GetCachedString4467(), StringTable.GetCachedString4468(), StringTable.GetCachedString360()))
            teile.Add(StringTable.GetCachedString4508() + ReadAnswer(StringTable.GetCachedString4467()).ToLower());

        if (ReadAnswer(StringTable.GetCachedString4659()) == StringTable.GetCachedString4660())
            teile.Add(StringTable.GetCachedString4670());

        // With no fragments, the fallback string is returned rather than just the terminator
        // GetCachedString108.
        if (teile.Count == 0)
            return StringTable.GetCachedString20();

        // Example: fragments A and B give A + GetCachedString1972 + B + GetCachedString108. A
        // single fragment A gives A + GetCachedString108.
        return string.Join(StringTable.GetCachedString1972(), teile) + StringTable.GetCachedString108();

        // Local function closing over data, so both BuildSummary and the helpers it calls read the
        // same answers.
        string ReadAnswer(string key) => GetAnswer(data, key);

        // Returns true only for a non-empty answer that matches none of the excluded values. With
        // no exclusions, any non-empty answer counts. Example: if the answer is GetCachedString559
        // and the exclusions are GetCachedString559 and GetCachedString360, the result is false.
        bool IsAnswerOtherThan(string key, params string[] ohne) {
            string antwort = ReadAnswer(key);
            if (antwort.Length == 0)
                return false;

            foreach (string wert in ohne) {
                if (antwort == wert)
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Adds the fragments for the help branch, chosen by the answer to GetCachedString4547. The
    /// else-if chain means at most one help-type block runs, and an unrecognised or missing help
    /// type adds nothing. hatAntwort is BuildSummary's IsAnswerOtherThan, so its excluded values
    /// are passed as explicit arrays.
    /// </summary>
    private static void AppendHelpDetails(
        List<string> teile,
        System.Func<string, string> antwort,
        System.Func<string, string[], bool> hatAntwort) {
        string hilfeArt = antwort.Invoke(StringTable.GetCachedString4547());

        if (hilfeArt == StringTable.GetCachedString4548()) {
            string wert = antwort.Invoke(StringTable.GetCachedString4556());
            // The answer is wrapped between GetCachedString4671 and GetCachedString126. Without a
            // usable answer, the help-type label GetCachedString4548 itself is added.
            teile.Add(
                wert.Length > 0 && wert != StringTable.GetCachedString4515() ?
                    StringTable.GetCachedString4671() + wert + StringTable.GetCachedString126() :
                    StringTable.GetCachedString4548());

            // Adds the answer with suffix GetCachedString4672 only when it is non-empty and
            // neither GetCachedString559 nor GetCachedString4515.
            if (hatAntwort.Invoke(StringTable.GetCachedString4562(), new[] {StringTable.GetCachedString559(), StringTable.GetCachedString4515()}))
                teile.Add(antwort.Invoke(StringTable.GetCachedString4562()) + StringTable.GetCachedString4672());

            if (antwort.Invoke(StringTable.GetCachedString4564()) == StringTable.GetCachedString560())
                teile.Add(StringTable.GetCachedString4673());
        }
        else if (hilfeArt == StringTable.GetCachedString4549()) {
            string wert = antwort.Invoke(StringTable.GetCachedString4565());
            // The two known answers to GetCachedString4565 each read their own level-3 question,
            // mirroring the conditions in BuildQuestions.
            if (wert == StringTable.GetCachedString4566()) {
                teile.Add(
                    hatAntwort.Invoke(StringTable.GetCachedString4576(), new[] {StringTable.GetCachedString4580()}) ?
                        StringTable.GetCachedString4675() + antwort.Invoke(StringTable.GetCachedString4576()) :
                        StringTable.GetCachedString4674());
            }
            else if (wert == StringTable.GetCachedString4567()) {
                // The level-3 answer is wrapped between GetCachedString4677 and
                // GetCachedString4678 unless it is empty, GetCachedString4575 or
                // GetCachedString4515, in which case the fixed GetCachedString4676 is used.
                teile.Add(
                    hatAntwort.Invoke(StringTable.GetCachedString4569(), new[] {StringTable.GetCachedString4575(), StringTable.GetCachedString4515()}) ?
                        StringTable.GetCachedString4677() + antwort.Invoke(StringTable.GetCachedString4569()) + StringTable.GetCachedString4678() :
                        StringTable.GetCachedString4676());
            }
            else if (wert.Length > 0)
                teile.Add(StringTable.GetCachedString4679() + wert);

            if (hatAntwort.Invoke(StringTable.GetCachedString4581(), new[] {StringTable.GetCachedString360()}))
                teile.Add(StringTable.GetCachedString4680() + antwort.Invoke(StringTable.GetCachedString4581()));

            if (antwort.Invoke(StringTable.GetCachedString4585()) == StringTable.GetCachedString560())
                teile.Add(StringTable.GetCachedString4681());
        }
        else if (hilfeArt == StringTable.GetCachedString4550()) {
            string wert = antwort.Invoke(StringTable.GetCachedString4586());
            // Whitespace-only free text counts as empty and falls back to the help-type label.
            // Otherwise the trimmed text is wrapped between GetCachedString4682 and
            // GetCachedString4683.
            teile.Add(
                string.IsNullOrWhiteSpace(wert) ?
                    StringTable.GetCachedString4550() :
                    StringTable.GetCachedString4682() + wert.Trim() + StringTable.GetCachedString4683());

            if (antwort.Invoke(StringTable.GetCachedString4587()) == StringTable.GetCachedString560())
                teile.Add(StringTable.GetCachedString4684());

            if (antwort.Invoke(StringTable.GetCachedString4588()) == StringTable.GetCachedString560())
                teile.Add(StringTable.GetCachedString4685());

            if (hatAntwort.Invoke(StringTable.GetCachedString4589(), new[] {StringTable.GetCachedString360()}))
                teile.Add(StringTable.GetCachedString4686() + antwort.Invoke(StringTable.GetCachedString4589()));
        }
        else if (hilfeArt == StringTable.GetCachedString4551()) {
            string wert = antwort.Invoke(StringTable.GetCachedString4595());
            // Unlike most checks here, this excludes GetCachedString360 rather than
            // GetCachedString4515.
            teile.Add(
                wert.Length > 0 && wert != StringTable.GetCachedString360() ?
                    StringTable.GetCachedString4688() + wert :
                    StringTable.GetCachedString4687());

            if (hatAntwort.Invoke(StringTable.GetCachedString4600(), new[] {StringTable.GetCachedString4515()}))
                teile.Add(StringTable.GetCachedString4689() + antwort.Invoke(StringTable.GetCachedString4600()));

            if (antwort.Invoke(StringTable.GetCachedString4604()) == StringTable.GetCachedString560())
                teile.Add(StringTable.GetCachedString4690());
        }
        else if (hilfeArt == StringTable.GetCachedString4552()) {
            // This help type always adds its own label first, then up to two fixed notes.
            teile.Add(StringTable.GetCachedString4552());
            // Reacts to GetCachedString559, the value that question lists second among its
            // options.
            if (antwort.Invoke(StringTable.GetCachedString4605()) == StringTable.GetCachedString559())
                teile.Add(StringTable.GetCachedString4691());

            if (antwort.Invoke(StringTable.GetCachedString4606()) == StringTable.GetCachedString560())
                teile.Add(StringTable.GetCachedString4692());
        }
        else if (hilfeArt == StringTable.GetCachedString4553()) {
            string wert = antwort.Invoke(StringTable.GetCachedString4607());
            teile.Add(
                string.IsNullOrWhiteSpace(wert) ?
                    StringTable.GetCachedString4553() :
                    StringTable.GetCachedString4693() + wert.Trim());
        }
        else if (hilfeArt == StringTable.GetCachedString4554()) {
            teile.Add(
                hatAntwort.Invoke(StringTable.GetCachedString4608(), new[] {StringTable.GetCachedString4515()}) ?
                    StringTable.GetCachedString4695() + antwort.Invoke(StringTable.GetCachedString4608()) :
                    StringTable.GetCachedString4694());
        }
        else if (hilfeArt == StringTable.GetCachedString4555()) {
            string wert = antwort.Invoke(StringTable.GetCachedString4612());
            // Only non-blank free text is added, trimmed. This branch has no fallback label.
            if (!string.IsNullOrWhiteSpace(wert))
                teile.Add(wert.Trim());
        }
    }

    /// <summary>
    /// Adds the fire-branch fragments in a fixed order. Unlike AppendHelpDetails, most checks here
    /// run independently rather than as an else-if chain, so several fragments can be added. The
    /// incident type art is read once and decides the free-text and special-incident parts.
    /// </summary>
    private static void AppendFireDetails(
        List<string> teile,
        System.Func<string, string> antwort,
        System.Func<string, string[], bool> hatAntwort) {
        string art = antwort.Invoke(StringTable.GetCachedString4613());
        string freitext = antwort.Invoke(StringTable.GetCachedString4622());
        // For incident type GetCachedString4555, the trimmed free text follows prefix
        // GetCachedString4696, or GetCachedString4697 stands alone if the text is blank. Any other
        // non-empty type is added with the same prefix, and an empty type adds nothing.
        if (art == StringTable.GetCachedString4555()) {
            teile.Add(string.IsNullOrWhiteSpace(freitext)
                ? StringTable.GetCachedString4697() :
                StringTable.GetCachedString4696() + freitext.Trim());
        }
        else if (art.Length > 0)
            teile.Add(StringTable.GetCachedString4696() + art);

        if (antwort.Invoke(StringTable.GetCachedString4623()) == StringTable.GetCachedString4625())
            teile.Add(StringTable.GetCachedString4698());

        if (hatAntwort.Invoke(StringTable.GetCachedString4626(), new[] {StringTable.GetCachedString4515()}))
            teile.Add(StringTable.GetCachedString4699() + antwort.Invoke(StringTable.GetCachedString4626()));

        // Nested check. If the answer to GetCachedString4628 is usable, it is combined via
        // GetCachedString4701 with the level-3 answer when that is also usable; otherwise it just
        // gets the suffix GetCachedString4700.
        if (hatAntwort.Invoke(StringTable.GetCachedString4628(), new[] {StringTable.GetCachedString559(), StringTable.GetCachedString4515()}))
            teile.Add(
                hatAntwort.Invoke(StringTable.GetCachedString4629(), new[] {StringTable.GetCachedString4515()})
                    ? antwort.Invoke(StringTable.GetCachedString4628()) + StringTable.GetCachedString4701() +
                      antwort.Invoke(StringTable.GetCachedString4629())
                    : antwort.Invoke(StringTable.GetCachedString4628()) + StringTable.GetCachedString4700());

        // Same test as IsSpecialIncident's type check, so these fragments come only from the
        // questions shown for that incident type.
        if (art == StringTable.GetCachedString4618())
        {
            if (hatAntwort.Invoke(StringTable.GetCachedString4630(), new[] {StringTable.GetCachedString4515()}))
                teile.Add(StringTable.GetCachedString4702() + antwort.Invoke(StringTable.GetCachedString4630()));

            if (hatAntwort.Invoke(StringTable.GetCachedString4636(), new[] {StringTable.GetCachedString4515()}))
                teile.Add(StringTable.GetCachedString4703() + antwort.Invoke(StringTable.GetCachedString4636()));

            // The raw answer is tested for whitespace, then read again and trimmed before being
            // appended after GetCachedString4704.
            if (!string.IsNullOrWhiteSpace(antwort.Invoke(StringTable.GetCachedString4641())))
                teile.Add(StringTable.GetCachedString4704() + antwort.Invoke(StringTable.GetCachedString4641()).Trim());
        }

        if (art == StringTable.GetCachedString4619() && hatAntwort.Invoke(StringTable.GetCachedString4642(), new[] {StringTable.GetCachedString4515()}))
            teile.Add(StringTable.GetCachedString4705() + antwort.Invoke(StringTable.GetCachedString4642()));

        // No incident-type check here, whereas the question itself is only shown for types
        // GetCachedString4620 and GetCachedString4621.
        if (hatAntwort.Invoke(StringTable.GetCachedString4645(), new[] {StringTable.GetCachedString4515()}))
            teile.Add(StringTable.GetCachedString4706() + antwort.Invoke(StringTable.GetCachedString4645()));

        if (antwort.Invoke(StringTable.GetCachedString4649()) == StringTable.GetCachedString560())
            teile.Add(StringTable.GetCachedString4707());

        // The answer is appended on its own, with no prefix, whenever it is non-empty and not
        // GetCachedString4515.
        if (hatAntwort.Invoke(StringTable.GetCachedString4650(), new[] {StringTable.GetCachedString4515()}))
            teile.Add(antwort.Invoke(StringTable.GetCachedString4650()));
    }

    // Hilfsmethoden für die Bedingungsfunktionen
    private static bool HasMainAnswer(Dictionary<string, string> data) =>
        GetAnswer(data, StringTable.GetCachedString4522()).Length > 0;

    /// <summary>
    /// Tests only the GetCachedString4524 answer, without checking which main branch was chosen.
    /// </summary>
    private static bool IsSpecificHelpType(Dictionary<string, string> data) =>
        GetAnswer(data, StringTable.GetCachedString4524()) == StringTable.GetCachedString4528();

    /// <summary>
    /// True only in the help branch once GetCachedString4524 has a non-empty answer. Any value
    /// counts, GetCachedString559 included.
    /// </summary>
    private static bool HasMainAndHelpType(Dictionary<string, string> data) =>
        GetAnswer(data, StringTable.GetCachedString4522()) == StringTable.GetCachedString4523() &&
        GetAnswer(data, StringTable.GetCachedString4524()).Length > 0;

    /// <summary>
    /// Example: if the main answer is GetCachedString4523, GetCachedString4524 is answered, and the
    /// help type equals the given wert, the result is true; if the help type differs or either
    /// earlier answer is missing, it is false.
    /// </summary>
    private static bool IsFollowUpAnswer(Dictionary<string, string> data, string wert)
        => HasMainAndHelpType(data) && GetAnswer(data, StringTable.GetCachedString4547()) == wert;

    /// <summary>
    /// Fire-branch gate: the main branching answer must equal GetCachedString785.
    /// </summary>
    private static bool IsIncidentAnswer(Dictionary<string, string> data) =>
        GetAnswer(data, StringTable.GetCachedString4522()) == StringTable.GetCachedString785();

    /// <summary>
    /// True only in the fire branch and only for the five listed incident types. Any other type,
    /// including GetCachedString4618, gives false.
    /// </summary>
    private static bool IsFireOrVehicleIncident(Dictionary<string, string> data)
    {
        if (!IsIncidentAnswer(data))
            return false;

        string art = GetAnswer(data, StringTable.GetCachedString4613());
        return art == StringTable.GetCachedString4614() ||
               art == StringTable.GetCachedString4615() ||
               art == StringTable.GetCachedString4616() ||
               art == StringTable.GetCachedString4617() ||
               art == StringTable.GetCachedString4477();
    }

    /// <summary>
    /// Fire branch with incident type GetCachedString4618. It gates the three special-incident
    /// questions, which AppendFireDetails summarises under the same type test.
    /// </summary>
    private static bool IsSpecialIncident(Dictionary<string, string> data) =>
        IsIncidentAnswer(data) &&
        GetAnswer(data, StringTable.GetCachedString4613()) == StringTable.GetCachedString4618();
}
