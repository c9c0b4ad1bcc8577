/*
 * Keeps an encrypted local SQLite store of JSON records with an append-only, hash-chained change
 * history for each record key. The connection opens lazily on first use. If the current runtime
 * key cannot open the file, keys recovered from auth config files are tried, and the first that
 * works is used to re-key the file. Every public method that touches the connection does so under
 * one lock, and writes run in a transaction. CommitUpdate and RemoveEntry change the live row and
 * add a history row in the same transaction. VerifyIntegrity re-walks the chain and checks each
 * live row against the newest history hash for its key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Security;
using Localization;
using Microsoft.Data.Sqlite;
using Call = Alarmmonitor.Class.Call;
using CallNet = Alarmmonitor.Class.CallNet;

namespace AlarmNotifications;

internal static class LocalDatabase
{
  /// <summary>
  /// Serializes all use of the single shared connection. Database() itself does not lock, so every
  /// caller must already hold this.
  /// </summary>
  private static readonly object Gate = new();
  /// <summary>
  /// Cached connection, created by the first Database() call and reused for the life of the
  /// process. It is never closed here.
  /// </summary>
  private static SqliteConnection? database;
  /// <summary>
  /// Unit separator (0x1F) placed between the parts passed to Hash. It keeps ("ab","c") and
  /// ("a","bc") from producing the same input bytes.
  /// </summary>
  private const char FieldSeparator = '\x1f';

  static LocalDatabase()
  {
    // Initializes the SQLitePCL native provider once, before any SqliteConnection in this class is
    // opened.
    SQLitePCL.Batteries_V2.Init();
  }

  /// <summary>
  /// Recomputed on every read, so changes to the data directory or file name take effect. It does
  /// not create the directory; Database() does that.
  /// </summary>
  public static string GetDatabasePath
  {
    get
    {
      string databaseFile = Path.Combine(
        StringTable.DataDirectory(),
        StringTable.DatabaseFileName());
      return databaseFile;
    }
  }

  private static SqliteConnection Database()
  {
    // Only the first call does the open work. Later calls return the cached connection even if it
    // has since failed.
    if (database != null) return database;
    Directory.CreateDirectory(StringTable.DataDirectory());

    database = OpenDatabase();
    // Runs the schema script on every first open in a process, including after a re-key.
    Migrate(database);
    return database;
  }

  private static SqliteConnection OpenDatabase()
  {
    // The current runtime key is tried first. The slower search through config files runs only
    // when that key cannot read the file.
    SqliteConnection? current = OpenDatabase(StringTable.CurrentRuntimeKey());
    if (current != null) return current;

    // Candidates come from a lazy iterator, so config files are only read until one key opens the
    // database.
    foreach (string candidate in DatabaseKeyCandidates())
    {
      SqliteConnection? opened = OpenDatabase(candidate);
      if (opened == null) continue;

      // Re-keys the file to the current runtime key, so the next process start succeeds on the
      // first attempt.
      RewriteDatabase(opened, StringTable.CurrentRuntimeKey());
      Log.AddLine(
        StringTable.DatabaseLogName(),
        Log.Mode.minimal,
        StringTable.GetCachedString82(),
        null,
        null,
        default(TimeSpan),
        null,
        StringTable.DatabaseMigratedText(),
        StringTable.DatabaseMigratedDetail());
      return opened;
    }

    // Reached when the current key and all candidates fail. The exception leaves the database
    // field null, so the next call tries again.
    throw new InvalidOperationException(StringTable.DatabaseOpenFailedText());
  }

  /// <summary>
  /// Yields up to two keys per config file: the AES-decrypted salt and the SecretStore-unprotected
  /// salt. Blank results and keys already yielded (compared ordinally) are skipped, so the same key
  /// is never tried twice.
  /// </summary>
  private static IEnumerable<string> DatabaseKeyCandidates()
  {
    var seen = new HashSet<string>(StringComparer.Ordinal);

    foreach (string path in AlarmmonitorAuthCandidates())
    {
      string? salt = SaltFromAlarmmonitorConfig(path);
      if (string.IsNullOrWhiteSpace(salt)) continue;
      string[] keys = [ReadDatabaseValue(salt), SecretStore.Unprotect(salt)];
      foreach (string key in keys)
      {
        if (!string.IsNullOrWhiteSpace(key) && seen.Add(key)) yield return key;
      }
    }
  }

  private static IEnumerable<string> AlarmmonitorAuthCandidates()
  {
    // The fixed auth config path is yielded before any search, so it is tried even if the
    // directory search fails.
    yield return Path.Combine(StringTable.GetCachedString232(), StringTable.AuthConfigFileName());

    string[] files;
    try
    {
      files = Directory.Exists(StringTable.AuthConfigSearchDirectory())
        ? Directory.GetFiles(StringTable.AuthConfigSearchDirectory(), StringTable.AuthConfigFileName(), SearchOption.AllDirectories)
        : Array.Empty<string>();
    }
    catch
    {
      // If the directory cannot be listed, only the fixed path above has been yielded.
      yield break;
    }

    // Sorts newest last-write time first, so the most recently written config files are tried
    // before older ones.
    Array.Sort(files, (left, right) => File.GetLastWriteTimeUtc(right).CompareTo(File.GetLastWriteTimeUtc(left)));
    foreach (string file in files) yield return file;
  }

  /// <summary>
  /// Returns the text of the first matching element in document order. A missing file, unreadable
  /// XML or no such element all give null.
  /// </summary>
  private static string? SaltFromAlarmmonitorConfig(string path)
  {
    try
    {
      if (!File.Exists(path)) return null;
      XDocument document = XDocument.Load(path);
      XElement? element = document.Descendants(StringTable.SaltElementName()).FirstOrDefault();
      return element?.Value;
    }
    catch
    {
      return null;
    }
  }

  private static string ReadDatabaseValue(string value)
  {
    try
    {
      // Values with the protected prefix are not AES input. The fallback returned here is dropped
      // by the candidate loop when blank, and SecretStore.Unprotect handles the same salt.
      if (value.StartsWith(StringTable.ProtectedValuePrefix(), StringComparison.Ordinal))
        return StringTable.GetCachedString20();

      using Aes aes = Aes.Create();
      // The key and IV are the UTF-8 bytes of the configured strings, so their byte lengths must
      // fit AES sizes or Aes throws and the catch returns the fallback.
      aes.Key = Encoding.UTF8.GetBytes(StringTable.LegacyCipherKey());
      aes.IV = Encoding.UTF8.GetBytes(StringTable.LegacyCipherIv());
      byte[] buffer = Convert.FromBase64String(value);
      byte[] clear = aes.CreateDecryptor().TransformFinalBlock(buffer, 0, buffer.Length);
      return Encoding.UTF8.GetString(clear);
    }
    catch
    {
      // Bad base64, a wrong key or bad padding all end here instead of failing the candidate
      // search.
      return StringTable.GetCachedString20();
    }
  }

  private static SqliteConnection? OpenDatabase(string password)
  {
    var builder = new SqliteConnectionStringBuilder
    {
      DataSource = GetDatabasePath,
      Mode = SqliteOpenMode.ReadWriteCreate,
      Password = password,
      Pooling = false
    };

    SqliteConnection connection = new(builder.ToString());
    try
    {
      connection.Open();
      using SqliteCommand probe = connection.CreateCommand();
      probe.CommandText = StringTable.QueryCheckProtectedDatabaseSql();
      // Opening alone does not prove the key is right. This query reads the database, and with a
      // wrong key it throws SqliteException, which the catch turns into null.
      probe.ExecuteScalar();

      using SqliteCommand pragma = connection.CreateCommand();
      pragma.CommandText = StringTable.PragmaWalAutocheckpointSql();
      pragma.ExecuteNonQuery();

      return connection;
    }
    catch (SqliteException)
    {
      connection.Dispose();
      // Only SqliteException means "try the next key". Any other exception propagates out of
      // OpenDatabase.
      return null;
    }
  }

  private static void RewriteDatabase(SqliteConnection source, string password)
  {
    using SqliteCommand rekey = source.CreateCommand();
    // The key is spliced into the statement text, not bound as a parameter, so single quotes are
    // replaced with their escaped form to keep the literal intact.
    rekey.CommandText = StringTable.RekeySqlPrefix()
      + password.Replace(StringTable.SingleQuote(), StringTable.EscapedSingleQuote())
      + StringTable.RekeySqlSuffix();
    rekey.ExecuteNonQuery();
  }

  private static void Migrate(SqliteConnection connection)
  {
    using SqliteCommand command = connection.CreateCommand();
    command.CommandText = StringTable.CreateExtendedSchemaSql();
    command.ExecuteNonQuery();
  }

  private static string Hash(params string[] parts)
  {
    byte[] bytes = Encoding.UTF8.GetBytes(string.Join(FieldSeparator, parts));
    // Returns SHA-256 as 64 upper-case hex characters. For example, Hash("a","b") hashes the three
    // bytes 61 1F 62.
    return Convert.ToHexString(SHA256.HashData(bytes));
  }

  private static string ActorName()
  {
    string operatorName = Call.Operator.Name;
    string owner = CallNet.CallNetwork.OwnName;
    // Falls back to the machine name when no network own-name is set.
    if (string.IsNullOrWhiteSpace(owner)) owner = Environment.MachineName;
    // Without an operator name the actor is just the owner. Otherwise the operator name and owner
    // are joined with the two StringTable pieces.
    return string.IsNullOrWhiteSpace(operatorName)
      ? owner
      : operatorName + StringTable.GetCachedString284() + owner + StringTable.GetCachedString126();
  }

  /// <summary>
  /// The after text must be a JSON object, or EnumerateObject throws. Values are compared by raw
  /// text, so 1 and 1.0 count as different. Example: before {"a":1,"b":2} and after {"a":1,"c":3}
  /// give the changed list "c" plus "b" with the removed suffix, and the snapshot {"c":3}.
  /// </summary>
  private static (string ChangedFields, string SnapshotJson) JsonDiff(string? before, string after)
  {
    using JsonDocument afterDocument = JsonDocument.Parse(after);
    using JsonDocument? beforeDocument = before == null ? null : JsonDocument.Parse(before);
    var changed = new List<string>();
    using var stream = new MemoryStream();
    using (var writer = new Utf8JsonWriter(stream))
    {
      writer.WriteStartObject();
      foreach (JsonProperty property in afterDocument.RootElement.EnumerateObject())
      {
        string raw = property.Value.GetRawText();
        bool unchanged = beforeDocument != null
          && beforeDocument.RootElement.TryGetProperty(property.Name, out JsonElement beforeValue)
          && beforeValue.GetRawText() == raw;
        if (unchanged) continue;

        changed.Add(property.Name);
        // The snapshot holds only added or changed properties. Removed ones appear only in the
        // changed-field list, and the full text is kept only through its hash.
        property.WriteTo(writer);
      }
      writer.WriteEndObject();
    }

    if (beforeDocument != null)
      foreach (JsonProperty property in beforeDocument.RootElement.EnumerateObject())
      {
        if (!afterDocument.RootElement.TryGetProperty(property.Name, out _))
          changed.Add(property.Name + StringTable.RemovedFieldSuffix());
      }
    return (string.Join(StringTable.GetCachedString59(), changed), Encoding.UTF8.GetString(stream.ToArray()));
  }

  private static string HeadHash(SqliteConnection connection, SqliteTransaction transaction)
  {
    using SqliteCommand command = connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText = StringTable.QueryChainHeadSql();
    // With no history yet, the fallback value starts the chain. VerifyIntegrity starts from the
    // same value, so both sides agree on the first link.
    return command.ExecuteScalar() as string ?? StringTable.GetCachedString20();
  }

  private static void AppendHistory(
    SqliteConnection connection,
    SqliteTransaction transaction,
    string domainKey,
    string? before,
    string after)
  {
    // Identical payload text writes no history row. A new key always has before == null, so it is
    // logged as a create.
    if (before == after) return;
    (string changedFields, string afterJson) = JsonDiff(before, after);
    string action = before == null
      ? StringTable.ActionCreate()
      : StringTable.ActionUpdate();
    string changedAt = DateTime.Now.ToString(StringTable.TimestampFormat());
    string actor = ActorName();
    // The row hash covers the full after payload, not the diff. VerifyIntegrity compares it with
    // the hash of the live row.
    string afterHash = Hash(after);
    // Read inside the caller's transaction and under Gate, so no other write in this process can
    // move the head between this read and the insert.
    string previousHash = HeadHash(connection, transaction);
    using SqliteCommand command = connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText = StringTable.InsertHistoryRowSql();
    command.Parameters.AddWithValue(StringTable.ParameterChangedAt(), changedAt);
    command.Parameters.AddWithValue(StringTable.ParameterChangedBy(), actor);
    command.Parameters.AddWithValue(StringTable.ParameterDomainKey(), domainKey);
    command.Parameters.AddWithValue(StringTable.ParameterAction(), action);
    command.Parameters.AddWithValue(StringTable.ParameterChangedFields(), changedFields);
    command.Parameters.AddWithValue(StringTable.ParameterSnapshotAfterJson(), afterJson);
    command.Parameters.AddWithValue(StringTable.ParameterRowHash(), afterHash);
    command.Parameters.AddWithValue(StringTable.ParameterPreviousHash(), previousHash);
    command.Parameters.AddWithValue(
      StringTable.ParameterChainHash(),
      Hash(previousHash, changedAt, actor, domainKey, action, changedFields, afterJson, afterHash));
    command.ExecuteNonQuery();
  }

  public static List<HistoryEntry> LoadHistory(string code)
  {
    List<HistoryEntry> rows = [];
    lock (Gate)
    {
      using SqliteCommand command = Database().CreateCommand();
      command.CommandText = StringTable.QueryHistoryByCodeSql();
      command.Parameters.AddWithValue(StringTable.ParameterDomainKey(), code);
      using SqliteDataReader reader = command.ExecuteReader();
      while (reader.Read())
      {
        // Parsed with the current culture. A value that does not parse leaves Timestamp at
        // DateTime.MinValue instead of throwing.
        DateTime.TryParse(reader.GetString(1), out DateTime changedAt);
        rows.Add(new HistoryEntry
        {
          Id = reader.GetInt64(0),
          Timestamp = changedAt,
          Title = reader.GetString(2),
          Owner = reader.GetString(3),
          Location = reader.GetString(4),
          Notes = reader.GetString(5)
        });
      }
    }
    return rows;
  }

  public static IntegrityReport VerifyIntegrity()
  {
    List<string> defects = [];
    int rows = 0;
    int liveRows = 0;
    lock (Gate)
    {
      // Starts from the same fallback that HeadHash uses for an empty chain, so the first row's
      // recorded previous hash is expected to match it.
      string previous = StringTable.GetCachedString20();
      var current = new Dictionary<string, string>();
      using (SqliteCommand command = Database().CreateCommand())
      {
        command.CommandText = StringTable.QueryHistoryChainSql();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
          rows++;
          long id = reader.GetInt64(0);
          string changedAt = reader.GetString(1);
          string actor = reader.GetString(2);
          string domainKey = reader.GetString(3);
          string action = reader.GetString(4);
          string changedFields = reader.GetString(5);
          string snapshot = reader.GetString(6);
          string rowHash = reader.GetString(7);
          string recordedPrevious = reader.GetString(8);
          string hash = reader.GetString(9);
          // Walks rows in the order the query returns them. Each row must name the hash of the row
          // before it, and its own chain hash must recompute from its stored fields.
          if (recordedPrevious != previous) defects.Add($"{StringTable.ChainRecordPrefix()}{id}{StringTable.ChainBrokenSuffix()}");
          string expected = Hash(recordedPrevious, changedAt, actor, domainKey, action, changedFields, snapshot, rowHash);
          if (expected != hash) defects.Add($"{StringTable.ChainRecordPrefix()}{id}{StringTable.ChainHashInvalidSuffix()}");
          // Continues from the stored hash, not the recomputed one. A changed hash is reported on
          // its own row and breaks the link check on the next row.
          previous = hash;
          // Later rows overwrite earlier ones, so each key maps to the row hash of its newest
          // history row, including deletes.
          current[domainKey] = rowHash;
        }
      }

      using SqliteCommand liveCommand = Database().CreateCommand();
      liveCommand.CommandText = StringTable.QueryMissionChecksumSql();
      using SqliteDataReader live = liveCommand.ExecuteReader();
      while (live.Read())
      {
        liveRows++;
        string domainKey = live.GetString(0);
        string encrypted = live.GetString(1);
        // Every live row needs a history entry whose newest row hash equals the hash of its
        // current payload. Keys that are only in history are not checked here.
        if (!current.TryGetValue(domainKey, out string? currentHash))
          defects.Add(StringTable.LiveRecordPrefix() + domainKey + StringTable.LiveRecordMissingSuffix());
        else if (Hash(encrypted) != currentHash)
          defects.Add(StringTable.LiveRecordPrefix() + domainKey + StringTable.LiveRecordDetachedSuffix());
      }
    }
    // RecordCount counts history rows and NameCount counts live rows.
    return new IntegrityReport
    {
      IsValid = defects.Count == 0,
      RecordCount = rows,
      NameCount = liveRows,
      Problems = defects
    };
  }

  public static void CommitUpdate(string encrypted)
  {
    ConfigRecord? snapshot = ConfigRecord.ParseDocument(encrypted);
    // Text that does not parse, or that has no code, is ignored without writing anything.
    if (snapshot == null) return;
    lock (Gate)
    {
      SqliteConnection connection = Database();
      using SqliteTransaction transaction = connection.BeginTransaction();
      string? before;
      using (SqliteCommand select = connection.CreateCommand())
      {
        select.Transaction = transaction;
        select.CommandText = StringTable.SelectExistingEncryptedEinsatzSql();
        select.Parameters.AddWithValue(StringTable.ParameterDomainKey(), snapshot.Identifier);
        // The previous payload is read inside the same transaction, before the upsert, so the diff
        // compares against the row as it was replaced.
        before = select.ExecuteScalar() as string;
      }
      using (SqliteCommand upsert = connection.CreateCommand())
      {
        upsert.Transaction = transaction;
        upsert.CommandText = StringTable.UpsertEinsatzSql();
        upsert.Parameters.AddWithValue(StringTable.ParameterDomainKey(), snapshot.Identifier);
        // The started-at column takes the parsed start time, while the updated-at column below
        // takes the local time of this write.
        upsert.Parameters.AddWithValue(StringTable.ParameterStartedAt(), snapshot.UpdatedAt.ToString(StringTable.TimestampFormat()));
        upsert.Parameters.AddWithValue(StringTable.ParameterCaller(), snapshot.Label);
        upsert.Parameters.AddWithValue(StringTable.ParameterLocation(), snapshot.Region);
        upsert.Parameters.AddWithValue(StringTable.ParameterCoords(), snapshot.Contact);
        upsert.Parameters.AddWithValue(StringTable.ParameterUnits(), snapshot.Street);
        upsert.Parameters.AddWithValue(StringTable.ParameterDescription(), snapshot.Remarks);
        upsert.Parameters.AddWithValue(StringTable.ParameterUpdatedAt(), DateTime.Now.ToString(StringTable.TimestampFormat()));
        upsert.Parameters.AddWithValue(StringTable.ParameterEncryptedPayload(), encrypted);
        upsert.ExecuteNonQuery();
        AppendHistory(connection, transaction, snapshot.Identifier, before, encrypted);
        transaction.Commit();
      }
    }
  }

  /// <summary>
  /// Returns false for a blank code or an unknown key, changing nothing. Otherwise it deletes the
  /// row, records the delete in history and returns true.
  /// </summary>
  public static bool RemoveEntry(string code)
  {
    if (string.IsNullOrWhiteSpace(code)) return false;
    lock (Gate)
    {
      SqliteConnection connection = Database();
      using SqliteTransaction transaction = connection.BeginTransaction();
      string? deleted;
      using (SqliteCommand select = connection.CreateCommand())
      {
        select.Transaction = transaction;
        select.CommandText = StringTable.SelectExistingEncryptedEinsatzSql();
        select.Parameters.AddWithValue(StringTable.ParameterDomainKey(), code);
        deleted = select.ExecuteScalar() as string;
      }

      // Returning here disposes the transaction uncommitted, which simply releases it.
      if (deleted == null) return false;
      using (SqliteCommand command = connection.CreateCommand())
      {
        command.Transaction = transaction;
        command.CommandText = StringTable.DeleteEinsatzSql();
        command.Parameters.AddWithValue(StringTable.ParameterDomainKey(), code);
        command.ExecuteNonQuery();
      }
      // Resolves to the four-argument delete overload, which stores the full deleted payload, not
      // a diff.
      AppendHistory(connection, transaction, code, deleted);
      transaction.Commit();
    }
    return true;
  }

  private static void AppendHistory(
    SqliteConnection connection,
    SqliteTransaction transaction,
    string code,
    string deleted)
  {
    string action = StringTable.ActionDelete();
    string changedAt = DateTime.Now.ToString(StringTable.TimestampFormat());
    string actor = ActorName();
    // Equals the hash the live row had, so the chain keeps a verifiable copy of what was removed.
    string deletedHash = Hash(deleted);
    string previousHash = HeadHash(connection, transaction);
    using SqliteCommand command = connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText = StringTable.InsertHistoryRowSql();
    command.Parameters.AddWithValue(StringTable.ParameterChangedAt(), changedAt);
    command.Parameters.AddWithValue(StringTable.ParameterChangedBy(), actor);
    command.Parameters.AddWithValue(StringTable.ParameterDomainKey(), code);
    command.Parameters.AddWithValue(StringTable.ParameterAction(), action);
    command.Parameters.AddWithValue(StringTable.ParameterChangedFields(), StringTable.DifferenceFullDelete());
    command.Parameters.AddWithValue(StringTable.ParameterSnapshotAfterJson(), deleted);
    command.Parameters.AddWithValue(StringTable.ParameterRowHash(), deletedHash);
    command.Parameters.AddWithValue(StringTable.ParameterPreviousHash(), previousHash);
    command.Parameters.AddWithValue(
      StringTable.ParameterChainHash(),
      Hash(previousHash, changedAt, actor, code, action, StringTable.DifferenceFullDelete(), deleted, deletedHash));
    command.ExecuteNonQuery();
  }

  /// <summary>
  /// Returns the stored payload string for the key, as read by the existing-row select, or null
  /// when there is none. No hash is computed here.
  /// </summary>
  public static string? GetStoredHash(string code)
  {
    lock (Gate)
    {
      using SqliteCommand command = Database().CreateCommand();
      command.CommandText = StringTable.SelectExistingEncryptedEinsatzSql();
      command.Parameters.AddWithValue(StringTable.ParameterDomainKey(), code);
      return command.ExecuteScalar() as string;
    }
  }

  /// <summary>
  /// Returns the first column of each row from the query as a string, in the order the query gives.
  /// </summary>
  public static List<string> ListKeys()
  {
    List<string> payloads = [];
    lock (Gate)
    {
      using SqliteCommand command = Database().CreateCommand();
      command.CommandText = StringTable.QueryActiveEncryptedEinsaetzeSql();
      using SqliteDataReader reader = command.ExecuteReader();
      while (reader.Read()) payloads.Add(reader.GetString(0));
    }
    return payloads;
  }

  /// <summary>
  /// Same pattern as ListKeys with a different query. A non-string first column would make
  /// GetString throw.
  /// </summary>
  public static List<string> ListNames()
  {
    List<string> payloads = [];
    lock (Gate)
    {
      using SqliteCommand command = Database().CreateCommand();
      command.CommandText = StringTable.QueryChangedSnapshotsSql();
      using SqliteDataReader reader = command.ExecuteReader();
      while (reader.Read()) payloads.Add(reader.GetString(0));
    }
    return payloads;
  }

  public sealed class HistoryEntry
  {
    public long Id { get; init; }
    public DateTime Timestamp { get; init; }
    /// <summary>
    /// Defaults keep the string properties non-null when the initializer in LoadHistory does not
    /// set them.
    /// </summary>
    public string Title { get; init; } = StringTable.GetCachedString20();
    public string Owner { get; init; } = StringTable.GetCachedString20();
    public string Location { get; init; } = StringTable.GetCachedString20();
    public string Notes { get; init; } = StringTable.GetCachedString20();
  }

  public sealed class IntegrityReport
  {
    public bool IsValid { get; init; }
    public int RecordCount { get; init; }
    public int NameCount { get; init; }
    /// <summary>
    /// Holds one message per defect found. It is empty when IsValid is true.
    /// </summary>
    public List<string> Problems { get; init; } = new();
  }

  internal sealed class ConfigRecord
  {
    public string Identifier { get; set; } = StringTable.GetCachedString20();
    public DateTime UpdatedAt { get; set; }
    public string Label { get; set; } = StringTable.GetCachedString20();
    public string Region { get; set; } = StringTable.GetCachedString20();
    public string Contact { get; set; } = StringTable.GetCachedString20();
    public string Street { get; set; } = StringTable.GetCachedString20();
    public string Remarks { get; set; } = StringTable.GetCachedString20();

    /// <summary>
    /// Returns null for invalid JSON, a non-object root or a blank code. Optional fields that are
    /// missing or of the wrong kind fall back to default values instead.
    /// </summary>
    public static ConfigRecord? ParseDocument(string encrypted)
    {
      try
      {
        using JsonDocument document = JsonDocument.Parse(encrypted);
        JsonElement root = document.RootElement;
        string code = Text(root, StringTable.JsonCodeProperty());
        if (string.IsNullOrWhiteSpace(code)) return null;
        DateTime started = DateTime.MinValue;
        // TryGetDateTime accepts only ISO 8601 text. Anything else leaves UpdatedAt at
        // DateTime.MinValue.
        if (root.TryGetProperty(StringTable.JsonStartProperty(), out JsonElement start)) start.TryGetDateTime(out started);
        string description = StringTable.GetCachedString20();
        if (root.TryGetProperty(StringTable.JsonContentProperty(), out JsonElement content) && content.ValueKind == JsonValueKind.Object)
        {
          // Three text fields of the content object are joined with a separator and trimmed, so
          // missing fields leave only separators, which Trim strips from the ends.
          description = string.Join(
            StringTable.GetCachedString94(),
            [Text(content, StringTable.GetString5181()), Text(content, StringTable.JsonIdProperty()), Text(content, StringTable.GetString5183())]).Trim();
        }
        string units = StringTable.GetCachedString20();
        if (root.TryGetProperty(StringTable.JsonUnitsProperty(), out JsonElement array) && array.ValueKind == JsonValueKind.Array)
        {
          var values = new List<string>();
          foreach (JsonElement item in array.EnumerateArray())
          {
            // Array items that are not strings are skipped, not turned into text.
            if (item.ValueKind == JsonValueKind.String) values.Add(item.GetString() ?? StringTable.GetCachedString20());
          }
          units = string.Join(StringTable.GetCachedString59(), values);
        }
        return new ConfigRecord
        {
          Identifier = code,
          UpdatedAt = started,
          Label = Text(root, StringTable.GetCachedString38()),
          Region = description,
          Contact = Text(root, StringTable.JsonCoordinatesProperty()),
          Street = Text(root, StringTable.GetString5178()),
          Remarks = units
        };
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Only string-kind values count. Numbers, objects, null or a missing property all give the
    /// fallback value.
    /// </summary>
    private static string Text(JsonElement root, string name) =>
      root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
        ? value.GetString() ?? StringTable.GetCachedString20()
        : StringTable.GetCachedString20();
  }
}
