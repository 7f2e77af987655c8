/*
 * Keeps computed FFT data on disk in a shared cache folder, keyed by the analysis parameters. Each
 * entry is an XML file of metadata, named by a SHA-1 of the parameters, plus a raw .fft file of
 * concatenated chunks, named by a SHA-1 of its first and last 4096 bytes. A caller fills the
 * properties and DataArray and calls Save. Later, a lookup with the same parameters calls
 * LoadFftCache and then LoadData on the instance it returns. CheckCacheFolder trims the folder by
 * last-write time, and LoadData refreshes that time on every hit.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Text;

using BirdcallConfig;


namespace Cache {
    public class FftCache {
        [XmlIgnore]
        public const Int32 VERSION = 1;
        [XmlIgnore]
        public const Int32 SHA_DATA_LEN = 4096;

        /// <summary>
        /// Chunk bytes go only to the .fft file, never into the XML.
        /// </summary>
        [XmlIgnore]
        public Byte[][] DataArray;

        public Int32  Version              { get; set; }
        public String WaveFileHash         { get; set; }
        public Int32  FftWindowWidth       { get; set; }
        public Int32  BytesPerSample       { get; set; }
        public Int32  SampleRate           { get; set; }
        public Int32  TotalChunks          { get; set; }
        public Double TotalTimeSeconds     { get; set; }
        public Byte   MaxDb                { get; set; }
        public Byte   MinDb                { get; set; }

        public String CacheDataHash        { get; set; }


        public FftCache() {
            // XML deserialization overwrites this with the stored value, so LoadFftCache can
            // reject entries written under another VERSION.
            Version = VERSION;
        }

        public static void CheckCacheFolder() {
            var config = AppConfig.Instance;
            var folder = config.GlobalCachePath;
            var size = config.GlobalCacheSizeMb;
            // Newest first, so the most recently used entries count toward the budget before older
            // ones.
            var sortedList = new DirectoryInfo(folder).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            long totalSize = 0;

            foreach (var file in sortedList) {
                var p = Path.Combine(folder, file.ToString());

                // The file that crosses the limit is still kept. For example, with a 100 MB limit
                // and files of 60, 50 and 10 MB newest first, the first two are kept (total 110
                // MB) and the 10 MB file is deleted.
                if (totalSize > size * 1048576) {
                    try {
                        File.Delete(p);
                    } catch {
                        continue;
                    }
                } else {
                    totalSize += new FileInfo(Path.Combine(folder, file.ToString())).Length;
                }
            }
        }

        /// <summary>
        /// Hashes at most the first and last SHA_DATA_LEN bytes, not the whole file. Save computes
        /// CacheDataHash over the same byte ranges, so the two results match for an unchanged file.
        /// </summary>
        public static String ComputeFileHash(String fileName) {
            var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            Byte[] buffer = new Byte[SHA_DATA_LEN];
            Int32  readLen = fs.Read(buffer, 0, buffer.Length);

            SHA1 sha = SHA1.Create();
            sha.TransformBlock(buffer, 0, readLen, null, 0);

            // A short first read means the whole file is already hashed. Otherwise the last 4096
            // bytes are added, and these overlap the first block when the file is under 8192
            // bytes.
            if (readLen == buffer.Length) {
                fs.Seek(-buffer.Length, SeekOrigin.End);
                readLen = fs.Read(buffer, 0, buffer.Length);
                sha.TransformFinalBlock(buffer, 0, readLen);
            } else {
                sha.TransformFinalBlock(buffer, 0, 0);
            }

            fs.Close();

            return BitConverter.ToString(sha.Hash).Replace("-", String.Empty);
        }

        public String BuildParameterSHA() {
            // Plain concatenation. VERSION 1, width 512 and hash "AB12" give "1512AB12".
            String str = VERSION.ToString() + this.FftWindowWidth.ToString() + this.WaveFileHash;

            SHA1 sha1 = SHA1.Create();
            Byte[] hash = sha1.ComputeHash(Encoding.ASCII.GetBytes(str));

            return BitConverter.ToString(hash).Replace("-", String.Empty);
        }

        /// <summary>
        /// Uses this instance's parameters to locate the entry and returns a separate instance. It
        /// returns null when the entry is missing, unreadable, built from other parameters, or its
        /// .fft file fails the hash check. DataArray stays empty until LoadData is called on the
        /// result.
        /// </summary>
        public FftCache LoadFftCache() {
            FftCache cache = null;
            String sha1 = BuildParameterSHA();
            String cacheFolder = AppConfig.Instance.GlobalCachePath;
            String path = Path.Combine(cacheFolder, sha1 + ".xml");

            TextReader reader = null;
            Boolean found = false;

            if (File.Exists(path)) {
                try {
                    var serializer = new XmlSerializer(typeof(FftCache));
                    reader = new StreamReader(path);

                    cache = (FftCache) serializer.Deserialize(reader);

                    // BuildParameterSHA uses the constant, so this comparison checks
                    // FftWindowWidth and WaveFileHash, while Version is checked separately.
                    if (cache != null && cache.BuildParameterSHA() == sha1 && cache.Version == VERSION) {
                        String cachePath = Path.Combine(cacheFolder, cache.CacheDataHash + ".fft");

                        if (File.Exists(cachePath) && ComputeFileHash(cachePath) == cache.CacheDataHash)
                            found = true;
                    }
                } catch {
                } finally {
                    if (reader != null)
                        reader.Close();
                }
            }

            if (!found)
                return null;

            return cache;
        }

        public Boolean Save() {
            String cacheFolder = AppConfig.Instance.GlobalCachePath;
            String configPath = Path.Combine(cacheFolder, this.BuildParameterSHA() + ".xml");
            Boolean success = false;

            FileStream fs = null;
            TextWriter writer = null;

            try {
                var sha1 = SHA1.Create();
                Byte[] buffer = new Byte[SHA_DATA_LEN];
                Int32 remaining = 0;

                // Discard overflow from the beginning of the checksum...
                for (Int32 block = 0; block < TotalChunks && remaining < SHA_DATA_LEN; ++block) {
                    Byte[] data = DataArray[block];
                    // With 512-byte chunks, eight chunks fill the buffer. A larger chunk is cut at
                    // the buffer's end.
                    Int32 copyLen = (remaining + data.Length > SHA_DATA_LEN) ? SHA_DATA_LEN - remaining : data.Length;
                    Array.Copy(data, 0, buffer, remaining, copyLen);
                    remaining += copyLen;
                }

                sha1.TransformBlock(buffer, 0, remaining, null, 0);

                // If this is still not enough, then take data from the end of the cache...
                if (remaining == SHA_DATA_LEN) {
                    remaining = 0;
                    for (Int32 block = TotalChunks - 1; block >= 0 && remaining < SHA_DATA_LEN; --block) {
                        Byte[] data = DataArray[block];
                        Int32 copyLen = (remaining + data.Length > SHA_DATA_LEN) ? SHA_DATA_LEN - remaining : data.Length;
                        // Each earlier chunk lands just before the bytes already placed, so the
                        // buffer tail holds the data's final bytes in order.
                        Array.Copy(data, data.Length - copyLen, buffer, buffer.Length - remaining - copyLen, copyLen);
                        remaining += copyLen;
                    }

                    sha1.TransformFinalBlock(buffer, buffer.Length - remaining, remaining);
                } else {
                    sha1.TransformFinalBlock(buffer, 0, 0);
                }

                // Must be set before serializing, because the XML records which .fft file belongs
                // to it.
                CacheDataHash = BitConverter.ToString(sha1.Hash).Replace("-", String.Empty);
                fs = new FileStream(Path.Combine(cacheFolder, CacheDataHash + ".fft"), FileMode.Create);

                // Chunks are written back to back with no lengths. LoadData therefore assumes each
                // chunk is FftWindowWidth / 2 bytes.
                for (Int32 idx = 0; idx < TotalChunks; ++idx)
                    fs.Write(DataArray[idx], 0, DataArray[idx].Length);

                var serializer = new XmlSerializer(typeof(FftCache));
                writer = new StreamWriter(configPath);
                serializer.Serialize(writer, this);

                success = true;
            } catch {
                success = false;
            } finally {
                if (fs != null)
                    fs.Close();

                if (writer != null)
                    writer.Close();
            }

            return success;
        }

        public Boolean LoadData() {
            String cacheFolder = AppConfig.Instance.GlobalCachePath;
            FileStream fs = null;
            Boolean success = false;
            Boolean failure = false;
            Byte[][] data = null;
            String path = null;

            try {
                path = Path.Combine(cacheFolder, this.CacheDataHash + ".fft");
                fs = new FileStream(path, FileMode.Open);

                data = new Byte[this.TotalChunks][];

                for (Int32 idx = 0; idx < this.TotalChunks; ++idx) {
                    // For example, a window width of 1024 gives 512-byte chunks. A short read
                    // marks the file as truncated.
                    data[idx] = new Byte[FftWindowWidth / 2];
                    if (fs.Read(data[idx], 0, FftWindowWidth / 2) != FftWindowWidth / 2) {
                        failure = true;
                        break;
                    }
                }

                success = true;
            } catch {
            } finally {
                if (fs != null)
                    fs.Close();
            }

            success = success && !failure;

            if (success) {
                this.DataArray = data;

                // Refreshing write times keeps this entry among the newest, so CheckCacheFolder
                // deletes it last.
                File.SetLastWriteTimeUtc(Path.Combine(cacheFolder, this.BuildParameterSHA() + ".xml"), DateTime.UtcNow);
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            }

            return success;
        }
    }
}
