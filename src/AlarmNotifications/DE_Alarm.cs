/*
 * Logs in to an alarm web service and reads recent alarms through one shared HttpClient, and holds
 * the small classes its JSON replies are read into. LoginAsync must succeed first: it replaces the
 * client's default Authorization header twice and stores the final token, which both fetch methods
 * check before sending any request. FindRecentAlarmIdsAsync lists the ids of the last ten days'
 * alarms. FetchDetailAsync, or its generic twin, then reads one alarm's detail by id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Alarmmonitor.Class;
using Alarmmonitor.Class.DE_Alarm;
using Localization;

namespace AlarmNotifications
{
    internal class SessionClient
    {
        /// <summary>
        /// One client serves the object's whole life. Its default Authorization header carries the
        /// session state that LoginAsync sets, so every later request goes out under the last token
        /// set there.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient();
        public string AuthToken
        {
            get => authToken;
        }
        /// <summary>
        /// Starts as the same cached string that LoginAsync compares its inputs against. The fetch
        /// methods throw while it is null or empty.
        /// </summary>
        private string authToken = StringTable.GetCachedString20();
        public async Task<bool> LoginAsync(string userName, string password)
        {
            try
            {
                // Login runs only when neither the user name nor the password equals that cached
                // string. Otherwise it returns false without sending a request.
                if (userName != StringTable.GetCachedString20() && password != StringTable.GetCachedString20())
                {
                    // The credential is the user name, a separator from StringTable, and then the
                    // hashed password, so the plain password is not put into the header. That text
                    // is Base64-encoded from its UTF-8 bytes.
                    string credentialText = userName + StringTable.GetCachedString90() + HashPassword(password);
                    string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentialText));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(StringTable.BpC(), encoded);
                    string url = StringTable.Bpc();
                    string content = await httpClient.GetStringAsync(url);
                    DeAlarmSessionAuthkey alarmSessionResponse = Json.Read<DeAlarmSessionAuthkey>(content);
                    // The first reply's authenticationToken becomes the header for the second
                    // request. A null reply puts a null token into the header.
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(StringTable.BLg(), alarmSessionResponse?.authenticationToken);
                    url = StringTable.BpD();
                    string content2 = await httpClient.GetStringAsync(url);
                    DeAlarmSessionAuthkey deAlarmSessionAuthkey = Json.Read<DeAlarmSessionAuthkey>(content2);
                    // The second reply's authorizationToken is kept and set as the header for all
                    // later calls. True is returned even if that token came back null.
                    authToken = deAlarmSessionAuthkey?.authorizationToken;
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(StringTable.BLg(), authToken);
                    return true;
                }
                return false;
            }
            catch
            {
                // Any failure, whether from the network or from parsing, yields false, and the
                // header keeps whatever value was set last.
                return false;
            }
        }
        public async Task<List<string>> FindRecentAlarmIdsAsync()
        {
            if (string.IsNullOrEmpty(authToken))
            {
                throw new InvalidOperationException(StringTable.BpA());
            }
            DateTime currentTime = DateTime.Now;
            // The window runs from ten days before now up to now, in Unix seconds, and the local
            // offset is carried so the values are correct instants. For example, toTime minus
            // fromTime is 864000 unless a daylight-saving change falls inside the window.
            long fromTime = new DateTimeOffset(currentTime.AddDays(-10.0)).ToUnixTimeSeconds();
            long toTime = new DateTimeOffset(currentTime).ToUnixTimeSeconds();
            string url = StringTable.BpB() + fromTime + StringTable.Bpb() + toTime;
            string jsonResult = await httpClient.GetStringAsync(url);
            DeAlarmSessionFindAlarm alarmsResponse = Json.Read<DeAlarmSessionFindAlarm>(jsonResult);
            List<string> alarmIds = new List<string>();
            // A missing list gives an empty result. Null items and items without an id are
            // skipped, duplicates are kept, and the order follows the reply.
            if (alarmsResponse?.alarms != null)
            {
                foreach (DeAlarmSessionAlarmItem alarm in alarmsResponse.alarms)
                {
                    if (alarm?.id != null)
                    {
                        alarmIds.Add(alarm.id);
                    }
                }
            }
            return alarmIds;
        }
        /// <summary>Fetches one alarm's details and reads them as T (the relay reads a Root).</summary>
        public async Task<T> FindRecentAlarmIdsAsync<T>(string alarmId) => Json.Read<T>(await FetchDetailAsync(alarmId));
        public async Task<string> FetchDetailAsync(string alarmId)
        {
            if (string.IsNullOrEmpty(authToken))
            {
                throw new InvalidOperationException(StringTable.BpA());
            }
            // The id is appended as given, without escaping, and the raw JSON is returned for the
            // caller to parse.
            string url = StringTable.Bpa() + alarmId;
            string jsonResult = await httpClient.GetStringAsync(url);
            return jsonResult;
        }
        private static string HashPassword(string password)
        {
            using SHA256 sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
            StringBuilder stringBuilder = new StringBuilder();
            // Each byte of the SHA-256 digest is formatted with a format string from StringTable
            // and appended in order, giving the text that LoginAsync puts into the credential.
            foreach (byte value in hash)
            {
                stringBuilder.Append(value.ToString(StringTable.avE()));
            }
            return stringBuilder.ToString();
        }
    }
}
namespace Alarmmonitor.Class.DE_Alarm
{
    /// <summary>
    /// Holds the tokens from the two login replies: LoginAsync reads authenticationToken from the
    /// first and authorizationToken from the second.
    /// </summary>
    internal class DeAlarmSessionAuthkey
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _authenticationToken;
        public string authenticationToken
        {
            get
            {
                return _authenticationToken;
            }
            set
            {
                _authenticationToken = value;
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _authorizationToken;
        public string authorizationToken
        {
            get
            {
                return _authorizationToken;
            }
            set
            {
                _authorizationToken = value;
            }
        }
    }
    /// <summary>
    /// Reply of the alarm search. Only the ids of its items are read.
    /// </summary>
    internal class DeAlarmSessionFindAlarm
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<DeAlarmSessionAlarmItem> _alarms;
        public List<DeAlarmSessionAlarmItem> alarms
        {
            get
            {
                return _alarms;
            }
            set
            {
                _alarms = value;
            }
        }
    }
    internal class DeAlarmSessionAlarmItem
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _id;
        public string id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }
    }
}
