/*
 * Exercises FftCache against real files in throwaway folders under the temp path. Each test points
 * the shared AppConfig at a fresh folder, saves random chunks through Saved and reads them back
 * through Lookup, a new instance that carries only the recording hash and window width. The files
 * on disk are checked by the names the cache builds from its data hash and parameter hash. Other
 * tests cover the file hash, staleness, timestamp refresh, truncation and trimming the folder by
 * age.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using BirdcallConfig;
using Cache;
using Xunit;

// AppConfig.Instance is shared, so the tests that set it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]


namespace Cache.Tests {
    public class FftCacheTests : IDisposable {
        /// <summary>
        /// Every test instance gets its own root, which Dispose removes with everything NewFolder
        /// made beneath it.
        /// </summary>
        private readonly String root = Path.Combine(Path.GetTempPath(), "FftCacheTests-" + Guid.NewGuid());

        public void Dispose() {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Each call also repoints the shared cache path, so calling Saved again starts from an
        /// empty folder.
        /// </summary>
        private String NewFolder() {
            String folder = Path.Combine(root, Guid.NewGuid().ToString());
            AppConfig.Instance.GlobalCachePath = folder;
            return folder;
        }

        /// <summary>
        /// Uppercase hex with the dashes of BitConverter removed, the form the hash assertions
        /// compare against.
        /// </summary>
        private static String Sha1Hex(Byte[] data) {
            return BitConverter.ToString(SHA1.Create().ComputeHash(data)).Replace("-", String.Empty);
        }

        /// <summary>
        /// Seeded so every run writes the same bytes.
        /// </summary>
        private static Byte[] RandomBytes(Int32 length, Int32 seed) {
            var data = new Byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        // Saves chunks of 512 bytes, as a window width of 1024 gives, into a new cache folder.
        private FftCache Saved(Int32 chunks) {
            NewFolder();
            var cache = new FftCache { WaveFileHash = "ABC", FftWindowWidth = 1024, TotalChunks = chunks };
            // A different seed per chunk keeps the chunks distinct, so a mix-up in order would
            // fail the comparison.
            cache.DataArray = Enumerable.Range(0, chunks).Select(idx => RandomBytes(512, idx)).ToArray();
            Assert.True(cache.Save());
            return cache;
        }

        private static FftCache Lookup(FftCache saved, Int32 width = 1024) {
            // Nothing but the key is copied, so whatever the result holds came from disk; a miss
            // yields null.
            return new FftCache { WaveFileHash = saved.WaveFileHash, FftWindowWidth = width }.LoadFftCache();
        }

        private static String DataPath(FftCache cache) {
            return Path.Combine(AppConfig.Instance.GlobalCachePath, cache.CacheDataHash + ".fft");
        }

        private static String SettingsPath(FftCache cache) {
            return Path.Combine(AppConfig.Instance.GlobalCachePath, cache.BuildParameterSHA() + ".xml");
        }

        [Fact]
        public void SettingTheCachePathCreatesTheFolderThatSaveWritesTo() {
            String folder = Path.Combine(root, "new", "cache");
            AppConfig.Instance.GlobalCachePath = folder;

            var cache = new FftCache { WaveFileHash = "ABC", FftWindowWidth = 4, TotalChunks = 1, DataArray = new[] { new Byte[] { 1, 2 } } };

            Assert.True(cache.Save());
            Assert.True(File.Exists(Path.Combine(folder, cache.BuildParameterSHA() + ".xml")));
        }

        [Fact]
        public void ComputeFileHashHashesTheHeadAndTailOfALargeFile() {
            String path = Path.Combine(NewFolder(), "recording.wav");
            Byte[] data = RandomBytes(10000, 1);
            File.WriteAllBytes(path, data);
            String hash = FftCache.ComputeFileHash(path);

            // With 10000 bytes the expected hash covers bytes 0 to 4095 and 5904 to 9999, so byte
            // 5000 lies in neither and byte 9000 lies in the tail.
            Assert.Equal(Sha1Hex(data.Take(4096).Concat(data.Skip(10000 - 4096)).ToArray()), hash);

            data[5000] ^= 0xFF;
            File.WriteAllBytes(path, data);
            Assert.Equal(hash, FftCache.ComputeFileHash(path));

            data[9000] ^= 0xFF;
            File.WriteAllBytes(path, data);
            Assert.NotEqual(hash, FftCache.ComputeFileHash(path));
        }

        [Fact]
        public void ComputeFileHashHashesAllOfASmallFile() {
            String path = Path.Combine(NewFolder(), "recording.wav");
            Byte[] data = RandomBytes(1000, 2);
            File.WriteAllBytes(path, data);

            Assert.Equal(Sha1Hex(data), FftCache.ComputeFileHash(path));
        }

        // 4 chunks hold 2048 bytes, under 4096; 20 chunks hold 10240, over 8192.
        [Theory]
        [InlineData(4)]
        [InlineData(20)]
        public void SaveWritesFilesThatLoadBack(Int32 chunks) {
            FftCache saved = Saved(chunks);

            // The data file is the chunks laid end to end with nothing else in it.
            Assert.Equal(saved.DataArray.SelectMany(chunk => chunk).ToArray(), File.ReadAllBytes(DataPath(saved)));
            Assert.True(File.Exists(SettingsPath(saved)));

            FftCache loaded = Lookup(saved);
            Assert.True(loaded.LoadData());
            Assert.Equal(saved.DataArray, loaded.DataArray);
        }

        [Fact]
        public void LoadFftCacheReturnsTheStoredEntryOrNullWhenStale() {
            FftCache saved = Saved(4);
            FftCache loaded = Lookup(saved);
            Assert.Equal(saved.CacheDataHash, loaded.CacheDataHash);
            Assert.Equal(4, loaded.TotalChunks);

            // The same recording at another width is a different key, so no entry is found.
            Assert.Null(Lookup(saved, 2048));

            Byte[] data = File.ReadAllBytes(DataPath(saved));
            // Flipping a stored byte must make the entry stale even though its settings file is
            // untouched.
            data[0] ^= 0xFF;
            File.WriteAllBytes(DataPath(saved), data);
            Assert.Null(Lookup(saved));

            saved = Saved(4);
            File.WriteAllText(SettingsPath(saved), File.ReadAllText(SettingsPath(saved)).Replace("<Version>1<", "<Version>2<"));
            Assert.Null(Lookup(saved));

            saved = Saved(4);
            File.Delete(DataPath(saved));
            Assert.Null(Lookup(saved));
        }

        [Fact]
        public void LoadDataReadsTheChunksAndTouchesBothFiles() {
            FftCache saved = Saved(4);
            FftCache loaded = Lookup(saved);
            // An old write time makes the refresh by LoadData visible; CheckCacheFolder ranks
            // files by that time, so a loaded entry counts as recent.
            var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(DataPath(saved), old);
            File.SetLastWriteTimeUtc(SettingsPath(saved), old);

            Assert.True(loaded.LoadData());
            Assert.Equal(saved.DataArray, loaded.DataArray);
            Assert.True(File.GetLastWriteTimeUtc(DataPath(saved)) > old);
            Assert.True(File.GetLastWriteTimeUtc(SettingsPath(saved)) > old);
        }

        [Fact]
        public void LoadDataFailsOnATruncatedFileAndKeepsTheOldData() {
            FftCache saved = Saved(4);
            FftCache loaded = Lookup(saved);
            // 3 * 512 + 100 is 1636 bytes: three whole chunks and part of the fourth.
            using (var fs = new FileStream(DataPath(saved), FileMode.Open))
                fs.SetLength(3 * 512 + 100);
            // Giving the instance a known array lets Assert.Same show that a failed load leaves it
            // in place.
            loaded.DataArray = saved.DataArray;

            Assert.False(loaded.LoadData());
            Assert.Same(saved.DataArray, loaded.DataArray);
        }

        [Fact]
        public void CheckCacheFolderKeepsTheNewestFilesUpToTheLimit() {
            String folder = NewFolder();
            // The limit lives on the shared singleton, so it stays set for tests that run after
            // this one.
            AppConfig.Instance.GlobalCacheSizeMb = 1;
            // Each file is 512 KB; ordered newest first they are c, a, d, b, and only b, the
            // oldest, goes.
            var daysOld = new[] { Tuple.Create("a", 2), Tuple.Create("b", 4), Tuple.Create("c", 1), Tuple.Create("d", 3) };
            foreach (var file in daysOld) {
                String path = Path.Combine(folder, file.Item1);
                File.WriteAllBytes(path, new Byte[512 * 1024]);
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-file.Item2));
            }

            // c and a reach exactly 1 MB, which is not past the limit, so d is kept too.
            FftCache.CheckCacheFolder();
            Assert.Equal(new[] { "a", "c", "d" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));

            // A limit of 4096 MB is 2^32 bytes, which must not wrap around to nothing.
            AppConfig.Instance.GlobalCacheSizeMb = 4096;
            FftCache.CheckCacheFolder();
            Assert.Equal(3, Directory.GetFiles(folder).Length);
        }
    }
}
