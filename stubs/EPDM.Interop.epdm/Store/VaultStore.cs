// Stand-in for the vault server's storage: keeps each vault's data in a folder on disk.
// Layout: <data>/<Vault>/vault.json (VaultData), <data>/<Vault>/content/<fileId>_<version> (file
// bytes per version), <data>/<Vault>/local/<Vault>/ (the local view: real folders, local copies).
// <data> comes from $VAULT_DATA_PATH, else the appSettings key VaultDataPath (relative to the app
// base), else App_Data/vaultdata under the app base. An empty data folder is seeded from SampleVault/.
// The app domains of one process (the two web apps) share the data folder: each transaction holds
// a lock file, reloads vault.json when it changed on disk and writes it back atomically. (Mono
// enforces the lock file's sharing mode within a process only.)
namespace EPDM.Interop.epdm.Server
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json;

    public static class VaultStore
    {
        public const string SampleFolderName = "SampleVault";

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, CacheEntry> Cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static string _dataPath;

        [ThreadStatic] private static int _depth;
        [ThreadStatic] private static FileStream _lockFile;

        private class CacheEntry
        {
            public VaultData Data;
            public long Stamp;
            public long Length;
        }

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        /// <summary>The data folder ($VAULT_DATA_PATH, else the VaultDataPath setting), made when first asked for.</summary>
        public static string DataPath
        {
            get
            {
                if (_dataPath == null)
                {
                    // The start command hands both web apps one folder through VAULT_DATA_PATH.
                    string setting = Environment.GetEnvironmentVariable("VAULT_DATA_PATH") ?? ConfigurationManager.AppSettings["VaultDataPath"];
                    string path = ResolvePath(string.IsNullOrEmpty(setting) ? Path.Combine("App_Data", "vaultdata") : setting);
                    Directory.CreateDirectory(path);
                    _dataPath = path;
                }
                return _dataPath;
            }
        }

        /// <summary>The sample vault definition: appSettings VaultSamplePath, else bin/SampleVault under the app base, else next to this assembly.</summary>
        public static string SamplePath
        {
            get
            {
                string setting = ConfigurationManager.AppSettings["VaultSamplePath"];
                if (!string.IsNullOrEmpty(setting))
                {
                    return ResolvePath(setting);
                }
                string[] candidates =
                {
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", SampleFolderName),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SampleFolderName),
                    Path.Combine(Path.GetDirectoryName(typeof(VaultStore).Assembly.Location), SampleFolderName)
                };
                return candidates.FirstOrDefault(c => File.Exists(Path.Combine(c, "vault.json"))) ?? candidates[candidates.Length - 1];
            }
        }

        // ---- vaults ----

        /// <summary>The names of the vaults in the data folder (seeding it first when it has none).</summary>
        public static List<string> VaultNames()
        {
            return Locked(() =>
            {
                List<string> names = ListVaults();
                if (names.Count == 0)
                {
                    Seed();
                    names = ListVaults();
                }
                return names;
            });
        }

        /// <summary>Runs a read-only query on a vault's data. Don't change the data or keep it beyond the call.</summary>
        public static T Read<T>(string vaultName, Func<VaultData, T> query)
        {
            return Locked(() => query(Load(vaultName)));
        }

        /// <summary>Runs a change on a vault's data and saves it; if the change throws, nothing is saved.</summary>
        public static T Write<T>(string vaultName, Func<VaultData, T> change)
        {
            return Locked(() =>
            {
                VaultData data = Load(vaultName);
                T result;
                try
                {
                    result = change(data);
                }
                catch
                {
                    Cache.Remove(vaultName);    // drop the half-changed copy; the next call reloads
                    throw;
                }
                Save(data);
                return result;
            });
        }

        /// <summary>The folder holding one vault's files (vault.json, content/, local/).</summary>
        public static string VaultFolder(string vaultName)
        {
            return Path.Combine(DataPath, vaultName);
        }

        /// <summary>The local view root of a vault: it ends with the vault name, as the product expects.</summary>
        public static string LocalRoot(string vaultName)
        {
            return Path.Combine(VaultFolder(vaultName), "local", vaultName);
        }

        // ---- locking ----

        /// <summary>Runs an action holding the data folder's lock (reentrant on the same thread).</summary>
        public static T Locked<T>(Func<T> action)
        {
            lock (Gate)
            {
                if (_depth == 0)
                {
                    _lockFile = AcquireLockFile();
                }
                _depth++;
                try
                {
                    return action();
                }
                finally
                {
                    if (--_depth == 0)
                    {
                        _lockFile.Dispose();
                        _lockFile = null;
                    }
                }
            }
        }

        // The lock file is held open without sharing; the process's other app domains wait for it.
        private static FileStream AcquireLockFile()
        {
            string path = Path.Combine(DataPath, ".lock");
            DateTime giveUp = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow > giveUp)
                    {
                        throw;
                    }
                    Thread.Sleep(10);
                }
            }
        }

        // ---- load and save (under the lock) ----

        private static List<string> ListVaults()
        {
            if (!Directory.Exists(DataPath))
            {
                return new List<string>();
            }
            return Directory.GetDirectories(DataPath)
                .Where(d => File.Exists(Path.Combine(d, "vault.json")))
                .Select(d => Path.GetFileName(d))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static VaultData Load(string vaultName)
        {
            CacheEntry entry;
            if (vaultName != null && Cache.TryGetValue(vaultName, out entry))
            {
                FileInfo cached = new FileInfo(Path.Combine(VaultFolder(entry.Data.Name), "vault.json"));
                if (cached.Exists && entry.Stamp == cached.LastWriteTimeUtc.Ticks && entry.Length == cached.Length)
                {
                    return entry.Data;
                }
            }
            string name = VaultNames().FirstOrDefault(n => VaultData.Same(n, vaultName));
            if (name == null)
            {
                throw new VaultNotFoundException(vaultName);
            }
            FileInfo info = new FileInfo(Path.Combine(VaultFolder(name), "vault.json"));
            VaultData data = JsonConvert.DeserializeObject<VaultData>(File.ReadAllText(info.FullName, Encoding.UTF8), JsonSettings);
            data.Name = name;
            data.RootPath = LocalRoot(name);
            data.ContentPath = Path.Combine(VaultFolder(name), "content");
            Cache[name] = new CacheEntry { Data = data, Stamp = info.LastWriteTimeUtc.Ticks, Length = info.Length };
            return data;
        }

        private static void Save(VaultData data)
        {
            string folder = VaultFolder(data.Name);
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, "vault.json");
            string temp = target + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(data, JsonSettings), new UTF8Encoding(false));
            if (File.Exists(target))
            {
                File.Replace(temp, target, null);
            }
            else
            {
                File.Move(temp, target);
            }
            FileInfo info = new FileInfo(target);
            Cache[data.Name] = new CacheEntry { Data = data, Stamp = info.LastWriteTimeUtc.Ticks, Length = info.Length };
        }

        // ---- seeding ----

        /// <summary>
        /// Copies the sample vault into the data folder: vault.json (same schema; each version's
        /// ContentFile names a file under files/) becomes the vault's data, the contents become
        /// its version blobs, and the local view gets the folder tree.
        /// </summary>
        private static void Seed()
        {
            string sample = SamplePath;
            string json = Path.Combine(sample, "vault.json");
            if (!File.Exists(json))
            {
                return;
            }
            VaultData data = JsonConvert.DeserializeObject<VaultData>(File.ReadAllText(json, Encoding.UTF8), JsonSettings);
            if (string.IsNullOrEmpty(data.Id))
            {
                data.Id = Guid.NewGuid().ToString().ToUpperInvariant();
            }
            data.RootPath = LocalRoot(data.Name);
            data.ContentPath = Path.Combine(VaultFolder(data.Name), "content");
            foreach (FileData file in data.Files)
            {
                foreach (VersionData version in file.Versions)
                {
                    string source = Path.Combine(sample, "files", (version.ContentFile ?? data.FolderRelPath(file.FolderId) + "/" + file.Name).Replace('/', Path.DirectorySeparatorChar));
                    data.WriteContent(file, version, File.ReadAllBytes(source));
                }
            }
            int maxId = new[] { 0 }
                .Concat(data.Users.Select(x => x.Id)).Concat(data.Groups.Select(x => x.Id))
                .Concat(data.Folders.Select(x => x.Id)).Concat(data.Files.Select(x => x.Id))
                .Concat(data.Variables.Select(x => x.Id)).Concat(data.Cards.Select(x => x.Id))
                .Concat(data.Cards.SelectMany(c => c.Controls).Select(x => x.Id))
                .Concat(data.Workflows.Select(x => x.Id)).Concat(data.Workflows.SelectMany(w => w.States).Select(x => x.Id))
                .Concat(data.Workflows.SelectMany(w => w.Transitions).Select(x => x.Id))
                .Concat(data.BomLayouts.Select(x => x.Id)).Concat(data.BomLayouts.SelectMany(b => b.Columns).Select(x => x.Id))
                .Concat(data.Boms.Select(x => x.Id)).Max();
            data.NextId = Math.Max(data.NextId, maxId + 1);
            foreach (FolderData folder in data.Folders)
            {
                Directory.CreateDirectory(data.FolderLocalPath(folder.Id));
            }
            Save(data);
        }

        // ---- helpers ----

        /// <summary>A setting's path made absolute against the app base ("~/" allowed).</summary>
        private static string ResolvePath(string path)
        {
            if (path.StartsWith("~/") || path.StartsWith("~\\"))
            {
                path = path.Substring(2);
            }
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }
    }

    /// <summary>Thrown by VaultStore when no vault has the name asked for.</summary>
    public class VaultNotFoundException : Exception
    {
        public VaultNotFoundException(string vaultName)
            : base("Vault not found: " + vaultName)
        {
            VaultName = vaultName;
        }

        public string VaultName { get; private set; }
    }
}
