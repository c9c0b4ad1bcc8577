using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Localization;

namespace Alarmmonitor.Class.Telephony
{
    /// <summary>
    /// Caller-ID origin lookup. Numbers are matched against a local prefix table first. Numbers
    /// that stay unclassified can be resolved through an optional HTTP lookup service. Results
    /// are cached per number prefix and fetched in the background, so callers never wait on the
    /// network.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class PhoneOrigin
    {
        /// <summary>Raised whenever a lookup result becomes available (from any thread).</summary>
        public static event Action<string>? Resolved;

        public static string Classify(string number)
        {
            string n = ToNational(number);
            // Inputs shorter than three digits after normalisation are never classified.
            if (n.Length < 3) return StringTable.GetCachedString20();

            if (n.StartsWith(StringTable.GetCachedString89(), StringComparison.Ordinal))
                return StringTable.InternationalOrigin();
            if (!n.StartsWith(StringTable.GetCachedString14(), StringComparison.Ordinal))
                return n.Length <= 6 ? StringTable.ShortNumberOrigin() : StringTable.GetCachedString20();

            // Only the first four digits are compared; a three-digit number is compared whole, so
            // a four-character prefix can never equal it.
            string premium = n.Length >= 4 ? n[..4] : n;
            if (premium.StartsWith(StringTable.SpecialPrefix1(), StringComparison.Ordinal)
                || premium.StartsWith(StringTable.SpecialPrefix2(), StringComparison.Ordinal)
                || premium.StartsWith(StringTable.SpecialPrefix3(), StringComparison.Ordinal))
            {
                return StringTable.SpecialOrigin();
            }

            if (premium == StringTable.AreaPrefix1()) return StringTable.AreaOrigin1();
            if (premium == StringTable.AreaPrefix2()) return StringTable.AreaOrigin2();
            if (premium == StringTable.AreaPrefix3()) return StringTable.AreaOrigin3();
            if (premium == StringTable.AreaPrefix4()) return StringTable.AreaOrigin4();
            if (premium == StringTable.AreaPrefix5()) return StringTable.AreaOrigin5();
            return StringTable.GetCachedString20();
        }

        /// <summary>
        /// Returns the cached lookup result for the number's prefix, otherwise the local
        /// classification. When the local table yields nothing, a background lookup is started
        /// whose result is announced through <see cref="Resolved"/>.
        /// </summary>
        public static string Describe(string number)
        {
            string n = ToNational(number);
            if (n.Length < 3) return StringTable.GetCachedString20();

            string key = Prefix(n);
            // An empty cached value is treated as a miss, so the local classification still
            // applies.
            if (key.Length > 0 && Cache.TryGetValue(key, out string? cached) && cached.Length > 0)
                return cached;

            string origin = Classify(number);
            // The returned Task is not awaited, so Describe returns at once; only an empty local
            // result with a usable prefix key starts a lookup.
            if (origin.Length == 0 && key.Length > 0) LookupAsync(key);
            return origin;
        }

        /// <summary>
        /// Resolves a prefix the local table could not classify by querying the configured lookup
        /// service, and caches the place name it returns.
        /// </summary>
        static async Task LookupAsync(string key)
        {
            string url = (Settings.SipOriginUrl ?? StringTable.GetCachedString20()).Trim();
            if (url.Length == 0) return;
            // The cache check and the TryAdd together mean at most one request per prefix runs at
            // a time, and a prefix already resolved is never queried again.
            if (Cache.ContainsKey(key) || !Resolving.TryAdd(key, 0)) return;

            try
            {
                // Both placeholder spellings are replaced case-insensitively with the prefix key,
                // not with the full number.
                string requestUrl = url
                    .Replace(StringTable.NumberPlaceholder1(), key, StringComparison.OrdinalIgnoreCase)
                    .Replace(StringTable.NumberPlaceholder2(), key, StringComparison.OrdinalIgnoreCase);
                string body = await OriginClient.GetStringAsync(requestUrl).ConfigureAwait(false);
                string place = ExtractPlace(body);
                if (place.Length == 0) return;

                Cache[key] = place;
                Log.AddLine(StringTable.OriginResolvedMessage() + key + StringTable.Separator() + place,
                    Log.Mode.all, StringTable.GetCachedString45(), null, null);
                // Subscriber exceptions are caught separately so that a faulty handler is logged
                // as a handler error and is not reported as a failed lookup.
                try { Resolved?.Invoke(key); } catch (Exception ex)
                {
                    Log.AddLine(StringTable.OriginHandlerError() + ex.Message,
                        Log.Mode.all, StringTable.GetCachedString45(), null, null);
                }
            }
            catch (Exception ex)
            {
                Log.AddLine(StringTable.OriginLookupError() + ex.Message,
                    Log.Mode.all, StringTable.GetCachedString45(), null, key);
            }
            finally
            {
                // Removing the in-flight marker in finally lets a failed or empty lookup be
                // retried on the next Describe call, because nothing is cached for it.
                Resolving.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Determines the place name from the service's response, which is either JSON (for an
        /// array the first entry is used) or plain text.
        /// </summary>
        static string ExtractPlace(string response)
        {
            string raw = (response ?? StringTable.GetCachedString20()).Trim();
            if (raw.Length == 0) return StringTable.GetCachedString20();

            if (raw.StartsWith(StringTable.BracketOpen(), StringComparison.Ordinal)
                || raw.StartsWith(StringTable.BraceOpen(), StringComparison.Ordinal))
            {
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(raw);
                    JsonElement root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                        root = root[0];

                    string[] names = [StringTable.PlaceField1(), StringTable.PlaceField2(),
                        StringTable.PlaceField3(), StringTable.PlaceField4(), StringTable.PlaceField5(), StringTable.PlaceField6()];
                    foreach (string name in names)
                    {
                        if (root.TryGetProperty(name, out JsonElement prop) && prop.ValueKind == JsonValueKind.String)
                        {
                            return Sanitize(prop.GetString());
                        }
                    }
                    return StringTable.GetCachedString20();
                }
                catch (Exception)
                {
                    return StringTable.GetCachedString20();
                }
            }

            //Plain text response: keep the first line only.
            return Sanitize(raw.Split('\n').FirstOrDefault());
        }

        /// <summary>Trims the place name and limits it to 60 characters.</summary>
        static string Sanitize(string? value)
        {
            string line = (value ?? StringTable.GetCachedString20()).Trim();
            // Example: a 75-character first line is cut to its first 60 characters.
            return line.Length > 60 ? line[..60] : line;
        }

        /// <summary>Prefix key (up to five digits) of a national number for the lookup cache.</summary>
        static string Prefix(string n)
        {
            if (!n.StartsWith(StringTable.GetCachedString14(), StringComparison.Ordinal)
                || n.StartsWith(StringTable.GetCachedString89(), StringComparison.Ordinal)) return StringTable.GetCachedString20();
            // Example: a twelve-digit national number is keyed by its first five digits, so every
            // number that shares those five digits shares one cache entry.
            return n.Length <= 5 ? n : n[..5];
        }

        static string ToNational(string number) => Functions.PhoneToNational(number);

        static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);
        static readonly ConcurrentDictionary<string, byte> Resolving = new(StringComparer.Ordinal);
        /// <summary>
        /// The short timeout limits how long a background lookup can keep its prefix marked as
        /// resolving.
        /// </summary>
        static readonly HttpClient OriginClient = new() { Timeout = TimeSpan.FromSeconds(2) };
    }
}
