using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain
{
    /// <summary>
    /// Pool of decoded textures that outlives a single import and is kept under a size
    /// limit. Each texture is stored once, under the sha256 of its encoded bytes; a hit
    /// only refreshes the write time of the pooled files. The pool is its own folder
    /// (<see cref="Root"/>) with its own limit (<see cref="MaxBytes"/>). When a write may
    /// push the pool over the limit, the least recently used textures that this session
    /// did not use are removed. The maintenance started by
    /// <see cref="StartMaintenanceInBackground"/> does the same once per process, also
    /// takes old per-import folders (<see cref="LegacyFolder"/>) into account and removes
    /// stale work folders.
    /// </summary>
    public sealed class TextureStore
    {
        /// <summary>
        /// Limit used before another one is set.
        /// </summary>
        public const double DefaultLimitGigabytes = 2.0;

        /// <summary>Lowest limit <see cref="GigabytesToBytes"/> accepts.</summary>
        public const double MinLimitGigabytes = 0.5;

        /// <summary>Highest limit <see cref="GigabytesToBytes"/> accepts.</summary>
        public const double MaxLimitGigabytes = 500.0;

        /// <summary>
        /// A hit refreshes the write time of a pooled file only when it is older than this,
        /// so the least recently used order stays right without a write on every hit.
        /// </summary>
        private static readonly TimeSpan s_touchInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// Work folders older than this were left behind by interrupted runs and are
        /// removed by the maintenance.
        /// </summary>
        private static readonly TimeSpan s_staleWorkFolderAge = TimeSpan.FromDays(1);

        /// <summary>Subfolder of <see cref="Root"/> that holds the per-write work folders.</summary>
        private const string WorkFolderName = "tmp";

        /// <summary>Image extensions a pooled texture or an old per-import texture may have.</summary>
        private static readonly string[] s_textureExtensions = [".png", ".bmp"];

        /// <summary>
        /// Name of a pooled file: the 64 character sha256 key, then the extension or a part
        /// suffix. Anything that does not fit is not something to remove.
        /// </summary>
        private static readonly Regex s_entryName = new Regex(
                    @"^(?<key>[0-9a-f]{64})[._]", RegexOptions.Compiled);

        /// <summary>
        /// Lazy means the default root is resolved and created on first use of Default, not when
        /// the type loads.
        /// </summary>
        private static readonly Lazy<TextureStore> s_default = new Lazy<TextureStore>(
                    () => new TextureStore(ResolveDefaultRoot()));

        private static int s_maintenanceStarted;

        /// <summary>
        /// Shared per-process pool, rooted in the local application data folder.
        /// </summary>
        public static TextureStore Default { get => s_default.Value; }

        /// <summary>Folder the pool lives in, and therefore the folder of its limit.</summary>
        public string Root { get; }

        /// <summary>
        /// Old place of per-import texture folders; when set, its folders count as part of
        /// the pool and are removed, least recently used first, while the pool is over its
        /// limit. Null: nothing to clean up.
        /// </summary>
        public string LegacyFolder
        {
            get => Volatile.Read(ref _legacyFolder);
            set => Volatile.Write(ref _legacyFolder, value);
        }

        /// <summary>
        /// Only for the tests: invoked at the very start of each trim pass, so a test
        /// can write the next textures while a pass is in flight and then check that
        /// the over-limit bookkeeping is still right.
        /// </summary>
        internal Action? TrimPassStarted { get; set; }

        /// <summary>Current limit in bytes; <see cref="DefaultLimitGigabytes"/> of it at first.</summary>
        public long MaxBytes
        {
            get => Interlocked.Read(ref _maxBytes);
            set => Interlocked.Exchange(ref _maxBytes, value);
        }

        /// <summary>
        /// NaN falls back to the default; other values are clamped to 0.5 to 500 GB before
        /// conversion. Example: 2.0 gives 2 × 1,073,741,824 = 2,147,483,648 bytes, and 0.1 is
        /// raised to 0.5, which gives 536,870,912 bytes.
        /// </summary>
        public static long GigabytesToBytes(double gigabytes) =>
                    (long)Math.Round(Math.Clamp(double.IsNaN(gigabytes) ? DefaultLimitGigabytes : gigabytes,
                        MinLimitGigabytes, MaxLimitGigabytes) * (1024 * 1024 * 1024.0));

        public TextureStore(string root)
        {
            Root = root;
        }

        /// <summary>
        /// Stores the encoded image once under the sha256 of its bytes and returns the pooled
        /// color file and the separate cutout texture file (null when there is none). A hit
        /// only refreshes the write times of the pooled files; a new texture is written into
        /// a work folder first and then moved into the pool.
        /// </summary>
        public (string ColorFile, string SeparateTextureFile) Store(byte[] imageBytes)
        {
            string key = Convert.ToHexString(SHA256.HashData(imageBytes)).ToLowerInvariant();

            // Recorded before the lookup so that a trim pass running at the same time cannot
            // remove this texture between the check and its use.
            _usedThisSession.TryAdd(key, 0);

            // The stored extension is tried first, then the other known image extensions, so a
            // texture kept under another extension is still a hit.
            foreach (string imageExtension in ExtensionsByPreference())
            {
                string colorFile = EntryFile(key, string.Empty, imageExtension);

                if (File.Exists(colorFile))
                {
                    string textureFile = EntryFile(key, "_cutout", imageExtension);

                    // Both files are touched so that the color file and its cutout keep a similar
                    // last write time and age out together.
                    Touch(colorFile);
                    Touch(textureFile);

                    return (colorFile, File.Exists(textureFile) ? textureFile : null);
                }
            }

            string extension = Utils.StoredTextureExtension;
            string file = EntryFile(key, string.Empty, extension);
            string separateTextureFile = EntryFile(key, "_cutout", extension);
            string storeFolder = Path.Combine(Root, WorkFolderName);
            // Each write gets its own work folder named by a new GUID, so concurrent writes of the
            // same image never share intermediate files.
            string workFolder = Path.Combine(storeFolder, Guid.NewGuid().ToString("N"));

            CreateWorkFolder(workFolder);

            try
            {
                (string savedColorFile, string savedTextureFile) = Utils.SaveSeparatelyColorAndTransparency(imageBytes,
                    Path.Combine(workFolder, "image"));

                if (savedTextureFile is not null)
                {
                    // The cutout is published before the color file; a hit only looks for the
                    // color file, so it never finds a color file whose cutout has not arrived yet.
                    MoveIfAbsent(savedTextureFile, separateTextureFile);
                }

                MoveIfAbsent(savedColorFile, file);
            }
            finally
            {
                TryDeleteDirectory(workFolder, recursive: true);
                // Deleting without recursion removes the shared work root only when no other write
                // is using it.
                TryDeleteDirectory(storeFolder, recursive: false);
            }

            // The lengths are read from the pooled files, so a write that lost the race to another
            // process is counted at the size of the file that won.
            if (MayExceedLimit(LengthOf(file) + LengthOf(separateTextureFile)))
            {
                TrimToLimit();
            }

            return (file, File.Exists(separateTextureFile) ? separateTextureFile : null);
        }

        /// <summary>
        /// Trims the pool to its limit on the calling thread, unless a trim pass is already
        /// running. A request arriving while one is running is remembered instead of dropped
        /// and picked up by the running pass; <see cref="Interlocked"/> makes the
        /// turn-taking safe without asking the caller to wait.
        /// </summary>
        public void TrimToLimit()
        {
            // The request flag is set before trying to take the pass, so a pass that is just
            // finishing sees it in the outer loop condition and runs again rather than dropping
            // it.
            Volatile.Write(ref _trimRequested, 1);

            do
            {
                if (Interlocked.CompareExchange(ref _trimRunning, 1, 0) != 0)
                {
                    // Another pass is running and will pick the request up itself.
                    return;
                }

                try
                {
                    // Exchange clears the flag before TrimOnce runs, so a request made during
                    // TrimOnce sets it again and causes one more round.
                    while (Interlocked.Exchange(ref _trimRequested, 0) == 1)
                    {
                        TrimOnce();
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _trimRunning, 0);
                }
            } while (Volatile.Read(in _trimRequested) == 1);
        }

        /// <summary>
        /// Maintenance pass: waits for a running trim pass, then removes textures this
        /// session did not use until the pool is within its limit, the least recently used
        /// first, and removes stale work folders.
        /// </summary>
        public PruneResult Prune(DateTime utcNow)
        {
            // Unlike TrimToLimit this waits instead of returning, because the maintenance result
            // has to come from a pass that really ran.
            while (Interlocked.CompareExchange(ref _trimRunning, 1, 0) != 0)
            {
                // Wait for the trim pass that started before this one.
                Thread.Sleep(5);
            }

            PruneResult result;

            try
            {
                // This pass measures the whole pool, so any pending request is covered by it and
                // is cleared here.
                Interlocked.Exchange(ref _trimRequested, 0);

                result = TrimPool();

                RemoveStaleWorkFolders(utcNow);
            }
            finally
            {
                Interlocked.Exchange(ref _trimRunning, 0);
            }

            // Writes that happened while the maintenance pass was running are handled
            // right away, not left until the next import.
            if (Volatile.Read(in _trimRequested) == 1)
            {
                TrimToLimit();
            }

            return result;
        }

        /// <summary>
        /// Runs the maintenance once per process in the background and never throws;
        /// a failure is only logged. Process-wide, the first starter wins.
        /// </summary>
        /// <param name="legacyFolder">Old place of per-import texture folders, see
        /// <see cref="LegacyFolder"/>; Null: nothing.</param>
        public static void StartMaintenanceInBackground(string legacyFolder)
        {
            // Exchange lets exactly one caller per process go on; later calls return even when the
            // first run has failed.
            if (Interlocked.Exchange(ref s_maintenanceStarted, 1) == 1)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    TextureStore store = Default;
                    // The legacy folder is set before Prune so that this first pass already counts
                    // the old per-import folders.
                    store.LegacyFolder = legacyFolder;

                    PruneResult result = store.Prune(DateTime.UtcNow);

                    Log.Info($"[TEXTURE-STORE] {store.Root}: {result.EntriesKept} texture(s) kept " +
                        $"({ToMegabytes(result.BytesKept)} MB), {result.EntriesRemoved} removed " +
                        $"({ToMegabytes(result.BytesFreed)} MB, {result.LegacyFoldersRemoved} of them old " +
                        $"per-import folder(s)), limit {ToGigabytes(store.MaxBytes)} GB");
                }
                catch (Exception exception)
                {
                    Log.Warning("[TEXTURE-STORE] Maintenance failed: " + exception.Message);
                }
            });
        }

        private long _maxBytes = GigabytesToBytes(DefaultLimitGigabytes);

        private int _trimRunning;
        private int _trimRequested;
        private string _legacyFolder;

        /// <summary>
        /// Bytes this process wrote to the pool in total; lets a trim pass add what was
        /// written while it measured the pool.
        /// </summary>
        private long _bytesWritten;

        /// <summary>
        /// Size of the pool as measured by the last trim pass plus the writes since then;
        /// negative until a trim pass has measured the pool.
        /// </summary>
        private long _poolBytesEstimate = -1;

        /// <summary>
        /// Keys of the textures this process stored or hit: never removed by a trim pass,
        /// because a node placed seconds later would lose its texture.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _usedThisSession =
                    new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>Whether the warning about a pool over its limit was logged already.</summary>
        private int _overLimitWarned;

        private sealed class PoolEntry
        {
            public PoolEntry(string id, bool isLegacyFolder)
            {
                Id = id;
                IsLegacyFolder = isLegacyFolder;
                Files = new List<(string Path, long Length)>();
            }

            public string Id { get; }
            public bool IsLegacyFolder { get; }
            public List<(string Path, long Length)> Files { get; }
            public long Bytes { get; private set; }
            public DateTime LastUsedUtc { get; private set; } = DateTime.MinValue;

            public void Add(string path, long length, DateTime lastWriteUtc)
            {
                Files.Add((path, length));

                Bytes += length;

                if (lastWriteUtc > LastUsedUtc)
                {
                    LastUsedUtc = lastWriteUtc;
                }
            }
        }

        public readonly record struct PruneResult(
                    int EntriesRemoved,
                    long BytesFreed,
                    int EntriesKept,
                    long BytesKept,
                    int LegacyFoldersRemoved = 0);

        /// <summary>
        /// Local texture folder: in %LOCALAPPDATA% when it resolves, in the temp folder
        /// otherwise or when the first choice cannot be created.
        /// </summary>
        private static string ResolveDefaultRoot()
        {
            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // When the local application data folder is empty the temp folder is used from the
            // start; the catch below covers a folder that resolves but cannot be created.
            string root = string.IsNullOrEmpty(localApplicationData)
                ? Path.Combine(Path.GetTempPath(), "Trimble ValnoTec for Revit", "Textures")
                : Path.Combine(localApplicationData, "Trimble ValnoTec for Revit", "Textures");

            try
            {
                Directory.CreateDirectory(root);

                return root;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                string fallback = Path.Combine(Path.GetTempPath(), "Trimble ValnoTec for Revit", "Textures");

                Log.Warning(
                            $"[TEXTURE-STORE] Cannot use '{root}' ({exception.Message}); using '{fallback}'");

                // The fallback is not guarded; if it cannot be created either, the exception
                // reaches the first user of Default.
                Directory.CreateDirectory(fallback);

                return fallback;
            }
        }

        private string EntryFile(string key, string suffix, string extension)
        {
            return Path.Combine(Root, key + suffix + extension);
        }

        private static IEnumerable<string> ExtensionsByPreference()
        {
            string stored = Utils.StoredTextureExtension;

            yield return stored;

            foreach (string extension in s_textureExtensions)
            {
                if (!extension.Equals(stored, StringComparison.OrdinalIgnoreCase))
                {
                    yield return extension;
                }
            }
        }

        /// <summary>
        /// Creates the work folder, retrying a few times when the file system refuses it
        /// for a moment.
        /// </summary>
        private static void CreateWorkFolder(string workFolder)
        {
            // At most five attempts; the fifth failure is not caught by the filter and propagates
            // to the caller.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(workFolder);

                    return;
                }
                catch (Exception exception) when ((exception is IOException or UnauthorizedAccessException) && attempt < 5)
                {
                    // May have an antivirus scanner's lock on the work file; try again.
                }
            }
        }

        /// <summary>
        /// Publishes a work file under its pooled name unless that file exists already: a
        /// pooled texture is never replaced, because another node may already display it.
        /// When the pooled file is there, the work file is deleted.
        /// </summary>
        private static void MoveIfAbsent(string source, string target)
        {
            // A pooled file is never overwritten; the work copy is discarded instead.
            if (File.Exists(target))
            {
                // A concurrent process produced the same binary file already.
                File.Delete(source);

                return;
            }

            try
            {
                File.Move(source, target);
            }
            catch (IOException) when (File.Exists(target))
            {
                // Lost the race between the look and the publish; the winner stays.
                File.Delete(source);
            }
        }

        private static long LengthOf(string path)
        {
            try
            {
                FileInfo file = new FileInfo(path);

                // A file that is missing or unreadable counts as zero bytes, so the size
                // accounting never throws.
                return file.Exists ? file.Length : 0;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts a write; returns true when this write might have pushed the pool over the
        /// limit, that is when no trim pass has measured the pool yet or when the estimate
        /// plus the written length exceeds <see cref="MaxBytes"/>.
        /// </summary>
        private bool MayExceedLimit(long writtenBytes)
        {
            Interlocked.Add(ref _bytesWritten, writtenBytes);

            // Before the first measurement the estimate is negative, so every write asks for a
            // trim pass; that first pass sets the estimate.
            if (Interlocked.Read(in _poolBytesEstimate) < 0)
            {
                return true;
            }

            // Adds the write to the estimate and compares against the limit in one step. Example:
            // estimate 2,147,000,000 plus a 600,000 byte write passes the 2 GB limit of
            // 2,147,483,648 and starts a trim.
            return Interlocked.Add(ref _poolBytesEstimate, writtenBytes) > MaxBytes;
        }

        /// <summary>
        /// Sets the last write time of a pooled file to now when it is more than
        /// <see cref="s_touchInterval"/> old, so the least recently used order sees the hit.
        /// </summary>
        private static void Touch(string path)
        {
            try
            {
                FileInfo file = new FileInfo(path);

                // Only older than one hour gets a new time, so at most one write per hour per
                // file, and the least recently used order is never off by more than that interval.
                if (file.Exists && DateTime.UtcNow - file.LastWriteTimeUtc > s_touchInterval)
                {
                    file.LastWriteTimeUtc = DateTime.UtcNow;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An antivirus scanner still keeps the file open; a node can still bind it
                // for rendering, so the result does not change.
            }
        }

        private void TrimOnce()
        {
            try
            {
                PruneResult removed = TrimPool();

                // Logged only when something was removed, so a pass that found the pool within the
                // limit leaves no line.
                if (removed.EntriesRemoved > 0)
                {
                    Log.Info($"[TEXTURE-STORE] Over the {ToGigabytes(MaxBytes)} GB limit: {removed.EntriesRemoved} least recently used removed " +
                        $"({ToMegabytes(removed.BytesFreed)} MB), {removed.EntriesKept} kept ({ToMegabytes(removed.BytesKept)} MB)");
                }
            }
            catch (Exception exception)
            {
                Log.Warning(
                            "[TEXTURE-STORE] Trimming '" + Root + "' to its limit failed: " + exception.Message);
            }
        }

        private PruneResult TrimPool()
        {
            TrimPassStarted?.Invoke();

            // Read before the scan so that the difference taken at the end counts only writes made
            // while this pass ran.
            long startedBytesWritten = Interlocked.Read(in _bytesWritten);
            List<PoolEntry> pool = ScanPool();
            // The sum covers pooled textures and legacy folders together, so both count against
            // the one limit.
            long poolBytesNow = pool.Sum(entry => entry.Bytes);
            long maxBytes = MaxBytes;

            // Deleting is only ever a consequence of going over the limit: a pool that
            // fits keeps its textures, another import may rebind them right away.
            int entriesRemoved = 0, legacyFoldersRemoved = 0;
            long bytesFreed = 0;

            if (poolBytesNow > maxBytes)
            {
                // Oldest write time first; on a tie an old per-import folder goes before a pooled
                // texture, and the key or path breaks any remaining tie, so two passes over the
                // same files remove them in the same order.
                foreach (PoolEntry entry in pool.OrderBy(entry => entry.LastUsedUtc).ThenBy(entry => entry.IsLegacyFolder ? 0 : 1)
                        .ThenBy(entry => entry.Id, StringComparer.Ordinal))
                {
                    // Checked before each entry so removal stops as soon as the pool fits, not
                    // after the whole ordered list.
                    if (poolBytesNow <= maxBytes)
                    {
                        break;
                    }

                    // A texture this session stored or hit is skipped even while over the limit,
                    // so a pass can end above the limit; the warning below covers that case.
                    if (entry.IsLegacyFolder || !_usedThisSession.ContainsKey(entry.Id))
                    {
                        (long freedBytes, bool removedCompletely) = Remove(entry);

                        bytesFreed += freedBytes;
                        poolBytesNow -= freedBytes;

                        // Bytes freed by a partial removal still count, but the entry only counts
                        // as removed when all of it is gone.
                        if (removedCompletely)
                        {
                            entriesRemoved++;

                            if (entry.IsLegacyFolder)
                            {
                                legacyFoldersRemoved++;
                            }
                        }
                    }
                }
            }

            // The new estimate is the measured size after removals plus whatever other threads
            // wrote since this pass read _bytesWritten, so writes made during the scan are not
            // lost. Example: 1.8 GB left after removals and 40 MB written meanwhile gives 1.84 GB.
            Interlocked.Exchange(ref _poolBytesEstimate,
                        poolBytesNow + (Interlocked.Read(in _bytesWritten) - startedBytesWritten));

            // The warning is logged once per store instance, even if later passes are still over
            // the limit.
            if (poolBytesNow > maxBytes && Interlocked.Exchange(ref _overLimitWarned, 1) == 0)
            {
                Log.Warning(
                            $"[TEXTURE-STORE] The textures in use ({ToMegabytes(poolBytesNow)} MB) are more than the " +
                    $"{ToGigabytes(maxBytes)} GB limit. " +
                            "Those of this session stay until the next start, then the ones used longest ago are deleted; raise the limit in Import Settings to keep them.");
            }

            // Entries kept includes partly removed ones, because only whole removals are
            // subtracted.
            return new PruneResult(entriesRemoved, bytesFreed, pool.Count - entriesRemoved, poolBytesNow,
                        legacyFoldersRemoved);
        }

        /// <summary>
        /// The pool as it looks right now: each stored texture of this store and, when
        /// <see cref="LegacyFolder"/> is set, each old per-import folder is one removable
        /// unit; whatever does not fit the pattern is left alone.
        /// </summary>
        private List<PoolEntry> ScanPool()
        {
            List<PoolEntry> pool = new List<PoolEntry>();

            AddStoreEntries(pool);

            string? legacyFolder = LegacyFolder;

            if (legacyFolder is not null)
            {
                AddLegacyFolders(pool, legacyFolder);
            }

            return pool;
        }

        /// <summary>
        /// Groups the files directly in <see cref="Root"/> by their sha256 key; files whose
        /// name is not such a key are not considered and never removed.
        /// </summary>
        private void AddStoreEntries(List<PoolEntry> pool)
        {
            if (!Directory.Exists(Root))
            {
                return;
            }

            Dictionary<string, PoolEntry> byId = new Dictionary<string, PoolEntry>(StringComparer.Ordinal);

            foreach (FileInfo file in new DirectoryInfo(Root).EnumerateFiles())
            {
                System.Text.RegularExpressions.Match match = s_entryName.Match(file.Name);

                // Files whose name does not start with a 64-character lowercase hex key and then a
                // dot or underscore are never grouped or removed.
                if (!match.Success)
                {
                    continue;
                }

                string id = match.Groups["key"].Value;

                // The color file and the cutout share one key and so form one entry whose size is
                // the sum of both files.
                if (!byId.TryGetValue(id, out PoolEntry? entry))
                {
                    entry = new PoolEntry(id, isLegacyFolder: false);
                    byId[id] = entry;

                    pool.Add(entry);
                }

                entry.Add(file.FullName, file.Length, file.LastWriteTimeUtc);
            }
        }

        /// <summary>
        /// Per-import folders of the texture location this store replaced
        /// (<see cref="LegacyFolder"/>): each folder that holds only texture images, none of
        /// them named by a sha256, and no subfolders is one pool entry. Links and folders
        /// that contain the pool itself are skipped.
        /// </summary>
        private void AddLegacyFolders(List<PoolEntry> pool, string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            string root = NormalizeFolder(Root);

            foreach (DirectoryInfo candidate in new DirectoryInfo(folder).EnumerateDirectories())
            {
                // Compared after full normalization and case-insensitively, so the pool is
                // recognised whatever the trailing separator or case of the path.
                if (string.Equals(NormalizeFolder(candidate.FullName), root, StringComparison.OrdinalIgnoreCase))
                {
                    // Never treat the pool itself as an old per-import folder.
                    continue;
                }

                try
                {
                    // Links are skipped so that deletion never follows them out of the legacy
                    // folder; folders that contain the pool are skipped so the pool is never
                    // removed as part of one.
                    if (candidate.Attributes.HasFlag(FileAttributes.ReparsePoint) ||
                                Contains(candidate.FullName, Root))
                    {
                        continue;
                    }

                    if (candidate.EnumerateDirectories().Any())
                    {
                        continue;
                    }

                    FileInfo[] files = candidate.GetFiles();

                    // Any file that is not a texture image, or that has a pooled name, rules the
                    // whole folder out, so a folder with other content is never touched.
                    if (files.Length == 0 || files.Any(file => !IsTextureImage(file.Name) || s_entryName.IsMatch(file.Name)))
                    {
                        continue;
                    }

                    PoolEntry entry = new PoolEntry(candidate.FullName, isLegacyFolder: true);

                    foreach (FileInfo file in files)
                    {
                        entry.Add(file.FullName, file.Length, file.LastWriteTimeUtc);
                    }

                    pool.Add(entry);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    Log.Warning(
                                "[TEXTURE-STORE] Could not read the old texture folder '" + candidate.FullName + "': " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Removes an entry's files one by one. For a store entry the color file goes first;
        /// when it cannot be deleted the rest stays, and the removal stops as soon as this
        /// session uses the texture. An old per-import folder is removed whole once all its
        /// files are gone. The second value is whether the whole removable unit is gone.
        /// </summary>
        private (long FreedBytes, bool RemovedCompletely) Remove(PoolEntry entry)
        {
            long freedBytes = 0;
            bool removedCompletely = true;

            // A store entry removes its color file first; once the color file is gone a later
            // lookup misses and writes the texture again, so a leftover cutout file does no harm.
            foreach ((string file, long length) in entry.IsLegacyFolder ? entry.Files
                        : entry.Files.OrderBy(file => IsColorFile(file.Path, entry.Id) ? 0 : 1).ToList())
            {
                // Checked before each file, so a hit during the removal stops it before the next
                // file goes.
                if (!entry.IsLegacyFolder && _usedThisSession.ContainsKey(entry.Id))
                {
                    // Another import (another thread of this process) hit the texture
                    // while the entry was being removed: the rest of it stays, it got
                    // used.
                    removedCompletely = false;

                    break;
                }

                try
                {
                    File.Delete(file);
                    freedBytes += length;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // The file is open in a node currently being created (or in Revit)
                    // or is locked by an antivirus scanner just now.
                    removedCompletely = false;

                    // When the color file cannot be deleted the cutout is kept too, so a hit still
                    // finds both files.
                    if (!entry.IsLegacyFolder && IsColorFile(file, entry.Id))
                    {
                        break;
                    }
                }
            }

            // The folder is deleted only after every file in it was deleted, and without
            // recursion, so files that appeared meanwhile keep it in place.
            if (removedCompletely && entry.IsLegacyFolder)
            {
                try
                {
                    // Only an empty folder is removed.
                    Directory.Delete(entry.Id, false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    removedCompletely = false;

                    Log.Warning(
                                "[TEXTURE-STORE] Could not remove the old texture folder '" + entry.Id + "': " + exception.Message);
                }
            }

            return (freedBytes, removedCompletely);
        }

        /// <summary>
        /// Removes work folders older than <see cref="s_staleWorkFolderAge"/>, left behind
        /// by runs that did not finish; they are not part of the pool, so the size limit
        /// never sees them. The work root itself is removed when it is empty.
        /// </summary>
        private void RemoveStaleWorkFolders(DateTime utcNow)
        {
            string root = Path.Combine(Root, WorkFolderName);

            if (!Directory.Exists(root))
            {
                return;
            }

            foreach (string folder in Directory.EnumerateDirectories(root))
            {
                // The age comes from the folder's own write time and is compared with the utcNow
                // passed in; a folder younger than a day may belong to a write still running.
                if (utcNow - Directory.GetLastWriteTimeUtc(folder) > s_staleWorkFolderAge)
                {
                    TryDeleteDirectory(folder, recursive: true);
                }
            }

            TryDeleteDirectory(root, recursive: false);
        }

        /// <summary>
        /// Deletes a folder if it exists; a failure is ignored, because several processes
        /// may clean up the shared work folder at the same time.
        /// </summary>
        private static void TryDeleteDirectory(string directory, bool recursive)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A scanner grabbed the folder while emptying it; the next maintenance
                // or the next run removes it.
            }
        }

        private static bool IsColorFile(string path, string key) =>
                    Path.GetFileNameWithoutExtension(path).Equals(key, StringComparison.Ordinal);

        /// <summary>
        /// The extension check ignores case, so ".PNG" counts as a texture image.
        /// </summary>
        private static bool IsTextureImage(string file) =>
                    s_textureExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only the platform separator is trimmed; the result is used only for comparisons.
        /// </summary>
        private static string NormalizeFolder(string folder) =>
                    Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);

        private static bool Contains(string folder, string path)
        {
            string root = NormalizeFolder(folder);
            string full = NormalizeFolder(path);

            // The separator appended to the prefix means a sibling whose name only starts the
            // same, such as "Textures2", is not treated as inside "Textures".
            return full.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                        full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static string ToMegabytes(long bytes) =>
                    (bytes / (1024.0 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

        private static string ToGigabytes(long bytes) =>
                    (bytes / (1024.0 * 1024 * 1024)).ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture);
    }
}
