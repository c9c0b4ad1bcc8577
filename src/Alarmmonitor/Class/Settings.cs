/*
 * Keeps the program's configuration in static fields, reads them from the XML file at
 * Core.SettingsPath and writes them back. LoadXML walks the file one section at a time, each in
 * its own try block, so a value that fails to parse stops only the rest of its section. On the way
 * in, paths pass through Paths.Resolve and passwords through SecretStore.Unprotect. A load that
 * gets past the file read ends by calling SaveXML, which builds a whole new document from the
 * fields, applies Paths.ToStored and SecretStore.Protect, and writes it through a temporary file
 * with retries. Loads and writes share one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Xml.Linq;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Security;

namespace Alarmmonitor.Class
{
    /// <summary>
    /// All members are static, so one set of values is shared by the whole process, and any reader
    /// sees the last load or assignment. The attribute marks the class as Windows-only for the
    /// platform compatibility analyzer, which warns callers built for other platforms.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class Settings
    {
        /// <summary>
        /// LoadXML clears and refills this same list instance instead of assigning a new one, so
        /// code holding a reference to it sees the reloaded items. SaveXML writes the items in list
        /// order.
        /// </summary>
        public static List<AlarmSequenceItem> AlarmSequence = new();

        /// <summary>
        /// Stays empty until a load. For text settings in general, an element that exists but is
        /// empty loads as an empty string; only a missing element takes the default.
        /// </summary>
        public static string ComPortPager = string.Empty;
        public static string ComPortUsbRelais = string.Empty;
        /// <summary>
        /// Stored in the file as one string split on '|' with empty segments dropped, so
        /// "COM3||COM4" loads as two ports. The four Motorola lists below are read from their own
        /// elements, and their lengths are not checked against this list's length when loaded.
        /// </summary>
        public static List<string> ComPortsMotorola = new();
        public static string PagerName = string.Empty;
        /// <summary>
        /// Initialised to true, so a file that cannot be read is rewritten with this flag set.
        /// </summary>
        public static bool PagerViaServer = true;
        /// <summary>
        /// One flag per entry of its '|'-separated element. An entry equal to
        /// Strings.Settings_val_One is true and any other text is false. SaveXML writes
        /// Settings_val_One or Settings_val_Zero back, so the flags survive a round trip.
        /// </summary>
        public static List<bool> MotorolaDataOnly = new();
        /// <summary>
        /// Split without dropping empty segments, so "A||C" gives three names with an empty middle
        /// one. A missing or empty element gives a list holding one empty string, not an empty
        /// list.
        /// </summary>
        public static List<string> MotorolaNames = new();
        /// <summary>
        /// Read the same way as MotorolaNames, keeping empty segments. SaveXML replaces null with
        /// empty and strips Core.Separator2 from each pin before joining with it.
        /// </summary>
        public static List<string> MotorolaRcPins = new();
        /// <summary>
        /// Read like MotorolaDataOnly: empty segments are dropped, and only entries equal to
        /// Strings.Settings_val_One count as true.
        /// </summary>
        public static List<bool> MotorolaRcLocked = new();
        public static string DefaultSendDevice = string.Empty;
        public static bool SendFallbackToOtherDevice;
        public static bool UseUsbRelais;
        public static bool UseWeatherData;
        public static string PathWeatherData = string.Empty;
        public static string NameWeatherData = string.Empty;
        public static bool WeatherDataDayMarker;
        public static bool WeatherDataFaultyDayMarker;
        public static bool UseWeatherDataNetwork;
        public static bool WeatherReportActive;
        /// <summary>
        /// Initialised to 60. After a load it holds whatever its element parsed to;
        /// Strings.Settings_int_Default60 is used when the element is missing.
        /// </summary>
        public static int WeatherReportMinutes = 60;
        public static bool WeatherFaultIsFaulty;
        /// <summary>
        /// Holds DateTime.MinValue until set. It is written with the
        /// Strings.Settings_dtfmt_RoundTrip format and read back with the invariant culture and
        /// DateTimeStyles.RoundtripKind. Text that does not parse gives DateTime.MinValue again.
        /// </summary>
        public static DateTime WeatherFaultLastDetected;
        /// <summary>
        /// Not bounded on load or save; a missing element loads as the zero constant.
        /// </summary>
        public static int WeatherFaultCounter;
        public static string InfoScreenText1 = string.Empty;
        public static string InfoScreenText2 = string.Empty;
        public static string InfoScreenPicturePath = string.Empty;
        public static int ChangeScreenTime;
        public static bool FullScreenMode;
        public static bool AutomaticControlChange;
        public static bool SkipScreen;
        public static bool UseProgressBar;
        /// <summary>
        /// Initialised to 1; the file value is parsed with int.Parse and not range-checked.
        /// </summary>
        public static int AlarmViewIndex = 1;
        public static bool AlarmViewFullscreen = true;
        public static string WeatherWarningsLocation = string.Empty;
        public static int PrintTime;
        public static int SizeSubscriber;
        public static int ResetAlarmTimeInMinutes;
        public static bool UseTelegram;
        public static bool UseDIVERA;
        public static bool UsePrinter;
        public static bool UseSpeech;
        public static bool UsePegelData;
        public static bool UseLog;
        public static bool ShowOnlyAuthorisedSenders;
        public static bool SendAvailabilityToDIVERA;
        public static bool UseAlarmEmail;
        public static bool UseBrivoZa;
        public static bool BrivoZaLiveAlarm = true;
        /// <summary>
        /// Kept as the raw text of its element; LoadXML does no parsing or range check on it.
        /// </summary>
        public static string LogMode = Strings.Settings_val_Zero;
        public static bool UseNetworkForPegel;
        public static bool UseNetworkForAlarm;
        public static bool RemoveReceiverAfterSend;
        public static bool RemoveTextAfterSend;
        public static bool ShowMonitorGroupInList;
        public static int ContactNameFormat;
        /// <summary>
        /// Stays 0 until a load. It is read and written with the invariant culture, so a value
        /// saved as "1.25" loads the same on a machine whose culture uses a decimal comma.
        /// </summary>
        public static decimal FontSizeFactor;
        public static bool SearchUpdate;
        public static bool MapLayerCallsVisible;
        public static bool MapLayerAlarmsVisible;
        public static bool MapLayerResourcesVisible;
        /// <summary>
        /// Null until loaded. SaveXML writes Strings.Settings_tileServer_OSM while it is still
        /// null, the same text LoadXML uses for a missing element.
        /// </summary>
        public static string MapTileType;
        public static int MapMaxDataAgeMinutes;
        public static bool MapShowLabels;
        public static bool AllAllowedToSendStatus;
        /// <summary>
        /// Null until loaded. A null value is written as an empty element, which the next load
        /// returns as an empty string rather than as the Strings.Settings_val_Zero default.
        /// </summary>
        public static string LastUpdateVersion;
        /// <summary>
        /// SaveXML hands the DateTime to XElement, which formats it in XML-schema form. LoadXML
        /// reads it back with DateTime.TryParse in the current culture, and text that does not
        /// parse gives the time of the load.
        /// </summary>
        public static DateTime LastUpdateCheck;
        public static int SizeSubscriberAvailability;
        /// <summary>
        /// Handled like FontSizeFactor: 0 until a load, and the invariant culture is used both
        /// ways.
        /// </summary>
        public static decimal PegelSizeFactor;
        public static string PhonerLitePath;
        public static bool UseInternalSip;
        public static bool SipIntercomOnly;
        public static string SipServer = string.Empty;
        public static string SipUser = string.Empty;
        /// <summary>
        /// Held as plain text in memory; only the copy in the file goes through SecretStore. It
        /// uses Unprotect on load and Protect on save, both keyed by the SipPassword element name.
        /// </summary>
        public static string SipPassword = string.Empty;
        public static bool SipHdAudio = true;
        /// <summary>
        /// An empty or whitespace-only value makes SipAuthName fall back to SipUser. A non-empty
        /// value is trimmed there, while SipUser is returned as stored.
        /// </summary>
        public static string SipAuthUser = string.Empty;
        public static string SipDisplayName = string.Empty;
        public static string SipAudioIn = string.Empty;
        public static string SipAudioOut = string.Empty;
        public static bool SipUseMixer = true;
        public static bool SipEchoCancel = true;
        public static bool SipHandsFree = true;
        public static bool SipAnonymous;
        public static string SipOriginUrl = string.Empty;
        public static bool SipRecordCalls;
        public static string SipRecordPath = string.Empty;
        public static bool AutostartPhone;
        public static string LocationPhone = string.Empty;
        public static string SizePhone = string.Empty;
        public static string EmergencyEyeApiToken;
        public static string EmergencyEyeApiUser;
        /// <summary>
        /// Serves as the fallback in EmergencyEyeBase when the configured base is blank, and as the
        /// load default when its element is missing.
        /// </summary>
        public const string DefaultEmergencyEyeBaseUrl = "https://command.emergencyeye.de";
        /// <summary>
        /// The file can set this to any text. Read it through EmergencyEyeBase, which trims it,
        /// applies the fallback and removes trailing slashes.
        /// </summary>
        public static string EmergencyEyeBaseUrl = DefaultEmergencyEyeBaseUrl;
        public static int SpeechDelay;
        public static int SpeechRepeat;
        public static int SpeechBreakTime;
        public static bool CalloutResponse;
        public static int CalloutSeverity;
        public static string SwStatusValue;
        public static string SwStatusText;
        public static bool SwAutoGroupQuery;
        public static bool SwRemoveOnTalk;
        public static string SendLayout;
        public static bool SendConfirmation;
        public static bool SendUserResponse;
        public static bool SendTriggerMonitor;
        public static string IcsURL;
        public static string TicketUsername;
        /// <summary>
        /// Has no initialiser, so it is null until a load. SaveXML therefore passes TicketPassword
        /// ?? string.Empty to SecretStore.Protect; the other passwords start as empty strings.
        /// </summary>
        public static string TicketPassword;
        public static int CalloutCo;
        public static int CalloutId1;
        public static int CalloutId2;
        public static int SdsId1;
        public static int SdsId2;
        public static bool UseBrivoZaMessageSync;
        public static string BrivoZaAccessKey = string.Empty;
        /// <summary>
        /// Loaded from and saved to the element named by Strings.Settings_elem_BrivoZaSubsystems,
        /// so the field name and the element name differ. SaveXML joins the ids with
        /// Core.Separator2.
        /// </summary>
        public static List<int> BrivoZaMessageUnits = new();
        public static bool SyncContactsWithBrivoZa;
        public static string BrivoZaAlarmTitle = Core.DefaultBrivoZaAlarmTitle;
        public static bool SendBrivoZa;
        public static bool BrivoZaSendGesamtalarm = true;
        public static string BrivoZaOrgGssi = string.Empty;
        public static string BrivoZaOrgSubgroup = string.Empty;
        public static bool ShowAllAlarms;
        public static bool ShowAllSubs;
        public static string ShowAlarmSubAdress = string.Empty;
        /// <summary>
        /// Stored as text. When the element is missing, LoadXML uses the name of
        /// FullAlarmData.AlarmShowOption.KEIN_TIMER as the value.
        /// </summary>
        public static string TimeShowAlarm = Strings.Settings_val_One;
        public static bool UseFireboardAlarm;
        public static string FireboardAlarmAuthKey = string.Empty;
        public static bool UseFireboardStatus;
        public static string FireboardStatusAuthKey = string.Empty;
        public static bool UseFireboardPos;
        public static bool UseDeAlarm;
        public static bool UseDeAlarmOverNetwork;
        public static bool UseDeAlarmUseAlarms;
        public static bool UseDeAlarmUseResponse;
        public static bool UseDeAlarmSendResponseToInterface;
        public static string DeAlarmUsername = string.Empty;
        public static string DeAlarmPassword = string.Empty;
        public static string DeAlarmAuthKey = string.Empty;
        public static string DeAlarmUsernameAdmin = string.Empty;
        public static string DeAlarmPasswordAdmin = string.Empty;
        public static bool UseServerClient;
        public static string ServerIp = string.Empty;
        /// <summary>
        /// 0 until loaded, with Strings.Settings_val_Zero as the load default. LoadXML applies no
        /// range check here, unlike ApiPort.
        /// </summary>
        public static int Port;
        public static bool Server;
        public static bool Client;
        /// <summary>
        /// Initialised to 1440 minutes, that is 24 hours. The file value is parsed with int.Parse
        /// and is not bounded.
        /// </summary>
        public static int ClientResyncMaxAgeMinutes = 1440;
        public static bool WireguardManaged = true;
        public static string WireguardConfig = string.Empty;
        public static string TetraControlURL = string.Empty;
        public static string License = string.Empty;
        /// <summary>
        /// Unprotected into plain text on load and protected again on every save, under the
        /// SettingsPassword element name.
        /// </summary>
        public static string SettingsPassword = string.Empty;
        public static string SendMessagePassword = string.Empty;
        public static string LicenseNetwork = string.Empty;
        public static int SimulationLastSeverity;
        public static bool SimulationUseStatus;
        public static bool SimulationUseHousealarm;
        public static bool SimulateResponse;
        /// <summary>
        /// Nullable, but LoadXML always assigns it: the parsed date, or DateTime.Now when parsing
        /// fails. A null is written as an empty element, which then fails to parse and becomes the
        /// time of the next load.
        /// </summary>
        public static DateTime? SimulationVorplanungDatum;
        public static string SimulationLastAlarmText = string.Empty;
        public static string SimulationAlarmedUnits = string.Empty;
        public static bool UseWebServerAlarmData;
        public static string WebServerAlarmDataPath = string.Empty;
        public static bool ApiNetworkAccess = true;
        /// <summary>
        /// Initialised to 8086. LoadXML also falls back to 8086 whenever the stored text is not an
        /// integer from 1 to 65535.
        /// </summary>
        public static int ApiPort = 8086;
        /// <summary>
        /// Read and written as doubles. LoadXML parses them with the invariant culture, and
        /// XElement writes them in XML-schema form with a decimal point, so the stored text does
        /// not depend on the machine culture.
        /// </summary>
        public static double RouteHomeLat;
        public static double RouteHomeLon;
        /// <summary>
        /// Initialised to 14; loaded with int.Parse and no range check.
        /// </summary>
        public static int RouteHomeZoom = 14;
        public static bool UseFlorix;
        public static string FlorixUsername = string.Empty;
        public static string FlorixPassword = string.Empty;
        public static string FlorixId = string.Empty;
        public static string FlorixZertifikatPassword = string.Empty;
        public static bool AutostartHouseControl;
        public static bool AutostartWeatherData;
        public static bool AutostartPegel;
        public static bool AutostartSend;
        public static bool AutostartCall;
        public static bool AutostartTicker;
        public static bool AutostartSiren;
        public static bool AutostartRadio;
        public static bool AutostartSprechwunsch;
        public static bool AutostartStatusTableau;
        public static bool AutostartMap;
        public static bool AutostartCells;
        public static bool AutostartDeviceStatus;
        public static bool AutostartAlarmverwaltung;
        /// <summary>
        /// Each Location field is kept as the raw text of its element. LoadXML neither parses nor
        /// validates them, so their format is set by the code that assigns them.
        /// </summary>
        public static string LocationMonitor = string.Empty;
        public static string LocationOverview = string.Empty;
        public static string LocationHouseControl = string.Empty;
        public static string LocationSend = string.Empty;
        public static string LocationPegel = string.Empty;
        public static string LocationWeather = string.Empty;
        public static string LocationCall = string.Empty;
        public static string LocationTicker = string.Empty;
        public static string LocationSiren = string.Empty;
        public static string LocationRadio = string.Empty;
        public static string LocationSprechwunsch = string.Empty;
        public static string LocationStatusTableau = string.Empty;
        public static string LocationMap = string.Empty;
        public static string LocationCells = string.Empty;
        public static string LocationDeviceStatus = string.Empty;
        public static string LocationAlarmverwaltung = string.Empty;
        /// <summary>
        /// The Size fields are stored and loaded as raw text in the same way as the Location
        /// fields.
        /// </summary>
        public static string SizeMonitor = string.Empty;
        public static string SizeOverview = string.Empty;
        public static string SizeHouseControl = string.Empty;
        public static string SizeSend = string.Empty;
        public static string SizePegel = string.Empty;
        public static string SizeWeather = string.Empty;
        public static string SizeCall = string.Empty;
        public static string SizeTicker = string.Empty;
        public static string SizeSiren = string.Empty;
        public static string SizeRadio = string.Empty;
        public static string SizeSprechwunsch = string.Empty;
        public static string SizeStatusTableau = string.Empty;
        public static string SizeMap = string.Empty;
        public static string SizeCells = string.Empty;
        public static string SizeDeviceStatus = string.Empty;
        public static string SizeAlarmverwaltung = string.Empty;
        /// <summary>
        /// Split positions are raw text like the window positions; empty until loaded.
        /// </summary>
        public static string CallColumnSplit = string.Empty;
        public static string CallRowSplit = string.Empty;
        public static string CallRightRowSplit = string.Empty;
        public static bool UseAudioSds;
        /// <summary>
        /// Null until loaded. Like every audio path, it goes through Paths.Resolve on load and
        /// Paths.ToStored on save.
        /// </summary>
        public static string AudioSdsPath;
        public static bool UseAudioCallout;
        public static string AudioCalloutPath;
        public static bool UseAudioCalloutUPDATE;
        public static string AudioCalloutPathUPDATE;
        public static bool UseAudioStatus;
        public static string AudioStatusPath;
        public static bool UseAudioEmergency;
        public static string AudioEmergencyPath;
        public static bool UseAudioFail;
        public static string AudioFailPath;
        public static bool UseAudioDate;
        public static string AudioDatePath;
        /// <summary>
        /// AudioDateTime, AudioAlarmDelay and AudioAlarmBreak load with a zero default, and
        /// AudioAlarmRepeat with Strings.Settings_val_One. All four are parsed with int.Parse and
        /// not bounded.
        /// </summary>
        public static int AudioDateTime;
        public static int AudioAlarmDelay;
        public static int AudioAlarmRepeat;
        public static int AudioAlarmBreak;
        public static bool UseAudioSW;
        public static string AudioSWPath;
        public static bool UseAudioRing;
        public static string AudioRingPath;
        public static string AudioHoldMusicPath = string.Empty;
        public static string PiperPath = string.Empty;
        public static string PiperModelPath = string.Empty;
        public static string PhoneFavorites = string.Empty;
        public static string EmailFrom = string.Empty;
        public static string EmailDisplayName = string.Empty;
        public static string EmailSmtpServer = string.Empty;
        /// <summary>
        /// Initialised to 587; a missing element loads Strings.Settings_int_Default587.
        /// </summary>
        public static int EmailPort = 587;
        public static string EmailUsername = string.Empty;
        public static string EmailPassword = string.Empty;
        public static bool CallNetworkEnabled;
        /// <summary>
        /// Initialised to 60 seconds; a missing element loads Strings.Settings_int_Default60.
        /// </summary>
        public static int CallNetworkGraceSeconds = 60;
        public static bool CallServerSuggestions;
        public static bool CallLocalMonitorAlarm;
        public static bool CallKachelansicht;
        public static string EinsatzmittelColumnSplit = string.Empty;
        public static string EinsatzmittelRowSplit = string.Empty;
        public static string CallBearbeiter = string.Empty;
        public static bool CallBearbeiterAnmeldung = true;
        public static bool UseWege2Alarming;
        public static string Wege2AlarmingBaseUrl = string.Empty;
        public static string Wege2RouteApiKey = string.Empty;
        public static Wege2RouteProvider Wege2RouteProvider;
        public static string MtsQueryPerson = "SPRECHWUNSCH?";
        public static string PrintDocument = string.Empty;

        // Dateien und Ordner unter data/
        public const string dataDir = "data";
        /// <summary>
        /// FilePath and Verzeichnise are compile-time copies of dataDir, so all three name the same
        /// relative folder.
        /// </summary>
        public const string FilePath = dataDir;
        public const string Verzeichnise = dataDir;
        /// <summary>
        /// These constants hold only file names, without the data folder.
        /// </summary>
        public const string DbFileName = "Settings.xml";
        public const string filenameUser = "Subscriber.json";
        public const string DomainSettingsFileName = "DomainSettings.json";
        /// <summary>
        /// Built once at type initialisation with Path.Combine. They stay relative, so they resolve
        /// against the process working folder at the time of use, not against the executable's
        /// folder.
        /// </summary>
        public static readonly string HouseControlConfigPath = Path.Combine(dataDir, "HouseControl.csv");
        public static readonly string SignaturePath = Path.Combine(dataDir, "Signatur.txt");
        public static readonly string Pfad_Alarm_Icons = Path.Combine(dataDir, "Icons");
        /// <summary>
        /// Unlike the icon folder above, this is a bare relative name that is not placed under
        /// dataDir.
        /// </summary>
        public const string Pfad_Status_Icons = "Status";
        /// <summary>
        /// File extension including its dot.
        /// </summary>
        public const string icon_Endung = ".png";
        /// <summary>
        /// Captured once when the class is first used, so a later change of the machine name is not
        /// seen by this process.
        /// </summary>
        public static readonly string machine = Environment.MachineName;

        /// <summary>
        /// Nested holder for fallback values. SDS_StatusOut is a settable static field, not a
        /// constant, so it can be changed at run time, and SaveXML does not write it.
        /// </summary>
        public static class Default
        {
            /// <summary>Status eines Fahrzeugs, das ausgerueckt ist.</summary>
            public static string SDS_StatusOut = "3";
        }

        /// <summary>Benutzername fuer den SIP-Proxy-Auth; Fallback auf <see cref="SipUser"/>.</summary>
        public static string SipAuthName() =>
            string.IsNullOrWhiteSpace(SipAuthUser) ? SipUser : SipAuthUser.Trim();

        /// <summary>
        /// Returns the EmergencyEye base address ready for a path to be appended: trimmed, never
        /// empty and without trailing slashes.
        /// </summary>
        public static string EmergencyEyeBase()
        {
            // A null field is treated as empty so that Trim cannot throw.
            string b = (EmergencyEyeBaseUrl ?? string.Empty).Trim();
            // A blank or whitespace-only value falls back to DefaultEmergencyEyeBaseUrl.
            if (b.Length == 0) b = DefaultEmergencyEyeBaseUrl;
            // TrimEnd removes every trailing slash, so a value ending in two slashes loses both.
            // Slashes inside the address are left alone.
            return b.TrimEnd('/');
        }

        /// <summary>
        /// One lock covers reading and writing the file, so within this process a load never
        /// overlaps a save and two saves never share the temp file at once. Monitor locks are
        /// re-entrant, which lets LoadXMLLocked call SaveXML on the same thread while it already
        /// holds the lock.
        /// </summary>
        private static readonly object settingsLock = new();
        private const string SettingsPath = "data/Settings.xml";

        /// <summary>
        /// Public entry point; holds settingsLock for the whole parse and the save that ends it.
        /// </summary>
        public static void LoadXML() { lock (settingsLock) { LoadXMLLocked(); } }

        /// <summary>
        /// Runs only with settingsLock held. Fields are assigned one by one as each value parses,
        /// so until this returns, the fields are partly old and partly new.
        /// </summary>
        private static void LoadXMLLocked()
        {
            // Catches only what the sections below do not: a failed file read, unparsable XML, a
            // missing root, or an exception from the closing SaveXML.
            try
            {
                // Loads the whole file into memory. A missing file throws FileNotFoundException
                // and malformed XML throws XmlException; the outer catch handles both.
                XDocument xml = XDocument.Load(Core.SettingsPath);
                // The root element's name is not checked, so sections are looked up under whatever
                // root the file has.
                XElement root = xml.Root ?? throw new InvalidDataException(Strings.Settings_msg_RootMissing);

                // Pager / Alarmierung
                try
                {
                    // Every section follows the same pattern: find or create its element, read
                    // each child with a default for a missing child, then parse. An exception from
                    // any parse ends the section there. Fields assigned before it keep their new
                    // values, later fields keep their previous values, and the catch logs the
                    // message with the section's element name.
                    XElement pager = XmlGetOrCreate(root, Strings.Settings_elem_Pager);
                    ComPortPager = XmlGetValueOrDefault(pager, Strings.Settings_elem_ComPortPager, string.Empty);
                    PagerName = XmlGetValueOrDefault(pager, Strings.Settings_elem_PagerName, string.Empty);
                    // An element that is present but empty returns the empty string rather than
                    // the default. bool.Parse("") throws, so an empty element here skips the rest
                    // of this section.
                    PagerViaServer = bool.Parse(XmlGetValueOrDefault(pager, Strings.Settings_elem_PagerViaServer, Strings.Settings_bool_True));
                    ComPortUsbRelais = XmlGetValueOrDefault(pager, Strings.Settings_elem_ComPortUsbRelais, Strings.Settings_val_Empty);
                    UseUsbRelais = bool.Parse(XmlGetValueOrDefault(pager, Strings.Settings_elem_UseUsbRelais, Strings.Settings_bool_False));
                    // A missing element is treated as empty, giving an empty list.
                    ComPortsMotorola = (pager.Element(Strings.Settings_elem_ComPortsMotorola)?.Value ?? string.Empty)
                        .Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
                    // Backward-compat: file may not have this element yet → defaults.
                    string dataOnlyCsv = pager.Element(Strings.Settings_elem_MotorolaDataOnly)?.Value;
                    // Empty segments are dropped here. A value with two entries and an empty one
                    // between them yields two flags, while the names list, read with empty
                    // segments kept, would have three entries.
                    MotorolaDataOnly = (dataOnlyCsv ?? string.Empty)
                        .Split('|', StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s == Strings.Settings_val_One).ToList();
                    string namesCsv = pager.Element(Strings.Settings_elem_MotorolaNames)?.Value;
                    // StringSplitOptions.None keeps empty segments, so blank names keep their
                    // positions in the list.
                    MotorolaNames = (namesCsv ?? string.Empty)
                        .Split('|', StringSplitOptions.None).ToList();
                    string rcPinsCsv = pager.Element(Strings.Settings_elem_MotorolaRcPins)?.Value;
                    // Kept with empty segments like MotorolaNames, so an empty pin keeps its slot.
                    MotorolaRcPins = (rcPinsCsv ?? string.Empty)
                        .Split('|', StringSplitOptions.None).ToList();
                    DefaultSendDevice = XmlGetValueOrDefault(pager, Strings.Settings_elem_DefaultSendDevice, string.Empty);
                    SendFallbackToOtherDevice = bool.Parse(XmlGetValueOrDefault(pager, Strings.Settings_elem_SendFallback, Strings.Settings_bool_False));
                    string rcLockedCsv = pager.Element(Strings.Settings_elem_MotorolaRcLocked)?.Value;
                    MotorolaRcLocked = (rcLockedCsv ?? string.Empty)
                        .Split('|', StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s == Strings.Settings_val_One).ToList();
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_Pager, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }

                // Wetterdaten
                try
                {
                    // Weather section. A missing child is added with its default and the default
                    // is used, so a file written before an element existed still loads.
                    XElement wd = XmlGetOrCreate(root, Strings.Settings_elem_WeatherData);
                    UseWeatherData = bool.Parse(XmlGetValueOrDefault(wd, Strings.Settings_elem_UseWeatherData, Strings.Settings_bool_False));
                    WeatherDataDayMarker = bool.Parse(XmlGetValueOrDefault(wd, Strings.Settings_elem_WeatherDataDayMarker, Strings.Settings_bool_False));
                    WeatherDataFaultyDayMarker = bool.Parse(XmlGetValueOrDefault(wd, Strings.Settings_elem_WeatherDataFaultyDayMarker, Strings.Settings_bool_False));
                    UseWeatherDataNetwork = bool.Parse(XmlGetValueOrDefault(wd, Strings.Settings_elem_UseWeatherDataNetwork, Strings.Settings_bool_False));
                    // Stored paths go through Paths.Resolve on load and Paths.ToStored on save. A
                    // new path setting needs both calls to round-trip the way the others do.
                    PathWeatherData = Paths.Resolve(XmlGetValueOrDefault(wd, Strings.Settings_elem_PathWeatherData, Strings.Settings_val_Empty));
                    NameWeatherData = XmlGetValueOrDefault(wd, Strings.Settings_elem_NameWeatherData, Strings.Settings_val_Empty);
                    WeatherReportActive = bool.Parse(XmlGetValueOrDefault(wd, Strings.Settings_elem_WeatherReportActive, Strings.Settings_bool_False));
                    // int.Parse uses the current culture and throws on empty, non-numeric or
                    // out-of-range text, such as "60min" or "3000000000". Either one ends the
                    // weather section here.
                    WeatherReportMinutes = int.Parse(XmlGetValueOrDefault(wd, Strings.Settings_elem_WeatherReportMinutes, Strings.Settings_int_Default60));
                    WeatherFaultIsFaulty = bool.Parse(XmlGetValueOrDefault(wd, Strings.Settings_elem_WeatherFaultIsFaulty, Strings.Settings_bool_False));
                    // TryParse never throws here: unparsable text gives DateTime.MinValue instead
                    // of skipping the rest of the section.
                    WeatherFaultLastDetected = DateTime.TryParse(
                        XmlGetValueOrDefault(wd, Strings.Settings_elem_WeatherFaultLastDetect, DateTime.MinValue.ToString(Strings.Settings_dtfmt_RoundTrip)),
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var wfLastDet) ? wfLastDet : DateTime.MinValue;
                    WeatherFaultCounter = int.Parse(XmlGetValueOrDefault(wd, Strings.Settings_elem_WeatherFaultCounter, Strings.Settings_val_Zero));
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_WeatherData, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }

                // Bildschirm / Alarmansicht
                try
                {
                    // Screen section. The numbers use int.Parse, so a blank ChangeScreenTime
                    // element ends the section before the flags after it are read.
                    XElement sc = XmlGetOrCreate(root, Strings.Settings_elem_Screen);
                    InfoScreenText1 = XmlGetValueOrDefault(sc, Strings.Settings_elem_InfoScreenText1, Strings.Settings_val_Empty);
                    InfoScreenText2 = XmlGetValueOrDefault(sc, Strings.Settings_elem_InfoScreenText2, Strings.Settings_val_Empty);
                    InfoScreenPicturePath = Paths.Resolve(XmlGetValueOrDefault(sc, Strings.Settings_elem_InfoScreenPicturePath, Strings.Settings_val_Empty));
                    ChangeScreenTime = int.Parse(XmlGetValueOrDefault(sc, Strings.Settings_elem_ChangeScreenTime, Strings.Settings_int_Default0));
                    FullScreenMode = bool.Parse(XmlGetValueOrDefault(sc, Strings.Settings_elem_FullScreenMode, Strings.Settings_bool_False));
                    AutomaticControlChange = bool.Parse(XmlGetValueOrDefault(sc, Strings.Settings_elem_AutomaticControlChange, Strings.Settings_bool_False));
                    SkipScreen = bool.Parse(XmlGetValueOrDefault(sc, Strings.Settings_elem_SkipScreen, Strings.Settings_bool_False));
                    UseProgressBar = bool.Parse(XmlGetValueOrDefault(sc, Strings.Settings_elem_UseProgressBar, Strings.Settings_bool_False));
                    AlarmViewIndex = int.Parse(XmlGetValueOrDefault(sc, Strings.Settings_elem_AlarmViewIndex, Strings.Settings_val_One));
                    AlarmViewFullscreen = bool.Parse(XmlGetValueOrDefault(sc, Strings.Settings_elem_AlarmViewFullscreen, Strings.Settings_bool_True));
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_Screen, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }

                // Allgemein (Telegram, DIVERA, Drucker, Pegel, Log)
                try
                {
                    // The largest section. One bad value here, such as an empty UseTelegram
                    // element, leaves every later field in this block at its value from before the
                    // load, including the SIP and BrivoZa settings.
                    XElement al = XmlGetOrCreate(root, Strings.Settings_elem_Allgemein);
                    WeatherWarningsLocation = XmlGetValueOrDefault(al, Strings.Settings_elem_WeatherWarningsLocation, Strings.Settings_val_Empty);
                    PrintTime = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_PrintTime, Strings.Settings_val_Zero));
                    SizeSubscriber = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SizeSubscriber, Strings.Settings_int_Default15));
                    ResetAlarmTimeInMinutes = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_ResetAlarmTime, Strings.Settings_int_Default60));
                    UseTelegram = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UseTelegram, Strings.Settings_bool_False));
                    UseDIVERA = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UseDIVERA, Strings.Settings_bool_False));
                    UsePrinter = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UsePrinter, Strings.Settings_bool_False));
                    UseSpeech = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UseSpeech, Strings.Settings_bool_False));
                    UsePegelData = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UsePegelData, Strings.Settings_bool_False));
                    UseLog = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UseLog, Strings.Settings_bool_True));
                    ShowOnlyAuthorisedSenders = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_ShowOnlyAuthorisedSenders, Strings.Settings_bool_True));
                    SendAvailabilityToDIVERA = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SendAvailabilityToDIVERA, Strings.Settings_bool_True));
                    UseAlarmEmail = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UseAlarmEmail, Strings.Settings_bool_False));
                    UseBrivoZa = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UseBrivoZa, Strings.Settings_bool_False));
                    BrivoZaLiveAlarm = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_BrivoZaLiveAlarm, Strings.Settings_bool_True));
                    LogMode = XmlGetValueOrDefault(al, Strings.Settings_elem_LogMode, Strings.Settings_val_Zero);
                    UseNetworkForPegel = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UseNetworkForPegel, Strings.Settings_bool_False));
                    UseNetworkForAlarm = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UseNetworkForAlarm, Strings.Settings_bool_False));
                    RemoveReceiverAfterSend = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_RemoveReceiverAfterSend, Strings.Settings_bool_False));
                    RemoveTextAfterSend = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_RemoveTextAfterSend, Strings.Settings_bool_False));
                    ShowMonitorGroupInList = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_ShowMonitorGroupInList, Strings.Settings_bool_False));
                    // Parsed with the invariant culture. Most other integers in this file use the
                    // current culture, which makes no difference for plain digits.
                    ContactNameFormat = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_ContactNameFormat, Strings.Settings_val_Zero), CultureInfo.InvariantCulture);
                    // The invariant culture matches the invariant ToString in SaveXML, so a
                    // decimal written on one machine parses the same on another.
                    FontSizeFactor = decimal.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_FontSizeFactor, Strings.Settings_decimal_Default100), CultureInfo.InvariantCulture);
                    SearchUpdate = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SearchUpdate, Strings.Settings_bool_False));
                    MapLayerCallsVisible = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_MapLayerCallsVisible, Strings.Settings_bool_True));
                    MapLayerAlarmsVisible = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_MapLayerAlarmsVisible, Strings.Settings_bool_True));
                    MapLayerResourcesVisible = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_MapLayerResourcesVisible, Strings.Settings_bool_False));
                    MapTileType = XmlGetValueOrDefault(al, Strings.Settings_elem_MapTileType, Strings.Settings_tileServer_OSM);
                    MapMaxDataAgeMinutes = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_MapMaxDataAgeMinutes, Strings.Settings_int_Default180));
                    MapShowLabels = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_MapShowLabels, Strings.Settings_bool_True));
                    AllAllowedToSendStatus = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_AllAllowedToSendStatus, Strings.Settings_bool_False));
                    LastUpdateVersion = XmlGetValueOrDefault(al, Strings.Settings_elem_LastUpdateVersion, Strings.Settings_val_Zero);
                    // Unlike WeatherFaultLastDetected, this read uses the current culture and no
                    // RoundtripKind. A failed parse gives DateTime.Now rather than throwing.
                    LastUpdateCheck = DateTime.TryParse(XmlGetValueOrDefault(al, Strings.Settings_elem_LastUpdateCheck, DateTime.Now.ToString(Strings.Settings_dtfmt_RoundTrip)), out var luc) ? luc : DateTime.Now;
                    SizeSubscriberAvailability = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SizeSubscriberAvailability, Strings.Settings_int_Default14));
                    PegelSizeFactor = decimal.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_PegelSizeFactor, Strings.Settings_decimal_Default100), CultureInfo.InvariantCulture);
                    PhonerLitePath = Paths.Resolve(XmlGetValueOrDefault(al, Strings.Settings_elem_PhonerLitePath, Strings.Settings_val_Empty));
                    UseInternalSip = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UseInternalSip, Strings.Settings_bool_False));
                    SipIntercomOnly = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SipIntercomOnly, Strings.Settings_bool_False));
                    SipHdAudio = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SipHdAudio, Strings.Settings_bool_True));
                    PhoneFavorites = XmlGetValueOrDefault(al, Strings.Settings_elem_PhoneFavorites, Strings.Settings_val_Empty);
                    SipServer = XmlGetValueOrDefault(al, Strings.Settings_elem_SipServer, Strings.Settings_val_Empty);
                    SipUser = XmlGetValueOrDefault(al, Strings.Settings_elem_SipUser, Strings.Settings_val_Empty);
                    SipAuthUser = XmlGetValueOrDefault(al, Strings.Settings_elem_SipAuthUser, Strings.Settings_val_Empty);
                    // SaveXML passes the same element name to SecretStore.Protect, so the Protect
                    // and Unprotect pair for this password uses matching names.
                    SipPassword = SecretStore.Unprotect(XmlGetValueOrDefault(al, Strings.Settings_elem_SipPassword, Strings.Settings_val_Empty), Strings.Settings_elem_SipPassword);
                    SipDisplayName = XmlGetValueOrDefault(al, Strings.Settings_elem_SipDisplayName, Strings.Settings_val_Empty);
                    SipAudioIn = XmlGetValueOrDefault(al, Strings.Settings_elem_SipAudioIn, Strings.Settings_val_Empty);
                    SipAudioOut = XmlGetValueOrDefault(al, Strings.Settings_elem_SipAudioOut, Strings.Settings_val_Empty);
                    SipUseMixer = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SipUseMixer, Strings.Settings_bool_True));
                    SipEchoCancel = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SipEchoCancel, Strings.Settings_bool_True));
                    SipHandsFree = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SipHandsFree, Strings.Settings_bool_True));
                    SipAnonymous = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SipAnonymous, Strings.Settings_bool_False));
                    SipOriginUrl = XmlGetValueOrDefault(al, Strings.Settings_elem_SipOriginUrl, Strings.Settings_val_Empty);
                    SipRecordCalls = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SipRecordCalls, Strings.Settings_bool_False));
                    SipRecordPath = Paths.Resolve(XmlGetValueOrDefault(al, Strings.Settings_elem_SipRecordPath, Strings.Settings_val_Empty));
                    AutostartPhone = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_AutostartPhone, Strings.Settings_bool_False));
                    EmergencyEyeApiToken = XmlGetValueOrDefault(al, Strings.Settings_elem_EmergencyEyeApiToken, Strings.Settings_val_Empty);
                    EmergencyEyeApiUser = XmlGetValueOrDefault(al, Strings.Settings_elem_EmergencyEyeApiUser, Strings.Settings_val_Empty);
                    // A missing element loads the default constant. An empty element stays empty
                    // here and is only replaced by the default when read through EmergencyEyeBase.
                    EmergencyEyeBaseUrl = XmlGetValueOrDefault(al, Strings.Settings_elem_EmergencyEyeBaseUrl, DefaultEmergencyEyeBaseUrl);
                    SpeechBreakTime = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SpeechBreakTime, Strings.Settings_val_Zero));
                    SpeechDelay = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SpeechDelay, Strings.Settings_val_One));
                    SpeechRepeat = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SpeechRepeat, Strings.Settings_val_Zero));
                    CalloutResponse = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_CalloutResponse, Strings.Settings_bool_False));
                    CalloutSeverity = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_CalloutSeverity, Strings.Settings_val_Zero));
                    SwStatusValue = XmlGetValueOrDefault(al, Strings.Settings_elem_SwStatusValue, Strings.Settings_val_Empty);
                    SwStatusText = XmlGetValueOrDefault(al, Strings.Settings_elem_SwStatusText, Strings.Settings_val_Empty);
                    // Read and written under the element constant Settings_elem_SwAutoGroupQery,
                    // so the file keeps that spelling while the field is named SwAutoGroupQuery.
                    SwAutoGroupQuery = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SwAutoGroupQery, Strings.Settings_bool_False));
                    SwRemoveOnTalk = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SwRemoveOnTalk, Strings.Settings_bool_False));
                    SendLayout = XmlGetValueOrDefault(al, Strings.Settings_elem_SendLayout, Strings.Settings_val_Empty);
                    SendConfirmation = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SendConfirmation, Strings.Settings_bool_False));
                    SendUserResponse = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SendUserResponse, Strings.Settings_bool_False));
                    SendTriggerMonitor = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SendTriggerMonitor, Strings.Settings_bool_False));
                    IcsURL = XmlGetValueOrDefault(al, Strings.Settings_elem_IcsURL, Strings.Settings_val_Empty);
                    TicketUsername = XmlGetValueOrDefault(al, Strings.Settings_elem_TicketUsername, Strings.Settings_val_Empty);
                    // Unprotected under its own element name. On save, TicketPassword is guarded
                    // against null before Protect.
                    TicketPassword = SecretStore.Unprotect(XmlGetValueOrDefault(al, Strings.Settings_elem_TicketPassword, Strings.Settings_val_Empty), Strings.Settings_elem_TicketPassword);
                    CalloutCo = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_CalloutCo, Strings.Settings_val_Zero));
                    CalloutId1 = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_CalloutId1, Strings.Settings_val_Zero));
                    CalloutId2 = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_CalloutId2, Strings.Settings_val_Zero));
                    SdsId1 = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SdsId1, Strings.Settings_val_Zero));
                    SdsId2 = int.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SdsId2, Strings.Settings_val_Zero));
                    BrivoZaAccessKey = XmlGetValueOrDefault(al, Strings.Settings_elem_BrivoZaAccessKey, Strings.Settings_val_Empty);
                    UseBrivoZaMessageSync = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_UseBrivoZaMessageSync, Strings.Settings_bool_False));
                    // Each '|'-separated segment is trimmed and parsed. Text that is not an
                    // integer becomes 0, and the Where drops 0 and negatives; for example, "12| x
                    // |-3|7" gives [12, 7]. The ?? fallback applies only if the method returns
                    // null.
                    BrivoZaMessageUnits = (XmlGetValueOrDefault(al, Strings.Settings_elem_BrivoZaSubsystems, Strings.Settings_val_Empty) ?? Strings.Settings_val_Empty)
                        .Split('|', StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => int.TryParse(s.Trim(), out var id) ? id : 0).Where(id => id > 0).ToList();
                    SyncContactsWithBrivoZa = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SyncContactsWithBrivoZa, Strings.Settings_bool_False));
                    // A missing entry takes Core.DefaultBrivoZaAlarmTitle, the same value as
                    // the field initialiser.
                    BrivoZaAlarmTitle = XmlGetValueOrDefault(al, Strings.Settings_elem_BrivoZaAlarmTitle, Core.DefaultBrivoZaAlarmTitle);
                    SendBrivoZa = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_SendBrivoZa, Strings.Settings_bool_False));
                    BrivoZaSendGesamtalarm = bool.Parse(XmlGetValueOrDefault(al, Strings.Settings_elem_BrivoZaSendGesamtalarm, Strings.Settings_bool_True));
                    BrivoZaOrgGssi = XmlGetValueOrDefault(al, Strings.Settings_elem_BrivoZaOrgGssi, Strings.Settings_val_Empty);
                    BrivoZaOrgSubgroup = XmlGetValueOrDefault(al, Strings.Settings_elem_BrivoZaOrgSubgroup, Strings.Settings_val_Empty);
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_Allgemein, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }

                // Alarmanzeige
                try
                {
                    // Alarm display section. Only ShowAllAlarms and ShowAllSubs are parsed, so
                    // only they can end it early.
                    XElement alAnzeige = XmlGetOrCreate(root, Strings.Settings_elem_AlarmDisplay);
                    ShowAlarmSubAdress = XmlGetValueOrDefault(alAnzeige, Strings.Settings_elem_ShowAlarmSubAdress, Strings.Settings_val_Empty);
                    ShowAllAlarms = bool.Parse(XmlGetValueOrDefault(alAnzeige, Strings.Settings_elem_ShowAllAlarms, Strings.Settings_bool_False));
                    ShowAllSubs = bool.Parse(XmlGetValueOrDefault(alAnzeige, Strings.Settings_elem_ShowAllSubs, Strings.Settings_bool_False));
                    TimeShowAlarm = XmlGetValueOrDefault(alAnzeige, Strings.Settings_elem_TimeShowAlarmning, FullAlarmData.AlarmShowOption.KEIN_TIMER.ToString());
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_AlarmDisplay, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }
                try
                {
                    // Fireboard section. Both keys are read as raw text before the flags, so a bad
                    // flag value still leaves both keys loaded.
                    XElement fb = XmlGetOrCreate(root, Strings.Settings_elem_Fireboard);
                    FireboardAlarmAuthKey = XmlGetValueOrDefault(fb, Strings.Settings_elem_FireboardAlarmAuthKey, Strings.Settings_val_Empty);
                    FireboardStatusAuthKey = XmlGetValueOrDefault(fb, Strings.Settings_elem_FireboardStatusAuthKey, Strings.Settings_val_Empty);
                    UseFireboardAlarm = bool.Parse(XmlGetValueOrDefault(fb, Strings.Settings_elem_UseFireboardAlarm, Strings.Settings_bool_False));
                    UseFireboardStatus = bool.Parse(XmlGetValueOrDefault(fb, Strings.Settings_elem_UseFireboardStatus, Strings.Settings_bool_False));
                    UseFireboardPos = bool.Parse(XmlGetValueOrDefault(fb, Strings.Settings_elem_UseFireboardPos, Strings.Settings_bool_False));
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_Fireboard, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }
                try
                {
                    // A section with a single text value; nothing here parses.
                    XElement tc = XmlGetOrCreate(root, Strings.Settings_elem_TetraControl);
                    TetraControlURL = XmlGetValueOrDefault(tc, Strings.Settings_elem_TetraControlURL, Strings.Settings_val_Empty);
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_TetraControl, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }
                try
                {
                    // License section. License falls back to Strings.Settings_val_Unknown when its
                    // element is missing.
                    XElement lic = XmlGetOrCreate(root, Strings.Settings_elem_License);
                    License = XmlGetValueOrDefault(lic, Strings.Settings_elem_LicenseKey, Strings.Settings_val_Unknown);
                    // Unprotect runs after the license key is read. If it throws, License stays
                    // loaded and LicenseNetwork keeps its earlier value.
                    SettingsPassword = SecretStore.Unprotect(XmlGetValueOrDefault(lic, Strings.Settings_elem_SettingsPassword, Strings.Settings_val_Empty), Strings.Settings_elem_SettingsPassword);
                    LicenseNetwork = XmlGetValueOrDefault(lic, Strings.Settings_elem_LicenseNetwork, Strings.Settings_val_Empty);
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_License, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }
                try
                {
                    // DE alarm section. Both passwords are unprotected on load and protected again
                    // by SaveXML under their element names.
                    XElement de = XmlGetOrCreate(root, Strings.Settings_elem_DEAlarm);
                    UseDeAlarm = bool.Parse(XmlGetValueOrDefault(de, Strings.Settings_elem_UseDeAlarm, Strings.Settings_bool_False));
                    DeAlarmUsername = XmlGetValueOrDefault(de, Strings.Settings_elem_DeAlarmUsername, Strings.Settings_val_Empty);
                    DeAlarmPassword = SecretStore.Unprotect(XmlGetValueOrDefault(de, Strings.Settings_elem_DeAlarmPassword, Strings.Settings_val_Empty), Strings.Settings_elem_DeAlarmPassword);
                    DeAlarmAuthKey = XmlGetValueOrDefault(de, Strings.Settings_elem_DeAlarmAuthKey, Strings.Settings_val_Empty);
                    DeAlarmUsernameAdmin = XmlGetValueOrDefault(de, Strings.Settings_elem_DeAlarmUsernameAdmin, Strings.Settings_val_Empty);
                    DeAlarmPasswordAdmin = SecretStore.Unprotect(XmlGetValueOrDefault(de, Strings.Settings_elem_DeAlarmPasswordAdmin, Strings.Settings_val_Empty), Strings.Settings_elem_DeAlarmPasswordAdmin);
                    UseDeAlarmOverNetwork = bool.Parse(XmlGetValueOrDefault(de, Strings.Settings_elem_UseDeAlarmOverNetwork, Strings.Settings_bool_False));
                    UseDeAlarmUseAlarms = bool.Parse(XmlGetValueOrDefault(de, Strings.Settings_elem_UseDeAlarmUseAlarms, Strings.Settings_bool_False));
                    UseDeAlarmUseResponse = bool.Parse(XmlGetValueOrDefault(de, Strings.Settings_elem_UseDeAlarmUseResponse, Strings.Settings_bool_False));
                    UseDeAlarmSendResponseToInterface = bool.Parse(XmlGetValueOrDefault(de, Strings.Settings_elem_UseDeAlarmSendResponseToInterface, Strings.Settings_bool_False));
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_DEAlarm, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }

                // Client/Server
                try
                {
                    // Client/server section. Strings.Settings_elem_Server names both this section
                    // and its Server flag, so the flag is the element of that name inside the
                    // section, not the section itself.
                    XElement cs = XmlGetOrCreate(root, Strings.Settings_elem_Server);
                    UseServerClient = bool.Parse(XmlGetValueOrDefault(cs, Strings.Settings_elem_UseServerClient, Strings.Settings_bool_False));
                    // A missing element defaults to Strings.Settings_val_Localhost rather than an
                    // empty string.
                    ServerIp = XmlGetValueOrDefault(cs, Strings.Settings_elem_ServerIp, Strings.Settings_val_Localhost);
                    Port = int.Parse(XmlGetValueOrDefault(cs, Strings.Settings_elem_Port, Strings.Settings_val_Zero));
                    Server = bool.Parse(XmlGetValueOrDefault(cs, Strings.Settings_elem_Server, Strings.Settings_bool_False));
                    Client = bool.Parse(XmlGetValueOrDefault(cs, Strings.Settings_elem_Client, Strings.Settings_bool_False));
                    ClientResyncMaxAgeMinutes = int.Parse(XmlGetValueOrDefault(cs, Strings.Settings_elem_ClientResyncMaxAgeMinutes, Strings.Settings_int_Default1440));
                    WireguardManaged = bool.Parse(XmlGetValueOrDefault(cs, Strings.Settings_elem_WireguardManaged, Strings.Settings_bool_True));
                    WireguardConfig = XmlGetValueOrDefault(cs, Strings.Settings_elem_WireguardConfig, Strings.Settings_val_Empty);
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_Server, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }

                // Simulation
                try
                {
                    // Simulation values live in the section named by
                    // Strings.Settings_elem_Switches.
                    XElement sf = XmlGetOrCreate(root, Strings.Settings_elem_Switches);
                    SimulationLastAlarmText = XmlGetValueOrDefault(sf, Strings.Settings_elem_SimulationLastAlarmText, Strings.Settings_val_Empty);
                    // A missing element loads Strings.Settings_defaultUnits, not an empty string.
                    SimulationAlarmedUnits = XmlGetValueOrDefault(sf, Strings.Settings_elem_SimulationAlarmedUnits, Strings.Settings_defaultUnits);
                    SimulationLastSeverity = int.Parse(XmlGetValueOrDefault(sf, Strings.Settings_elem_SimulationLastSeverity, Strings.Settings_val_Zero));
                    SimulationUseStatus = bool.Parse(XmlGetValueOrDefault(sf, Strings.Settings_elem_SimulationUseStatus, Strings.Settings_bool_False));
                    SimulationUseHousealarm = bool.Parse(XmlGetValueOrDefault(sf, Strings.Settings_elem_SimulationUseHouseAlarm, Strings.Settings_bool_False));
                    SimulateResponse = bool.Parse(XmlGetValueOrDefault(sf, Strings.Settings_elem_SimulateResponse, Strings.Settings_bool_False));
                    // The missing-element default is the current time. As with the other TryParse
                    // reads, a bad value gives DateTime.Now instead of ending the section.
                    SimulationVorplanungDatum = DateTime.TryParse(XmlGetValueOrDefault(sf, Strings.Settings_elem_SimulationVorplanungDatum, DateTime.Now.ToString(Strings.Settings_dtfmt_RoundTrip)), out var sv) ? sv : DateTime.Now;
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_Switches, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }
                try
                {
                    // Web server section. ApiPort is read with TryParse and a range check, so
                    // unlike the other integers it cannot end this section.
                    XElement wad = XmlGetOrCreate(root, Strings.Settings_elem_WebServerAlarmData);
                    UseWebServerAlarmData = bool.Parse(XmlGetValueOrDefault(wad, Strings.Settings_elem_UseWebServerAlarmData, Strings.Settings_bool_False));
                    WebServerAlarmDataPath = Paths.Resolve(XmlGetValueOrDefault(wad, Strings.Settings_elem_WebServerAlarmDataPath, Strings.Settings_val_Empty));
                    ApiNetworkAccess = bool.Parse(XmlGetValueOrDefault(wad, Strings.Settings_elem_ApiNetworkAccess, Strings.Settings_bool_True));
                    // Any text that is not an integer, or lies outside 1 to 65535, gives 8086:
                    // "0", "70000" and "abc" all load as 8086, while "8443" loads as 8443.
                    ApiPort = int.TryParse(XmlGetValueOrDefault(wad, Strings.Settings_elem_ApiPort, Strings.Settings_int_DefaultApiPort), out int apiPortVal) && apiPortVal is > 0 and < 65536 ? apiPortVal : 8086;
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_WebServerAlarmData, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }
                try
                {
                    // Home position for routing; latitude and longitude are parsed with the
                    // invariant culture.
                    XElement rh = XmlGetOrCreate(root, Strings.Settings_elem_RouteHome);
                    RouteHomeLat = double.Parse(XmlGetValueOrDefault(rh, Strings.Settings_elem_RouteHomeLat, Strings.Settings_routeHome_DefaultLat), CultureInfo.InvariantCulture);
                    RouteHomeLon = double.Parse(XmlGetValueOrDefault(rh, Strings.Settings_elem_RouteHomeLon, Strings.Settings_routeHome_DefaultLat), CultureInfo.InvariantCulture);
                    // Zoom uses int.Parse in the current culture. A fractional value such as
                    // "14.5" throws, and the zoom keeps its previous value.
                    RouteHomeZoom = int.Parse(XmlGetValueOrDefault(rh, Strings.Settings_elem_RouteHomeZoom, Strings.Settings_int_Default14));
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_RouteHome, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }
                try
                {
                    // Florix section: two protected values, each unprotected here and protected by
                    // SaveXML under its own element name.
                    XElement fx = XmlGetOrCreate(root, Strings.Settings_elem_Florix);
                    UseFlorix = bool.Parse(XmlGetValueOrDefault(fx, Strings.Settings_elem_UseFlorix, Strings.Settings_bool_False));
                    FlorixUsername = XmlGetValueOrDefault(fx, Strings.Settings_elem_FlorixUsername, Strings.Settings_val_Empty);
                    FlorixPassword = SecretStore.Unprotect(XmlGetValueOrDefault(fx, Strings.Settings_elem_FlorixPassword, Strings.Settings_val_Empty), Strings.Settings_elem_FlorixPassword);
                    FlorixId = XmlGetValueOrDefault(fx, Strings.Settings_elem_FlorixId, Strings.Settings_val_Empty);
                    FlorixZertifikatPassword = SecretStore.Unprotect(XmlGetValueOrDefault(fx, Strings.Settings_elem_FlorixZertifikatPassword, Strings.Settings_val_Empty), Strings.Settings_elem_FlorixZertifikatPassword);
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_Florix, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }
                try
                {
                    // Autostart flags. One bad value stops the flags after it, which keep their
                    // earlier values.
                    XElement au = XmlGetOrCreate(root, Strings.Settings_elem_Autostart);
                    AutostartHouseControl = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartHouseControl, Strings.Settings_bool_False));
                    AutostartWeatherData = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartWeatherData, Strings.Settings_bool_False));
                    AutostartPegel = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartPegel, Strings.Settings_bool_False));
                    AutostartSend = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartSend, Strings.Settings_bool_False));
                    AutostartCall = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartCall, Strings.Settings_bool_False));
                    AutostartTicker = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartTicker, Strings.Settings_bool_False));
                    AutostartSiren = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartSiren, Strings.Settings_bool_False));
                    AutostartRadio = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartRadio, Strings.Settings_bool_False));
                    AutostartSprechwunsch = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartSprechwunsch, Strings.Settings_bool_False));
                    // Uses the overload that takes a second, older element name. The new element
                    // is read if present, otherwise the old one, otherwise the default.
                    AutostartStatusTableau = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartStatusTableau, Strings.Settings_elem_StatusTableau, Strings.Settings_bool_False));
                    AutostartMap = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartMap, Strings.Settings_bool_False));
                    AutostartCells = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartCells, Strings.Settings_bool_False));
                    AutostartDeviceStatus = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartDeviceStatus, Strings.Settings_bool_False));
                    AutostartAlarmverwaltung = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AutostartAlarmverwaltung, Strings.Settings_bool_False));
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_Autostart, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }
                try
                {
                    // Window positions and sizes. Nothing in this section parses its values, so
                    // they load as stored.
                    XElement pos = XmlGetOrCreate(root, Strings.Settings_elem_WindowPositions);
                    LocationMonitor = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationMonitor, Strings.Settings_val_Empty);
                    LocationOverview = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationOverview, Strings.Settings_val_Empty);
                    LocationHouseControl = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationHouseControl, Strings.Settings_val_Empty);
                    LocationSend = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationSend, Strings.Settings_val_Empty);
                    LocationPegel = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationPegel, Strings.Settings_val_Empty);
                    LocationPhone = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationPhone, Strings.Settings_val_Empty);
                    SizePhone = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizePhone, Strings.Settings_val_Empty);
                    LocationWeather = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationWeather, Strings.Settings_val_Empty);
                    LocationCall = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationCall, Strings.Settings_val_Empty);
                    LocationTicker = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationTicker, Strings.Settings_val_Empty);
                    LocationSiren = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationSiren, Strings.Settings_val_Empty);
                    LocationRadio = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationRadio, Strings.Settings_val_Empty);
                    LocationSprechwunsch = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationSprechwunsch, Strings.Settings_val_Empty);
                    // Falls back to the older element name when the new one is absent, as
                    // AutostartStatusTableau does.
                    LocationStatusTableau = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationStatusTableau, Strings.Settings_elem_LocationSTableau, Strings.Settings_val_Empty);
                    LocationMap = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationMap, Strings.Settings_val_Empty);
                    LocationCells = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationCells, Strings.Settings_val_Empty);
                    LocationDeviceStatus = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationDeviceStatus, Strings.Settings_val_Empty);
                    LocationAlarmverwaltung = XmlGetValueOrDefault(pos, Strings.Settings_elem_LocationAlarmverwaltung, Strings.Settings_val_Empty);
                    SizeMonitor = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeMonitor, Strings.Settings_val_Empty);
                    SizeOverview = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeOverview, Strings.Settings_val_Empty);
                    SizeHouseControl = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeHouseControl, Strings.Settings_val_Empty);
                    SizeSend = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeSend, Strings.Settings_val_Empty);
                    SizePegel = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizePegel, Strings.Settings_val_Empty);
                    SizeWeather = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeWeather, Strings.Settings_val_Empty);
                    SizeCall = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeCall, Strings.Settings_val_Empty);
                    SizeTicker = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeTicker, Strings.Settings_val_Empty);
                    SizeSiren = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeSiren, Strings.Settings_val_Empty);
                    SizeRadio = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeRadio, Strings.Settings_val_Empty);
                    SizeSprechwunsch = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeSprechwunsch, Strings.Settings_val_Empty);
                    // Uses the same fallback to an older element name as LocationStatusTableau.
                    SizeStatusTableau = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeStatusTableau, Strings.Settings_elem_SizeSTableau, Strings.Settings_val_Empty);
                    SizeMap = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeMap, Strings.Settings_val_Empty);
                    SizeCells = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeCells, Strings.Settings_val_Empty);
                    SizeDeviceStatus = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeDeviceStatus, Strings.Settings_val_Empty);
                    SizeAlarmverwaltung = XmlGetValueOrDefault(pos, Strings.Settings_elem_SizeAlarmverwaltung, Strings.Settings_val_Empty);
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_WindowPositions, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }
                try
                {
                    // Split positions are kept as text; nothing here parses them.
                    XElement cp = XmlGetOrCreate(root, Strings.Settings_elem_CallPanel);
                    CallColumnSplit = XmlGetValueOrDefault(cp, Strings.Settings_elem_CallColumnSplit, Strings.Settings_val_Empty);
                    CallRowSplit = XmlGetValueOrDefault(cp, Strings.Settings_elem_CallRowSplit, Strings.Settings_val_Empty);
                    CallRightRowSplit = XmlGetValueOrDefault(cp, Strings.Settings_elem_CallRightRowSplit, Strings.Settings_val_Empty);
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_CallPanel, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }
                try
                {
                    // Audio section. Each path is resolved on load, and the integers use
                    // int.Parse. An empty AudioDateTime element therefore stops the section before
                    // the timing values, the SW and ring settings and the Piper paths.
                    XElement au = XmlGetOrCreate(root, Strings.Settings_elem_AudioSettings);
                    UseAudioSds = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_UseAudioSDS, Strings.Settings_bool_False));
                    AudioSdsPath = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioSDSPath, Strings.Settings_val_Empty));
                    UseAudioCallout = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_UseAudioCallout, Strings.Settings_bool_False));
                    AudioCalloutPath = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioCalloutPath, Strings.Settings_val_Empty));
                    UseAudioCalloutUPDATE = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_UseAudioCalloutUPDATE, Strings.Settings_bool_False));
                    AudioCalloutPathUPDATE = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioCalloutPathUPDATE, Strings.Settings_val_Empty));
                    UseAudioStatus = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_UseAudioStatus, Strings.Settings_bool_False));
                    AudioStatusPath = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioStatusPath, Strings.Settings_val_Empty));
                    UseAudioEmergency = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_UseAudioEmergency, Strings.Settings_bool_False));
                    AudioEmergencyPath = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioEmergencyPath, Strings.Settings_val_Empty));
                    UseAudioFail = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_UseAudioFail, Strings.Settings_bool_False));
                    AudioFailPath = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioFailPath, Strings.Settings_val_Empty));
                    UseAudioDate = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_UseAudioDate, Strings.Settings_bool_False));
                    AudioDatePath = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioDatePath, Strings.Settings_val_Empty));
                    AudioDateTime = int.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioDateTime, Strings.Settings_val_Zero));
                    AudioAlarmBreak = int.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioAlarmBreak, Strings.Settings_val_Zero));
                    AudioAlarmDelay = int.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioAlarmDelay, Strings.Settings_val_Zero));
                    // The repeat count defaults to the one-value constant when missing; the three
                    // timing values read just before it default to zero.
                    AudioAlarmRepeat = int.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioAlarmRepeat, Strings.Settings_val_One));
                    UseAudioSW = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_UseAudioSW, Strings.Settings_bool_False));
                    AudioSWPath = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioSWPath, Strings.Settings_val_Empty));
                    UseAudioRing = bool.Parse(XmlGetValueOrDefault(au, Strings.Settings_elem_UseAudioRing, Strings.Settings_bool_False));
                    AudioRingPath = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioRingPath, Strings.Settings_val_Empty));
                    AudioHoldMusicPath = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_AudioHoldMusicPath, Strings.Settings_val_Empty));
                    PiperPath = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_PiperPath, Strings.Settings_val_Empty));
                    PiperModelPath = Paths.Resolve(XmlGetValueOrDefault(au, Strings.Settings_elem_PiperModelPath, Strings.Settings_val_Empty));
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_AudioSettings, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }

                // AlarmSequence
                try
                {
                    // Alarm sequence: one Item element per entry, each with Order, Source, Active,
                    // WaitFor and WaitSeconds children.
                    XElement alarmSequence = XmlGetOrCreate(root, Strings.Settings_elem_AlarmSequence);
                    // Cleared first so that a reload replaces the entries instead of appending to
                    // them. If an item below fails, the items added before it stay in the list and
                    // Normalize is not run.
                    AlarmSequence.Clear();
                    // Within an item, a missing Order or WaitSeconds counts as the zero constant
                    // and a missing Active as the true constant. Source must be a
                    // FullAlarmData.AlarmSource member name or a number; a missing Source or any
                    // other text makes Enum.Parse throw and ends the section. WaitFor uses
                    // TryParse, so an empty or unknown value becomes null.
                    foreach (XElement item in alarmSequence.Elements(Strings.Settings_elem_Item))
                        AlarmSequence.Add(new AlarmSequenceItem
                        {
                            Order = int.Parse(item.Element(Strings.Settings_elem_Order)?.Value ?? Strings.Settings_val_Zero),
                            Source = Enum.Parse<FullAlarmData.AlarmSource>(item.Element(Strings.Settings_elem_Source)?.Value ?? Strings.Settings_val_Empty),
                            Active = bool.Parse(item.Element(Strings.Settings_elem_Active)?.Value ?? Strings.Settings_bool_True),
                            WaitFor = Enum.TryParse<FullAlarmData.AlarmSource>(item.Element(Strings.Settings_elem_WaitFor)?.Value, out var wf) ? wf : null,
                            WaitSeconds = int.Parse(item.Element(Strings.Settings_elem_WaitSeconds)?.Value ?? Strings.Settings_val_Zero)
                        });
                    // The count is taken before Normalize so that a change in size can be
                    // reported.
                    int loadedCount = AlarmSequence.Count;
                    // Normalize works on the list in place; only its effect on Count is checked
                    // here.
                    AlarmSequenceItem.Normalize(AlarmSequence);
                    // A shorter list after Normalize logs both counts, for example 5 read and 4
                    // kept. SaveXML then writes the normalised list.
                    if (loadedCount != AlarmSequence.Count)
                        Log.AddLine($"AlarmSequence hatte {loadedCount} Eintraege - {AlarmSequence.Count} eindeutige wurden uebernommen.",
                            Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_AlarmSequence, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260);
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_AlarmSequence, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }

                // E-Mail
                try
                {
                    // E-mail section; the password is unprotected last, after the port has been
                    // parsed.
                    XElement email = XmlGetOrCreate(root, Strings.Settings_elem_Email);
                    EmailFrom = XmlGetValueOrDefault(email, Strings.Settings_elem_EmailFrom, Strings.Settings_val_Empty);
                    EmailDisplayName = XmlGetValueOrDefault(email, Strings.Settings_elem_EmailDisplayName, Strings.Settings_val_Empty);
                    EmailSmtpServer = XmlGetValueOrDefault(email, Strings.Settings_elem_EmailSmtpServer, Strings.Settings_val_Empty);
                    // A missing element loads Strings.Settings_int_Default587. An empty element
                    // throws and leaves the username and password unread.
                    EmailPort = int.Parse(XmlGetValueOrDefault(email, Strings.Settings_elem_EmailPort, Strings.Settings_int_Default587));
                    EmailUsername = XmlGetValueOrDefault(email, Strings.Settings_elem_EmailUsername, Strings.Settings_val_Empty);
                    EmailPassword = SecretStore.Unprotect(XmlGetValueOrDefault(email, Strings.Settings_elem_EmailPassword, Strings.Settings_val_Empty), Strings.Settings_elem_EmailPassword);
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_Email, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }

                // Anrufpanel
                try
                {
                    // Call overview section. CallBearbeiter is raw text; the other values are
                    // parsed.
                    XElement co = XmlGetOrCreate(root, Strings.Settings_elem_CallOverview);
                    CallNetworkEnabled = bool.Parse(XmlGetValueOrDefault(co, Strings.Settings_elem_CallNetworkEnabled, Strings.Settings_bool_False));
                    CallNetworkGraceSeconds = int.Parse(XmlGetValueOrDefault(co, Strings.Settings_elem_CallNetworkGraceSeconds, Strings.Settings_int_Default60));
                    CallServerSuggestions = bool.Parse(XmlGetValueOrDefault(co, Strings.Settings_elem_CallServerSuggestions, Strings.Settings_bool_False));
                    CallLocalMonitorAlarm = bool.Parse(XmlGetValueOrDefault(co, Strings.Settings_elem_CallLocalMonitorAlarm, Strings.Settings_bool_False));
                    CallBearbeiter = XmlGetValueOrDefault(co, Strings.Settings_elem_CallBearbeiter, Strings.Settings_val_Empty);
                    CallBearbeiterAnmeldung = bool.Parse(XmlGetValueOrDefault(co, Strings.Settings_elem_CallBearbeiterAnmeldung, Strings.Settings_bool_True));
                }
                catch (Exception e) { Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, Strings.Settings_elem_CallOverview, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260); }

                // Rewrites the file from the fields after every load. This adds any elements an
                // older file lacked, using the defaults just applied, re-protects the passwords
                // and drops anything SaveXML does not write. It runs with settingsLock held, and
                // the nested lock in SaveXML succeeds because the same thread owns it.
                SaveXML();
            }
            catch (Exception e)
            {
                // Logs the full exception text, including type and stack trace, at Log.Mode.most.
                // The per-section catches log only the message.
                Log.AddLine(Convert.ToString(e), Log.Mode.most, Strings.Settings_sender, null, null, TimeSpan.Zero, null, Strings.Settings_err_XmlParse, Strings.Settings_ver_Pre260);
                // Reached when the file is missing, is not well-formed XML, or has no root
                // element. The current field values, meaning the initialisers or whatever an
                // earlier load left, are then written as a fresh file. A malformed file is
                // therefore replaced rather than kept; one that exists but can't be read (held
                // open by another process, no access) is kept.
                if (e is not (IOException or UnauthorizedAccessException) || !File.Exists(Core.SettingsPath)) SaveXML();
            }
        }

        /// <summary>
        /// Returns the named child, adding an empty one to the loaded tree if it is absent. The
        /// addition changes only the in-memory document, because SaveXML builds and writes its own.
        /// </summary>
        private static XElement XmlGetOrCreate(XElement parent, string name)
        {
            XElement element = parent.Element(name);
            if (element == null) { element = new XElement(name); parent.Add(element); }
            return element;
        }

        /// <summary>
        /// Tells a missing element apart from an empty one: only a missing element yields
        /// defaultValue.
        /// </summary>
        private static string XmlGetValueOrDefault(XElement parent, string name, string defaultValue)
        {
            XElement element = parent.Element(name);
            // The default is also added to the loaded tree, so a later read of the same name
            // during this load returns it.
            if (element == null) { parent.Add(new XElement(name, defaultValue)); return defaultValue; }
            // Value concatenates all text inside the element, including text in any child
            // elements.
            return element.Value;
        }

        // Liest einen Wert unter <name>, mit Fallback auf <oldName>.
        private static string XmlGetValueOrDefault(XElement parent, string name, string oldName, string defaultValue)
        {
            // The new name wins whenever it exists, even if its element is empty.
            XElement element = parent.Element(name);
            if (element != null) return element.Value;

            // Older files may have only the previous name; its text is used when present.
            XElement oldElement = parent.Element(oldName);
            string value = oldElement?.Value ?? defaultValue;
            // The value is added under the new name in the loaded tree, and the old element is
            // left in place there. The file written by SaveXML contains only the new name.
            parent.Add(new XElement(name, value));
            return value;
        }

        /// <summary>
        /// Can be called on its own at any time to persist the current fields, and always writes
        /// every section in full. Any setting LoadXML reads must also appear here, or the next save
        /// removes it from the file.
        /// </summary>
        public static void SaveXML()
        {
            // The document is built from the fields before the lock is taken, so only the file
            // write is serialised. Boolean values are written in the lowercase form XElement uses,
            // which bool.Parse reads back.
            XDocument config = new(
                new XElement(Strings.Settings_elem_Config,
                    new XElement(Strings.Settings_elem_Pager,
                        new XElement(Strings.Settings_elem_ComPortPager, ComPortPager),
                        new XElement(Strings.Settings_elem_PagerName, PagerName),
                        new XElement(Strings.Settings_elem_PagerViaServer, PagerViaServer),
                        new XElement(Strings.Settings_elem_ComPortUsbRelais, ComPortUsbRelais),
                        new XElement(Strings.Settings_elem_UseUsbRelais, UseUsbRelais),
                        new XElement(Strings.Settings_elem_ComPortsMotorola, string.Join(Core.Separator2, ComPortsMotorola)),
                        new XElement(Strings.Settings_elem_MotorolaDataOnly, string.Join(Core.Separator2, MotorolaDataOnly.Select(b => b ? Strings.Settings_val_One : Strings.Settings_val_Zero))),
                        new XElement(Strings.Settings_elem_MotorolaNames, string.Join(Core.Separator2, MotorolaNames.Select(n => (n ?? string.Empty).Replace(Core.Separator2, string.Empty)))),
                        new XElement(Strings.Settings_elem_MotorolaRcPins, string.Join(Core.Separator2, MotorolaRcPins.Select(p => (p ?? string.Empty).Replace(Core.Separator2, string.Empty)))),
                        new XElement(Strings.Settings_elem_MotorolaRcLocked, string.Join(Core.Separator2, MotorolaRcLocked.Select(b => b ? Strings.Settings_val_One : Strings.Settings_val_Zero))),
                        new XElement(Strings.Settings_elem_DefaultSendDevice, DefaultSendDevice),
                        new XElement(Strings.Settings_elem_SendFallback, SendFallbackToOtherDevice)
                    ),
                    new XElement(Strings.Settings_elem_WeatherData,
                        new XElement(Strings.Settings_elem_UseWeatherData, UseWeatherData),
                        new XElement(Strings.Settings_elem_WeatherDataDayMarker, WeatherDataDayMarker),
                        new XElement(Strings.Settings_elem_WeatherDataFaultyDayMarker, WeatherDataFaultyDayMarker),
                        new XElement(Strings.Settings_elem_UseWeatherDataNetwork, UseWeatherDataNetwork),
                        new XElement(Strings.Settings_elem_PathWeatherData, Paths.ToStored(PathWeatherData)),
                        new XElement(Strings.Settings_elem_NameWeatherData, NameWeatherData),
                        new XElement(Strings.Settings_elem_WeatherReportActive, WeatherReportActive),
                        new XElement(Strings.Settings_elem_WeatherReportMinutes, WeatherReportMinutes),
                        new XElement(Strings.Settings_elem_WeatherFaultIsFaulty, WeatherFaultIsFaulty),
                        new XElement(Strings.Settings_elem_WeatherFaultLastDetect, WeatherFaultLastDetected.ToString(Strings.Settings_dtfmt_RoundTrip)),
                        new XElement(Strings.Settings_elem_WeatherFaultCounter, WeatherFaultCounter)
                    ),
                    new XElement(Strings.Settings_elem_Screen,
                        new XElement(Strings.Settings_elem_InfoScreenText1, InfoScreenText1),
                        new XElement(Strings.Settings_elem_InfoScreenText2, InfoScreenText2),
                        new XElement(Strings.Settings_elem_InfoScreenPicturePath, Paths.ToStored(InfoScreenPicturePath)),
                        new XElement(Strings.Settings_elem_ChangeScreenTime, ChangeScreenTime),
                        new XElement(Strings.Settings_elem_FullScreenMode, FullScreenMode),
                        new XElement(Strings.Settings_elem_AutomaticControlChange, AutomaticControlChange),
                        new XElement(Strings.Settings_elem_SkipScreen, SkipScreen),
                        new XElement(Strings.Settings_elem_UseProgressBar, UseProgressBar),
                        new XElement(Strings.Settings_elem_AlarmViewIndex, AlarmViewIndex),
                        new XElement(Strings.Settings_elem_AlarmViewFullscreen, AlarmViewFullscreen)
                    ),
                    new XElement(Strings.Settings_elem_Allgemein,
                        new XElement(Strings.Settings_elem_WeatherWarningsLocation, WeatherWarningsLocation),
                        new XElement(Strings.Settings_elem_PrintTime, PrintTime),
                        new XElement(Strings.Settings_elem_SizeSubscriber, SizeSubscriber),
                        new XElement(Strings.Settings_elem_ResetAlarmTime, ResetAlarmTimeInMinutes),
                        new XElement(Strings.Settings_elem_UseTelegram, UseTelegram),
                        new XElement(Strings.Settings_elem_UseDIVERA, UseDIVERA),
                        new XElement(Strings.Settings_elem_UsePrinter, UsePrinter),
                        new XElement(Strings.Settings_elem_UseSpeech, UseSpeech),
                        new XElement(Strings.Settings_elem_UsePegelData, UsePegelData),
                        new XElement(Strings.Settings_elem_UseLog, UseLog),
                        new XElement(Strings.Settings_elem_ShowOnlyAuthorisedSenders, ShowOnlyAuthorisedSenders),
                        new XElement(Strings.Settings_elem_SendAvailabilityToDIVERA, SendAvailabilityToDIVERA),
                        new XElement(Strings.Settings_elem_UseAlarmEmail, UseAlarmEmail),
                        new XElement(Strings.Settings_elem_UseBrivoZa, UseBrivoZa),
                        new XElement(Strings.Settings_elem_BrivoZaLiveAlarm, BrivoZaLiveAlarm),
                        new XElement(Strings.Settings_elem_LogMode, LogMode),
                        new XElement(Strings.Settings_elem_UseNetworkForPegel, UseNetworkForPegel),
                        new XElement(Strings.Settings_elem_UseNetworkForAlarm, UseNetworkForAlarm),
                        new XElement(Strings.Settings_elem_RemoveReceiverAfterSend, RemoveReceiverAfterSend),
                        new XElement(Strings.Settings_elem_RemoveTextAfterSend, RemoveTextAfterSend),
                        new XElement(Strings.Settings_elem_ShowMonitorGroupInList, ShowMonitorGroupInList),
                        new XElement(Strings.Settings_elem_ContactNameFormat, ContactNameFormat),
                        new XElement(Strings.Settings_elem_FontSizeFactor, FontSizeFactor.ToString(CultureInfo.InvariantCulture)),
                        new XElement(Strings.Settings_elem_SearchUpdate, SearchUpdate),
                        new XElement(Strings.Settings_elem_MapLayerCallsVisible, MapLayerCallsVisible),
                        new XElement(Strings.Settings_elem_MapLayerAlarmsVisible, MapLayerAlarmsVisible),
                        new XElement(Strings.Settings_elem_MapLayerResourcesVisible, MapLayerResourcesVisible),
                        new XElement(Strings.Settings_elem_MapTileType, MapTileType ?? Strings.Settings_tileServer_OSM),
                        new XElement(Strings.Settings_elem_MapMaxDataAgeMinutes, MapMaxDataAgeMinutes),
                        new XElement(Strings.Settings_elem_MapShowLabels, MapShowLabels),
                        new XElement(Strings.Settings_elem_AllAllowedToSendStatus, AllAllowedToSendStatus),
                        new XElement(Strings.Settings_elem_LastUpdateVersion, LastUpdateVersion),
                        new XElement(Strings.Settings_elem_LastUpdateCheck, LastUpdateCheck),
                        new XElement(Strings.Settings_elem_SizeSubscriberAvailability, SizeSubscriberAvailability),
                        new XElement(Strings.Settings_elem_PegelSizeFactor, PegelSizeFactor.ToString(CultureInfo.InvariantCulture)),
                        new XElement(Strings.Settings_elem_PhonerLitePath, Paths.ToStored(PhonerLitePath)),
                        new XElement(Strings.Settings_elem_UseInternalSip, UseInternalSip),
                        new XElement(Strings.Settings_elem_SipIntercomOnly, SipIntercomOnly),
                        new XElement(Strings.Settings_elem_SipHdAudio, SipHdAudio),
                        new XElement(Strings.Settings_elem_PhoneFavorites, PhoneFavorites),
                        new XElement(Strings.Settings_elem_SipServer, SipServer),
                        new XElement(Strings.Settings_elem_SipUser, SipUser),
                        new XElement(Strings.Settings_elem_SipAuthUser, SipAuthUser),
                        new XElement(Strings.Settings_elem_SipPassword, SecretStore.Protect(SipPassword, Strings.Settings_elem_SipPassword)),
                        new XElement(Strings.Settings_elem_SipDisplayName, SipDisplayName),
                        new XElement(Strings.Settings_elem_SipAudioIn, SipAudioIn),
                        new XElement(Strings.Settings_elem_SipAudioOut, SipAudioOut),
                        new XElement(Strings.Settings_elem_SipUseMixer, SipUseMixer),
                        new XElement(Strings.Settings_elem_SipEchoCancel, SipEchoCancel),
                        new XElement(Strings.Settings_elem_SipHandsFree, SipHandsFree),
                        new XElement(Strings.Settings_elem_SipAnonymous, SipAnonymous),
                        new XElement(Strings.Settings_elem_SipOriginUrl, SipOriginUrl),
                        new XElement(Strings.Settings_elem_SipRecordCalls, SipRecordCalls),
                        new XElement(Strings.Settings_elem_SipRecordPath, Paths.ToStored(SipRecordPath)),
                        new XElement(Strings.Settings_elem_AutostartPhone, AutostartPhone),
                        new XElement(Strings.Settings_elem_EmergencyEyeApiToken, EmergencyEyeApiToken),
                        new XElement(Strings.Settings_elem_EmergencyEyeApiUser, EmergencyEyeApiUser),
                        new XElement(Strings.Settings_elem_EmergencyEyeBaseUrl, EmergencyEyeBaseUrl),
                        new XElement(Strings.Settings_elem_SpeechBreakTime, SpeechBreakTime),
                        new XElement(Strings.Settings_elem_SpeechDelay, SpeechDelay),
                        new XElement(Strings.Settings_elem_SpeechRepeat, SpeechRepeat),
                        new XElement(Strings.Settings_elem_CalloutResponse, CalloutResponse),
                        new XElement(Strings.Settings_elem_CalloutSeverity, CalloutSeverity),
                        new XElement(Strings.Settings_elem_SwStatusValue, SwStatusValue),
                        new XElement(Strings.Settings_elem_SwStatusText, SwStatusText),
                        new XElement(Strings.Settings_elem_SwAutoGroupQery, SwAutoGroupQuery),
                        new XElement(Strings.Settings_elem_SwRemoveOnTalk, SwRemoveOnTalk),
                        new XElement(Strings.Settings_elem_SendLayout, SendLayout),
                        new XElement(Strings.Settings_elem_SendConfirmation, SendConfirmation),
                        new XElement(Strings.Settings_elem_SendUserResponse, SendUserResponse),
                        new XElement(Strings.Settings_elem_SendTriggerMonitor, SendTriggerMonitor),
                        new XElement(Strings.Settings_elem_IcsURL, IcsURL),
                        new XElement(Strings.Settings_elem_TicketUsername, TicketUsername),
                        new XElement(Strings.Settings_elem_TicketPassword, SecretStore.Protect(TicketPassword ?? string.Empty, Strings.Settings_elem_TicketPassword)),
                        new XElement(Strings.Settings_elem_CalloutCo, CalloutCo),
                        new XElement(Strings.Settings_elem_CalloutId1, CalloutId1),
                        new XElement(Strings.Settings_elem_CalloutId2, CalloutId2),
                        new XElement(Strings.Settings_elem_SdsId1, SdsId1),
                        new XElement(Strings.Settings_elem_SdsId2, SdsId2),
                        new XElement(Strings.Settings_elem_BrivoZaAccessKey, BrivoZaAccessKey),
                        new XElement(Strings.Settings_elem_UseBrivoZaMessageSync, UseBrivoZaMessageSync),
                        new XElement(Strings.Settings_elem_BrivoZaSubsystems, string.Join(Core.Separator2, BrivoZaMessageUnits)),
                        new XElement(Strings.Settings_elem_SyncContactsWithBrivoZa, SyncContactsWithBrivoZa),
                        new XElement(Strings.Settings_elem_BrivoZaAlarmTitle, BrivoZaAlarmTitle),
                        new XElement(Strings.Settings_elem_SendBrivoZa, SendBrivoZa),
                        new XElement(Strings.Settings_elem_BrivoZaSendGesamtalarm, BrivoZaSendGesamtalarm),
                        new XElement(Strings.Settings_elem_BrivoZaOrgGssi, BrivoZaOrgGssi),
                        new XElement(Strings.Settings_elem_BrivoZaOrgSubgroup, BrivoZaOrgSubgroup)
                    ),
                    new XElement(Strings.Settings_elem_AlarmDisplay,
                        new XElement(Strings.Settings_elem_ShowAlarmSubAdress, ShowAlarmSubAdress),
                        new XElement(Strings.Settings_elem_ShowAllAlarms, ShowAllAlarms),
                        new XElement(Strings.Settings_elem_ShowAllSubs, ShowAllSubs),
                        new XElement(Strings.Settings_elem_TimeShowAlarmning, TimeShowAlarm)
                    ),
                    new XElement(Strings.Settings_elem_Fireboard,
                        new XElement(Strings.Settings_elem_FireboardAlarmAuthKey, FireboardAlarmAuthKey),
                        new XElement(Strings.Settings_elem_FireboardStatusAuthKey, FireboardStatusAuthKey),
                        new XElement(Strings.Settings_elem_UseFireboardAlarm, UseFireboardAlarm),
                        new XElement(Strings.Settings_elem_UseFireboardStatus, UseFireboardStatus),
                        new XElement(Strings.Settings_elem_UseFireboardPos, UseFireboardPos)
                    ),
                    new XElement(Strings.Settings_elem_TetraControl,
                        new XElement(Strings.Settings_elem_TetraControlURL, TetraControlURL)),
                    new XElement(Strings.Settings_elem_License,
                        new XElement(Strings.Settings_elem_LicenseKey, License),
                        new XElement(Strings.Settings_elem_SettingsPassword, SecretStore.Protect(SettingsPassword, Strings.Settings_elem_SettingsPassword)),
                        new XElement(Strings.Settings_elem_LicenseNetwork, LicenseNetwork)
                    ),
                    new XElement(Strings.Settings_elem_DEAlarm,
                        new XElement(Strings.Settings_elem_UseDeAlarm, UseDeAlarm),
                        new XElement(Strings.Settings_elem_DeAlarmUsername, DeAlarmUsername),
                        new XElement(Strings.Settings_elem_DeAlarmPassword, SecretStore.Protect(DeAlarmPassword, Strings.Settings_elem_DeAlarmPassword)),
                        new XElement(Strings.Settings_elem_DeAlarmAuthKey, DeAlarmAuthKey),
                        new XElement(Strings.Settings_elem_DeAlarmUsernameAdmin, DeAlarmUsernameAdmin),
                        new XElement(Strings.Settings_elem_DeAlarmPasswordAdmin, SecretStore.Protect(DeAlarmPasswordAdmin, Strings.Settings_elem_DeAlarmPasswordAdmin)),
                        new XElement(Strings.Settings_elem_UseDeAlarmOverNetwork, UseDeAlarmOverNetwork),
                        new XElement(Strings.Settings_elem_UseDeAlarmUseAlarms, UseDeAlarmUseAlarms),
                        new XElement(Strings.Settings_elem_UseDeAlarmUseResponse, UseDeAlarmUseResponse),
                        new XElement(Strings.Settings_elem_UseDeAlarmSendResponseToInterface, UseDeAlarmSendResponseToInterface)
                    ),
                    new XElement(Strings.Settings_elem_Server,
                        new XElement(Strings.Settings_elem_UseServerClient, UseServerClient),
                        new XElement(Strings.Settings_elem_ServerIp, ServerIp),
                        new XElement(Strings.Settings_elem_Port, Port),
                        new XElement(Strings.Settings_elem_Server, Server),
                        new XElement(Strings.Settings_elem_Client, Client),
                        new XElement(Strings.Settings_elem_ClientResyncMaxAgeMinutes, ClientResyncMaxAgeMinutes),
                        new XElement(Strings.Settings_elem_WireguardManaged, WireguardManaged),
                        new XElement(Strings.Settings_elem_WireguardConfig, WireguardConfig)
                    ),
                    new XElement(Strings.Settings_elem_Switches,
                        new XElement(Strings.Settings_elem_SimulationLastAlarmText, SimulationLastAlarmText),
                        new XElement(Strings.Settings_elem_SimulationAlarmedUnits, SimulationAlarmedUnits),
                        new XElement(Strings.Settings_elem_SimulationLastSeverity, SimulationLastSeverity),
                        new XElement(Strings.Settings_elem_SimulationUseStatus, SimulationUseStatus),
                        new XElement(Strings.Settings_elem_SimulationUseHouseAlarm, SimulationUseHousealarm),
                        new XElement(Strings.Settings_elem_SimulateResponse, SimulateResponse),
                        new XElement(Strings.Settings_elem_SimulationVorplanungDatum, SimulationVorplanungDatum)
                    ),
                    new XElement(Strings.Settings_elem_WebServerAlarmData,
                        new XElement(Strings.Settings_elem_UseWebServerAlarmData, UseWebServerAlarmData),
                        new XElement(Strings.Settings_elem_WebServerAlarmDataPath, Paths.ToStored(WebServerAlarmDataPath)),
                        new XElement(Strings.Settings_elem_ApiNetworkAccess, ApiNetworkAccess),
                        new XElement(Strings.Settings_elem_ApiPort, ApiPort)
                    ),
                    new XElement(Strings.Settings_elem_RouteHome,
                        new XElement(Strings.Settings_elem_RouteHomeLat, RouteHomeLat),
                        new XElement(Strings.Settings_elem_RouteHomeLon, RouteHomeLon),
                        new XElement(Strings.Settings_elem_RouteHomeZoom, RouteHomeZoom)
                    ),
                    new XElement(Strings.Settings_elem_Florix,
                        new XElement(Strings.Settings_elem_UseFlorix, UseFlorix),
                        new XElement(Strings.Settings_elem_FlorixUsername, FlorixUsername),
                        new XElement(Strings.Settings_elem_FlorixPassword, SecretStore.Protect(FlorixPassword, Strings.Settings_elem_FlorixPassword)),
                        new XElement(Strings.Settings_elem_FlorixId, FlorixId),
                        new XElement(Strings.Settings_elem_FlorixZertifikatPassword, SecretStore.Protect(FlorixZertifikatPassword, Strings.Settings_elem_FlorixZertifikatPassword))
                    ),
                    new XElement(Strings.Settings_elem_WindowPositions,
                        new XElement(Strings.Settings_elem_LocationMonitor, LocationMonitor),
                        new XElement(Strings.Settings_elem_LocationOverview, LocationOverview),
                        new XElement(Strings.Settings_elem_LocationHouseControl, LocationHouseControl),
                        new XElement(Strings.Settings_elem_LocationSend, LocationSend),
                        new XElement(Strings.Settings_elem_LocationPegel, LocationPegel),
                        new XElement(Strings.Settings_elem_LocationPhone, LocationPhone),
                        new XElement(Strings.Settings_elem_SizePhone, SizePhone),
                        new XElement(Strings.Settings_elem_LocationWeather, LocationWeather),
                        new XElement(Strings.Settings_elem_LocationCall, LocationCall),
                        new XElement(Strings.Settings_elem_LocationTicker, LocationTicker),
                        new XElement(Strings.Settings_elem_LocationSiren, LocationSiren),
                        new XElement(Strings.Settings_elem_LocationRadio, LocationRadio),
                        new XElement(Strings.Settings_elem_LocationSprechwunsch, LocationSprechwunsch),
                        new XElement(Strings.Settings_elem_LocationStatusTableau, LocationStatusTableau),
                        new XElement(Strings.Settings_elem_LocationMap, LocationMap),
                        new XElement(Strings.Settings_elem_LocationCells, LocationCells),
                        new XElement(Strings.Settings_elem_LocationDeviceStatus, LocationDeviceStatus),
                        new XElement(Strings.Settings_elem_LocationAlarmverwaltung, LocationAlarmverwaltung),
                        new XElement(Strings.Settings_elem_SizeMonitor, SizeMonitor),
                        new XElement(Strings.Settings_elem_SizeOverview, SizeOverview),
                        new XElement(Strings.Settings_elem_SizeHouseControl, SizeHouseControl),
                        new XElement(Strings.Settings_elem_SizeSend, SizeSend),
                        new XElement(Strings.Settings_elem_SizePegel, SizePegel),
                        new XElement(Strings.Settings_elem_SizeWeather, SizeWeather),
                        new XElement(Strings.Settings_elem_SizeCall, SizeCall),
                        new XElement(Strings.Settings_elem_SizeTicker, SizeTicker),
                        new XElement(Strings.Settings_elem_SizeSiren, SizeSiren),
                        new XElement(Strings.Settings_elem_SizeRadio, SizeRadio),
                        new XElement(Strings.Settings_elem_SizeSprechwunsch, SizeSprechwunsch),
                        new XElement(Strings.Settings_elem_SizeStatusTableau, SizeStatusTableau),
                        new XElement(Strings.Settings_elem_SizeMap, SizeMap),
                        new XElement(Strings.Settings_elem_SizeCells, SizeCells),
                        new XElement(Strings.Settings_elem_SizeDeviceStatus, SizeDeviceStatus),
                        new XElement(Strings.Settings_elem_SizeAlarmverwaltung, SizeAlarmverwaltung)
                    ),
                    new XElement(Strings.Settings_elem_CallPanel,
                        new XElement(Strings.Settings_elem_CallColumnSplit, CallColumnSplit),
                        new XElement(Strings.Settings_elem_CallRowSplit, CallRowSplit),
                        new XElement(Strings.Settings_elem_CallRightRowSplit, CallRightRowSplit)
                    ),
                    new XElement(Strings.Settings_elem_Autostart,
                        new XElement(Strings.Settings_elem_AutostartHouseControl, AutostartHouseControl),
                        new XElement(Strings.Settings_elem_AutostartWeatherData, AutostartWeatherData),
                        new XElement(Strings.Settings_elem_AutostartPegel, AutostartPegel),
                        new XElement(Strings.Settings_elem_AutostartSend, AutostartSend),
                        new XElement(Strings.Settings_elem_AutostartTicker, AutostartTicker),
                        new XElement(Strings.Settings_elem_AutostartCall, AutostartCall),
                        new XElement(Strings.Settings_elem_AutostartSiren, AutostartSiren),
                        new XElement(Strings.Settings_elem_AutostartRadio, AutostartRadio),
                        new XElement(Strings.Settings_elem_AutostartSprechwunsch, AutostartSprechwunsch),
                        new XElement(Strings.Settings_elem_AutostartStatusTableau, AutostartStatusTableau),
                        new XElement(Strings.Settings_elem_AutostartMap, AutostartMap),
                        new XElement(Strings.Settings_elem_AutostartCells, AutostartCells),
                        new XElement(Strings.Settings_elem_AutostartDeviceStatus, AutostartDeviceStatus),
                        new XElement(Strings.Settings_elem_AutostartAlarmverwaltung, AutostartAlarmverwaltung)
                    ),
                    new XElement(Strings.Settings_elem_AudioSettings,
                        new XElement(Strings.Settings_elem_UseAudioSDS, UseAudioSds),
                        new XElement(Strings.Settings_elem_AudioSDSPath, Paths.ToStored(AudioSdsPath)),
                        new XElement(Strings.Settings_elem_UseAudioCallout, UseAudioCallout),
                        new XElement(Strings.Settings_elem_AudioCalloutPath, Paths.ToStored(AudioCalloutPath)),
                        new XElement(Strings.Settings_elem_UseAudioCalloutUPDATE, UseAudioCalloutUPDATE),
                        new XElement(Strings.Settings_elem_AudioCalloutPathUPDATE, Paths.ToStored(AudioCalloutPathUPDATE)),
                        new XElement(Strings.Settings_elem_UseAudioStatus, UseAudioStatus),
                        new XElement(Strings.Settings_elem_AudioStatusPath, Paths.ToStored(AudioStatusPath)),
                        new XElement(Strings.Settings_elem_UseAudioEmergency, UseAudioEmergency),
                        new XElement(Strings.Settings_elem_AudioEmergencyPath, Paths.ToStored(AudioEmergencyPath)),
                        new XElement(Strings.Settings_elem_UseAudioFail, UseAudioFail),
                        new XElement(Strings.Settings_elem_AudioFailPath, Paths.ToStored(AudioFailPath)),
                        new XElement(Strings.Settings_elem_UseAudioDate, UseAudioDate),
                        new XElement(Strings.Settings_elem_AudioDatePath, Paths.ToStored(AudioDatePath)),
                        new XElement(Strings.Settings_elem_AudioDateTime, AudioDateTime),
                        new XElement(Strings.Settings_elem_AudioAlarmBreak, AudioAlarmBreak),
                        new XElement(Strings.Settings_elem_AudioAlarmDelay, AudioAlarmDelay),
                        new XElement(Strings.Settings_elem_AudioAlarmRepeat, AudioAlarmRepeat),
                        new XElement(Strings.Settings_elem_UseAudioSW, UseAudioSW),
                        new XElement(Strings.Settings_elem_AudioSWPath, Paths.ToStored(AudioSWPath)),
                        new XElement(Strings.Settings_elem_UseAudioRing, UseAudioRing),
                        new XElement(Strings.Settings_elem_AudioRingPath, Paths.ToStored(AudioRingPath)),
                        new XElement(Strings.Settings_elem_AudioHoldMusicPath, Paths.ToStored(AudioHoldMusicPath)),
                        new XElement(Strings.Settings_elem_PiperPath, Paths.ToStored(PiperPath)),
                        new XElement(Strings.Settings_elem_PiperModelPath, Paths.ToStored(PiperModelPath))
                    ),
                    new XElement(Strings.Settings_elem_AlarmSequence,
                        from item in AlarmSequence
                        select new XElement(Strings.Settings_elem_Item,
                            new XElement(Strings.Settings_elem_Order, item.Order),
                            new XElement(Strings.Settings_elem_Source, item.Source),
                            new XElement(Strings.Settings_elem_Active, item.Active),
                            new XElement(Strings.Settings_elem_WaitFor, item.WaitFor?.ToString() ?? string.Empty),
                            new XElement(Strings.Settings_elem_WaitSeconds, item.WaitSeconds))),
                    new XElement(Strings.Settings_elem_Email,
                        new XElement(Strings.Settings_elem_EmailFrom, EmailFrom),
                        new XElement(Strings.Settings_elem_EmailDisplayName, EmailDisplayName),
                        new XElement(Strings.Settings_elem_EmailSmtpServer, EmailSmtpServer),
                        new XElement(Strings.Settings_elem_EmailPort, EmailPort),
                        new XElement(Strings.Settings_elem_EmailUsername, EmailUsername),
                        new XElement(Strings.Settings_elem_EmailPassword, SecretStore.Protect(EmailPassword, Strings.Settings_elem_EmailPassword))
                    ),
                    new XElement(Strings.Settings_elem_CallOverview,
                        new XElement(Strings.Settings_elem_CallNetworkEnabled, CallNetworkEnabled),
                        new XElement(Strings.Settings_elem_CallNetworkGraceSeconds, CallNetworkGraceSeconds),
                        new XElement(Strings.Settings_elem_CallServerSuggestions, CallServerSuggestions),
                        new XElement(Strings.Settings_elem_CallLocalMonitorAlarm, CallLocalMonitorAlarm),
                        new XElement(Strings.Settings_elem_CallBearbeiter, CallBearbeiter),
                        new XElement(Strings.Settings_elem_CallBearbeiterAnmeldung, CallBearbeiterAnmeldung)
                    )
                )
            );

            // Takes settingsLock only for the write. When called from LoadXMLLocked, this thread
            // already holds the lock.
            lock (settingsLock) { SaveXMLLocked(config); }
        }

        // Schreibt zuerst in eine Temp-Datei und ersetzt dann die Zieldatei; bei Zugriffsfehlern
        // bis zu fuenf Versuche mit kurzer Pause, danach ein Hinweis ins Log.
        private static void SaveXMLLocked(XDocument config)
        {
            // A fixed temp file name taken from Strings.Settings_tempFile and resolved against the
            // working folder, so every save uses the same file. The lock keeps two saves in this
            // process from using it at once.
            string tempPath = Strings.Settings_tempFile;
            // attempt counts from 0. The loop ends only through the break on success or after the
            // fifth failed attempt.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // A fresh working folder has no data folder yet.
                    Directory.CreateDirectory(dataDir);
                    // The full document is written to the temp file first, so the target never
                    // holds a partly written document from this save.
                    config.Save(tempPath);
                    // File.Replace swaps the temp file in when the target exists, without keeping
                    // a backup copy. The first save has no target, so it moves the temp file
                    // instead.
                    if (File.Exists(Core.SettingsPath)) File.Replace(tempPath, Core.SettingsPath, null);
                    else File.Move(tempPath, Core.SettingsPath);
                    break;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Attempts 0 to 3 sleep and retry. Attempt 4 is the fifth failure and comes
                    // after four 50 ms pauses, about 200 ms in all.
                    if (attempt >= 4)
                    {
                        // After the last failure the error is logged and the method returns
                        // normally. Callers get no exception, and the target keeps whatever it
                        // held before this save.
                        Log.AddLine(e.Message, Log.Mode.minimal, Strings.Settings_sender, null, null, TimeSpan.Zero, null, Strings.Settings_err_XmlSave, Strings.Settings_ver_Pre260);
                        break;
                    }
                    // Blocks the calling thread for 50 ms between attempts, and settingsLock stays
                    // held during the pause.
                    System.Threading.Thread.Sleep(50);
                }
            }
        }
    }
}
