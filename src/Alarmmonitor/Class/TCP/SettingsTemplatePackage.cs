/*
 * Builds and applies settings template packages: ZIP archives holding a manifest, chosen data
 * files and a partial copy of the XML settings file, optionally wrapped in password-based AES
 * encryption. Export and ExportBytes pick rows from the Categories table by key. File categories
 * are copied under an entry prefix, XML categories are gathered into one partial settings
 * document, and a manifest lists the chosen keys; the archive is encrypted last when a password is
 * given. ReadManifest and Import first pass the file through ReadPackageBytes, which decrypts only
 * when the header matches. Import backs up overwritten files, extracts files, merges XML sections
 * into the settings file and reloads running state, and ApplyPackageBytes runs that import on
 * received bytes using the categories named in the manifest.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Alarmmonitor.Class.Security;
using Localization;

namespace Alarmmonitor.Class.TCP
{
    public static class SettingsTemplatePackage
    {
        /// <summary>Package file extension — a ZIP archive.</summary>
        public const string FileExtension = ".amtpl";

        const string manifestEntryName = "manifest.json";
        const string settingsPartialEntryName = "data/Settings.partial.xml";

        // ---- password encryption (opt-in) ---------------------------------

        const string encryptionMagic = "AMTE";
        /// <summary>
        /// PBKDF2 iteration count; changing it derives a different key from the same password, so
        /// packages written with the old count would then fail as a wrong password.
        /// </summary>
        const int iterations = 100_000;
        /// <summary>
        /// Byte sizes that, after the 4-byte header, fix the packed layout Decrypt reads: salt at
        /// offsets 4 to 19, IV at 20 to 35, ciphertext from 36 on.
        /// </summary>
        const int saltBytes = 16;
        const int ivBytes = 16;
        /// <summary>
        /// 32 bytes gives a 256-bit AES key.
        /// </summary>
        const int keyBytes = 32;

        /// <summary>
        /// The same password and salt always yield the same key, which is why the salt is stored in
        /// the package: Decrypt rebuilds the key from it.
        /// </summary>
        static byte[] DeriveKey(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, keyBytes);

        // AES-256-CBC + PKCS7.
        static byte[] Encrypt(byte[] plain, string password)
        {
            // A fresh random salt and IV on every call make two encryptions of the same archive
            // with the same password differ.
            var salt = RandomNumberGenerator.GetBytes(saltBytes);
            var iv = RandomNumberGenerator.GetBytes(ivBytes);
            var key = DeriveKey(password, salt);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                using (var enc = aes.CreateEncryptor())
                {
                    // Aes defaults to CBC with PKCS7 padding, so the ciphertext grows to the next
                    // multiple of 16; a 1000-byte archive becomes 1008 bytes, and an exact 1024
                    // becomes 1040.
                    var ct = enc.TransformFinalBlock(plain, 0, plain.Length);
                    using (var ms = new MemoryStream())
                    {
                        // The header goes first so ReadPackageBytes can tell an encrypted package
                        // from a plain ZIP by its first four bytes.
                        ms.Write(System.Text.Encoding.ASCII.GetBytes(StringTable.aKN()));
                        ms.Write(salt);
                        ms.Write(iv);
                        ms.Write(ct);
                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Expects at least 36 bytes; ReadPackageBytes checks that length before calling.
        /// </summary>
        static byte[] Decrypt(byte[] packed, string password)
        {
            var salt = packed.AsSpan(4, saltBytes).ToArray();
            var iv = packed.AsSpan(20, ivBytes).ToArray();
            var ct = packed.AsSpan(36).ToArray();
            var key = DeriveKey(password, salt);

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor())
                {
                    // A wrong key normally fails the PKCS7 padding check and throws
                    // CryptographicException, which is turned into
                    // SettingsTemplateWrongPasswordException so callers can tell it from other
                    // errors.
                    try { return dec.TransformFinalBlock(ct, 0, ct.Length); }
                    catch (CryptographicException) { throw new SettingsTemplateWrongPasswordException(); }
                }
            }
        }

        static byte[] ReadPackageBytes(string filePath, string password)
        {
            // The whole file is read into memory because both the encrypted and plain paths need
            // the full byte array.
            var raw = File.ReadAllBytes(filePath);
            // Encrypted only when the file holds at least 36 bytes and starts with the header; a
            // 20-byte file is returned unchanged and treated as a plain ZIP.
            bool encrypted = raw.Length >= 36 && System.Text.Encoding.ASCII.GetString(raw, 0, 4) == StringTable.aKN();
            // A password passed with an unencrypted file is ignored.
            if (!encrypted) return raw;
            if (string.IsNullOrEmpty(password)) throw new SettingsTemplatePasswordRequiredException();
            return Decrypt(raw, password);
        }

        /// <summary>
        /// Each row has a Key used for selection and in the manifest, a Label, and a Group. Rows
        /// with RelativePaths copy files under the data directory. Rows with XmlSectionName copy a
        /// section of the settings file, either the whole section or, when XmlElementNames is set,
        /// only those child elements. Two rows can name the same section, one whole and one element
        /// list; export and import both handle the whole-section row first.
        /// </summary>
        public static readonly System.Collections.Generic.List<SettingsTemplateCategory> Categories = new()
        {
            new() { Key = StringTable.TextAt1245(),       Label = StringTable.aJF(),             Group = StringTable.aKs(), RelativePaths = new[] { StringTable.aci() } },
            new() { Key = StringTable.GetCachedString277(), Label = StringTable.GetCachedString277(), Group = StringTable.aKT(), RelativePaths = new[] { StringTable.aiY() } },
            new() { Key = StringTable.aKt(),              Label = StringTable.aiZ(),             Group = StringTable.aKT(), RelativePaths = new[] { StringTable.aiy() } },
            new() { Key = StringTable.aiw(),              Label = StringTable.aiw(),             Group = StringTable.aKU(), RelativePaths = new[] { StringTable.TextAt1279() } },
            new() { Key = StringTable.aiX(),              Label = StringTable.aiX(),             Group = StringTable.aKs(), RelativePaths = new[] { StringTable.aBk() } },
            new() { Key = StringTable.aix(),              Label = StringTable.aix(),             Group = StringTable.aKU(), RelativePaths = new[] { StringTable.abh() } },
            new() { Key = StringTable.Ps(),               Label = StringTable.aiz(),             Group = StringTable.aKU(), RelativePaths = new[] { StringTable.hP() } },
            new() { Key = StringTable.aKu(),              Label = StringTable.aJB(),             Group = StringTable.aKU(), RelativePaths = new[] { StringTable.TextAt1283() } },
            new() { Key = StringTable.aKV(),              Label = StringTable.aJD(),             Group = StringTable.aKU(), RelativePaths = new[] { StringTable.aJc() } },
            new() { Key = StringTable.aKv(),              Label = StringTable.aJa(),             Group = StringTable.aKW(), RelativePaths = new[] { StringTable.aJA() } },
            new() { Key = StringTable.aiu(),              Label = StringTable.aKw(),             Group = StringTable.aKW(), RelativePaths = new[] { StringTable.aiU() } },
            new() { Key = StringTable.acq(),              Label = StringTable.acq(),             Group = StringTable.aKs(), RelativePaths = new[] { StringTable.TextAt986() } },
            new() { Key = StringTable.wS(),               Label = StringTable.aJC(),             Group = StringTable.pA(),  RelativePaths = new[] { StringTable.aJb() } },
            new() { Key = StringTable.aKX(),              Label = StringTable.aiW(),             Group = StringTable.aKs(), RelativePaths = new[] { StringTable.aiv() } },
            new() { Key = StringTable.aKx(),              Label = StringTable.TextAt1063(),      Group = StringTable.aKs(), RelativePaths = new[] { StringTable.aiV() } },
            new() { Key = StringTable.aKY(),              Label = StringTable.aKy(),             Group = StringTable.aKT(), RelativePaths = new[] { StringTable.TextAt1088() } },
            new() { Key = StringTable.aKZ(),              Label = StringTable.aJG(),             Group = StringTable.aKW(), RelativePaths = new[] { StringTable.aJf() } },
            new() { Key = StringTable.pa(),               Label = StringTable.pa(),              Group = StringTable.aKW(), RelativePaths = new[] { StringTable.aiQ() } },
            new() { Key = StringTable.uT(),               Label = StringTable.air(),             Group = StringTable.aKW(), RelativePaths = new[] { StringTable.aiR() } },
            new() { Key = StringTable.GetCachedString15(), Label = StringTable.aJH(),            Group = StringTable.pA(),  RelativePaths = new[] { StringTable.aJg() } },
            new() { Key = StringTable.aKz(),              Label = StringTable.akA(),             Group = StringTable.aKW(), RelativePaths = new[] { StringTable.aiS(), StringTable.aiT() } },
            new() { Key = StringTable.aJE(),              Label = StringTable.aJE(),             Group = StringTable.aKT(), RelativePaths = new[] { StringTable.aJd() } },

            new() { Key = StringTable.aka(), Label = StringTable.akB(),               Group = StringTable.aKT(), XmlSectionName = StringTable.wa() },
            new() { Key = StringTable.akb(), Label = StringTable.GetCachedString195(), Group = StringTable.pA(),  XmlSectionName = StringTable.wK() },
            new() { Key = StringTable.akC(), Label = StringTable.akc(),               Group = StringTable.pA(),  XmlSectionName = StringTable.wS() },
            new() { Key = StringTable.akD(), Label = StringTable.akd(),               Group = StringTable.aKT(), XmlSectionName = StringTable.wZ() },
            new() { Key = StringTable.akE(), Label = StringTable.ake(),               Group = StringTable.pA(),  XmlSectionName = StringTable.xu() },
            new() { Key = StringTable.akF(), Label = StringTable.TextAt1059(),        Group = StringTable.aKW(), XmlSectionName = StringTable.Pz() },
            new() { Key = StringTable.akf(), Label = StringTable.akG(),               Group = StringTable.aKU(), XmlSectionName = StringTable.YA() },
            new() { Key = StringTable.akg(), Label = StringTable.TextAt1061(),        Group = StringTable.ur(),  XmlSectionName = StringTable.Yd() },
            new() { Key = StringTable.akH(), Label = StringTable.TextAt1058(),        Group = StringTable.pA(),  XmlSectionName = StringTable.TextAt1058() },
            new() { Key = StringTable.akh(), Label = StringTable.akI(),               Group = StringTable.aKT(), XmlSectionName = StringTable.Yr() },
            new() { Key = StringTable.aki(), Label = StringTable.akJ(),               Group = StringTable.aKT(), XmlSectionName = StringTable.akj() },
            new() { Key = StringTable.akK(), Label = StringTable.akk(),               Group = StringTable.aKT(), XmlSectionName = StringTable.YV() },
            new() { Key = StringTable.akL(), Label = StringTable.akl(),               Group = StringTable.aKU(), XmlSectionName = StringTable.TextAt1161() },
            new() { Key = StringTable.akM(), Label = StringTable.akm(),               Group = StringTable.aKT(), XmlSectionName = StringTable.yA() },
            new() { Key = StringTable.akN(), Label = StringTable.akn(),               Group = StringTable.aKT(), XmlSectionName = StringTable.ys() },
            new() { Key = StringTable.akO(), Label = StringTable.ako(),               Group = StringTable.aKT(), XmlSectionName = StringTable.yu() },
            new() { Key = StringTable.akP(), Label = StringTable.akp(),               Group = StringTable.aKT(), XmlSectionName = StringTable.Zc() },
            new() { Key = StringTable.akQ(), Label = StringTable.akq(),               Group = StringTable.aKT(), XmlSectionName = StringTable.Zp() },
            new() { Key = StringTable.akR(), Label = StringTable.akr(),               Group = StringTable.ur(),  XmlSectionName = StringTable.ZX() },
            new() { Key = StringTable.akS(), Label = StringTable.aks(),               Group = StringTable.aKW(), XmlSectionName = StringTable.wZ(), XmlElementNames = new[] { StringTable.Xu(), StringTable.XV(), StringTable.Xv(), StringTable.Xw(), StringTable.XX(), StringTable.Xx(), StringTable.XY(), StringTable.Xy(), StringTable.xA(), StringTable.xa(), StringTable.xB(), StringTable.xb(), StringTable.xC(), StringTable.xc(), StringTable.xD(), StringTable.XU(), StringTable.XW() } }
        };

        /// <summary>
        /// JSON manifest stored inside every package; ReadManifest returns it and ApplyPackageBytes
        /// uses its Categories to choose what to import.
        /// </summary>
        public sealed class Manifest
        {
            public int FormatVersion { get; set; } = 1;
            public DateTime ExportedAt { get; set; }
            public string SourceMachineName { get; set; } = StringTable.GetCachedString20();
            public string SourceVersion { get; set; } = StringTable.GetCachedString20();
            public System.Collections.Generic.List<string> Categories { get; set; } = new();
        }

        /// <summary>Exports the selected categories into a .amtpl file (password encryption when a password is given). dataDir is the running installation (normally "data").</summary>
        public static void Export(string filePath, System.Collections.Generic.IEnumerable<string> selectedKeys, string password = null, string dataDir = "data")
        {
            // The whole package is built in memory before anything is written, so a failure while
            // building leaves no partial file.
            File.WriteAllBytes(filePath, ExportBytes(selectedKeys, password, dataDir));
        }

        /// <summary>Same package as <see cref="Export"/>, as bytes.</summary>
        public static byte[] ExportBytes(System.Collections.Generic.IEnumerable<string> selectedKeys, string password = null, string dataDir = "data")
        {
            // Keys that match no row are ignored and duplicates collapse, and the rows keep the
            // order of Categories, not the order given.
            var selected = new System.Collections.Generic.HashSet<string>(selectedKeys);
            var categories = Categories.Where(c => selected.Contains(c.Key)).ToList();

            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed, which is
                // when ZipArchive writes its central directory.
                using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
                {
                    // OrderBy on a bool puts false first, so whole-section rows are written before
                    // element-list rows that may share their section.
                    var settingsCats = categories
                        .Where(c => c.XmlSectionName != null)
                        .OrderBy(c => c.XmlElementNames != null)
                        .ToList();

                    if (settingsCats.Count > 0)
                    {
                        var settingsPath = Path.Combine(dataDir, StringTable.ain());
                        // Without a settings file an empty document with the root element is used,
                        // so every XML section is skipped and the partial document stays empty.
                        var source = File.Exists(settingsPath) ? System.Xml.Linq.XDocument.Load(settingsPath) : new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement(StringTable.zC()));
                        var partialRoot = new System.Xml.Linq.XElement(StringTable.zC());

                        foreach (var c in settingsCats)
                        {
                            // Sections absent from the source are left out of the partial document
                            // rather than written empty.
                            var src = source.Root?.Element(c.XmlSectionName);
                            if (src == null) continue;

                            // When a whole-section row already created this section, an
                            // element-list row for the same section reuses it.
                            var dst = partialRoot.Element(c.XmlSectionName);
                            if (dst == null)
                            {
                                dst = new System.Xml.Linq.XElement(c.XmlSectionName);
                                partialRoot.Add(dst);
                            }

                            if (c.XmlElementNames == null)
                            {
                                // whole section — replace everything inside
                                dst.ReplaceNodes(src.Elements().Select(e => new System.Xml.Linq.XElement(e)));
                            }
                            else
                            {
                                // only individual elements within the section
                                foreach (var en in c.XmlElementNames)
                                {
                                    var elem = src.Element(en);
                                    if (elem == null) continue;
                                    // Elements already copied by a whole-section row are not added
                                    // a second time.
                                    if (dst.Element(en) != null) continue;
                                    dst.Add(new System.Xml.Linq.XElement(elem));
                                }
                            }
                        }

                        var partialDoc = new System.Xml.Linq.XDocument(partialRoot);
                        // Called on the partial document before it is saved; Import calls
                        // SecretStore.MakeLocal on it after reading.
                        SecretStore.MakePortable(partialDoc);

                        // Written whenever an XML category is selected, even if every section was
                        // skipped.
                        var entry = zip.CreateEntry(StringTable.aKn());
                        using (var stream = entry.Open())
                            partialDoc.Save(stream);
                    }

                    // files
                    foreach (var c in categories.Where(c => c.RelativePaths != null))
                    {
                        foreach (var rel in c.RelativePaths)
                        {
                            var src = Path.Combine(dataDir, rel);
                            // Missing files are skipped without error, but their category key
                            // still goes into the manifest.
                            if (!File.Exists(src)) continue;
                            // Entry names are the prefix plus the relative path, the same name
                            // Import looks up.
                            zip.CreateEntryFromFile(src, StringTable.aKO() + rel);
                        }
                    }

                    // manifest
                    var manifest = new Manifest
                    {
                        ExportedAt = DateTime.Now,
                        SourceMachineName = Environment.MachineName,
                        SourceVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? StringTable.GetCachedString20(),
                        Categories = categories.Select(c => c.Key).ToList()
                    };
                    // The manifest lists every selected key, not only those whose files or
                    // sections were found.
                    var manifestEntry = zip.CreateEntry(StringTable.aKo());
                    using (var stream = manifestEntry.Open())
                    using (var sw = new StreamWriter(stream, System.Text.Encoding.UTF8))
                        sw.Write(Json.WriteIndented(manifest));
                }

                // Read only after the archive's using block, because the ZIP is incomplete until
                // it is disposed.
                var plain = ms.ToArray();
                // Null or empty password returns the plain ZIP bytes.
                return string.IsNullOrEmpty(password) ? plain : Encrypt(plain, password);
            }
        }

        /// <summary>Imports a template package given as bytes and reloads the affected data. The bytes are written to a temp file, applied, and the temp file removed.</summary>
        public static RemoteSettingsApplyResult ApplyPackageBytes(byte[] packageBytes)
        {
            // A Guid in the name keeps concurrent calls from sharing one temp file.
            var tmp = Path.Combine(Path.GetTempPath(), StringTable.aKP() + Guid.NewGuid().ToString(StringTable.GD()) + StringTable.TextAt1109());
            try
            {
                File.WriteAllBytes(tmp, packageBytes);
                // ReadManifest is called without a password, so an encrypted package throws
                // SettingsTemplatePasswordRequiredException here.
                var manifest = ReadManifest(tmp);
                // A package without a manifest entry is rejected before anything is changed.
                if (manifest == null) throw new InvalidDataException(StringTable.aKp());

                // Manifest keys unknown to this installation's Categories are dropped silently.
                var selected = Categories.Where(c => manifest.Categories.Contains(c.Key)).ToList();
                // Imports every category the manifest names, with no password, into the data
                // directory given by that string.
                Import(tmp, selected.Select(c => c.Key), null, StringTable.GetCachedString232());

                var result = new RemoteSettingsApplyResult
                {
                    TargetName = NetworkLicenseHelper.GetCustomerName(),
                    TargetMachineId = RemoteSettingsReload.OwnMachineId(),
                    Applied = selected.Select(c => c.Label).ToList(),
                    RestartRecommended = selected.Any(c => c.XmlSectionName != null)
                };
                Log.AddLine(StringTable.aKQ() + string.Join(StringTable.GetCachedString55(), result.Applied), Log.Mode.most, StringTable.TextAt955(), null, null, default(TimeSpan), null, StringTable.aKq(), StringTable.aKR());
                return result;
            }
            finally
            {
                // Delete failures are swallowed so that they cannot hide the result or the
                // exception of the import.
                try { File.Delete(tmp); } catch { }
            }
        }

        /// <summary>Reads only the manifest from a package file. With a password it is decrypted first (no password + encrypted file throws SettingsTemplatePasswordRequiredException).</summary>
        public static Manifest ReadManifest(string filePath, string password = null)
        {
            // Decrypts first when needed, so a wrong password throws here just as it does on
            // import.
            var bytes = ReadPackageBytes(filePath, password);
            using (var ms = new MemoryStream(bytes))
            using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
            {
                var entry = zip.GetEntry(StringTable.aKo());
                // Null signals a ZIP without a manifest entry; callers must check for it.
                if (entry == null) return null;
                using (var stream = entry.Open())
                using (var sr = new StreamReader(stream, System.Text.Encoding.UTF8))
                    return Json.Read<Manifest>(sr.ReadToEnd());
            }
        }

        /// <summary>
        /// Imports a template file. Existing files are backed up first into a time-stamped backup directory,
        /// then the file entries are copied over and the XML subtrees are merged into the settings file.
        /// Returns the backup directory when anything was backed up.
        /// </summary>
        public static string Import(string filePath, System.Collections.Generic.IEnumerable<string> selectedKeys, string password = null, string dataDir = "data")
        {
            var selected = new System.Collections.Generic.HashSet<string>(selectedKeys);
            // Unknown keys are ignored and rows keep the order of Categories.
            var categories = Categories.Where(c => selected.Contains(c.Key)).ToList();

            // The backup directory name holds the current time, and it is only created when a file
            // is actually backed up.
            var backupDir = Path.Combine(dataDir, StringTable.aKr(), System.DateTime.Now.ToString(StringTable.aKS()));
            bool anyBackupMade = false;

            // password-protected packages are decrypted in memory first
            var packageBytes = ReadPackageBytes(filePath, password);

            // Copies an existing file under the backup directory with the same relative path and
            // marks that a backup exists; files that do not yet exist are skipped.
            void BackupIfExists(string relativePath)
            {
                var src = Path.Combine(dataDir, relativePath);
                if (!File.Exists(src)) return;
                var dst = Path.Combine(backupDir, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(dst) ?? backupDir);
                // Overwrites an earlier backup of the same file in the same backup directory.
                File.Copy(src, dst, true);
                anyBackupMade = true;
            }

            using (var ms = new MemoryStream(packageBytes))
            using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
            {
                // files first
                foreach (var c in categories.Where(c => c.RelativePaths != null))
                {
                    foreach (var rel in c.RelativePaths)
                    {
                        // Only files present in the package are backed up and replaced; local
                        // files of a selected category that the package lacks are left as they
                        // are.
                        var entry = zip.GetEntry(StringTable.aKO() + rel);
                        if (entry == null) continue;

                        // Backup comes before extraction, since ExtractToFile overwrites the
                        // original.
                        BackupIfExists(rel);

                        var dst = Path.Combine(dataDir, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dst) ?? dataDir);
                        entry.ExtractToFile(dst, true);
                    }
                }

                // XML subtrees
                bool settingsTouched = false;
                var settingsCats = categories.Where(c => c.XmlSectionName != null).ToList();
                if (settingsCats.Count > 0)
                {
                    // A package without the partial settings entry leaves the settings file
                    // unchanged.
                    var partialEntry = zip.GetEntry(StringTable.aKn());
                    if (partialEntry != null)
                    {
                        using (var stream = partialEntry.Open())
                        using (var sr = new StreamReader(stream, System.Text.Encoding.UTF8))
                        {
                            var partialDoc = System.Xml.Linq.XDocument.Parse(sr.ReadToEnd());
                            // Called before merging, so the merged settings get what MakeLocal
                            // produces rather than the package form.
                            SecretStore.MakeLocal(partialDoc);

                            // The settings file is backed up before it is loaded and rewritten.
                            BackupIfExists(StringTable.ain());

                            var settingsPath = Path.Combine(dataDir, StringTable.ain());
                            // With no settings file, merging starts from an empty document with
                            // the root element, and that result is saved.
                            var target = File.Exists(settingsPath) ? System.Xml.Linq.XDocument.Load(settingsPath) : new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement(StringTable.zC()));

                            // Whole sections replace first, so element-list rows for the same
                            // section then overwrite single elements inside the imported section.
                            foreach (var c in settingsCats.OrderBy(c => c.XmlElementNames != null))
                            {
                                var partialSection = partialDoc.Root?.Element(c.XmlSectionName);
                                if (partialSection == null) continue;

                                if (c.XmlElementNames == null)
                                {
                                    // The old section is removed and the imported copy appended,
                                    // so the section moves to the end of the root element.
                                    target.Root.Element(c.XmlSectionName)?.Remove();
                                    target.Root.Add(new System.Xml.Linq.XElement(partialSection));
                                    settingsTouched = true;
                                }
                                else
                                {
                                    var targetSection = target.Root.Element(c.XmlSectionName);
                                    // An element-list row can create its section when the target
                                    // file lacks it.
                                    if (targetSection == null)
                                    {
                                        targetSection = new System.Xml.Linq.XElement(c.XmlSectionName);
                                        target.Root.Add(targetSection);
                                    }

                                    foreach (var en in c.XmlElementNames)
                                    {
                                        var elem = partialSection.Element(en);
                                        if (elem == null) continue;
                                        // Each listed element is removed and re-added, ending up
                                        // at the end of its section; listed elements missing from
                                        // the package keep their local value.
                                        targetSection.Element(en)?.Remove();
                                        targetSection.Add(new System.Xml.Linq.XElement(elem));
                                        settingsTouched = true;
                                    }
                                }
                            }

                            // The settings file is written whenever the partial entry exists, even
                            // if no section matched.
                            Directory.CreateDirectory(dataDir);
                            target.Save(settingsPath);
                        }
                    }
                }

                // make the running instance pick up the new settings
                if (settingsTouched) Settings.LoadXML();
                // Runs on every import, including one that only copied files.
                RemoteSettingsReload.ReloadAll();

                // The backup directory is returned only if at least one file was copied into it;
                // otherwise the Manifest default string is returned.
                return anyBackupMade ? backupDir : StringTable.GetCachedString20();
            }
        }
    }
}
