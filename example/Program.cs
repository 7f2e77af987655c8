/*
 * Round-trips one recording through the FFT cache from the command line. A lookup keyed on the
 * recording's file hash and the window width either loads the stored chunks or, on a miss, cuts
 * the recording into chunks and saves them as a new entry; either way the cache folder is then
 * trimmed to its size limit and listed.
 */
using System;
using System.IO;

using BirdcallConfig;
using Cache;


namespace Example {
    public class Program {
        public static Int32 Main(String[] args) {
            if (args.Length < 2) {
                Console.WriteLine("usage: dotnet run --project example -- <recording file> <cache folder> [window width, default 1024]");
                return 1;
            }

            // Set before any cache call, because the setter creates the folder that saving writes
            // into.
            AppConfig.Instance.GlobalCachePath = args[1];
            Int32 width = (args.Length > 2) ? Int32.Parse(args[2]) : 1024;

            String hash = FftCache.ComputeFileHash(args[0]);
            Console.WriteLine("recording hash: " + hash);

            var fft = new FftCache { WaveFileHash = hash, FftWindowWidth = width };
            FftCache cache = fft.LoadFftCache();

            if (cache != null) {
                Boolean loaded = cache.LoadData();
                Console.WriteLine("loaded: " + loaded + ", chunks read: " + (loaded ? cache.DataArray.Length : 0) + ", data hash: " + cache.CacheDataHash);
            } else {
                // The recording's own bytes stand in for the spectrum that a calling program
                // computes; no FFT is done here.
                Byte[] recording = File.ReadAllBytes(args[0]);
                Int32 chunkLen = width / 2;

                // Integer division drops a partial tail: 1300 bytes at width 1024 give chunks of
                // 512, so 2 chunks and 276 unused bytes.
                fft.TotalChunks = recording.Length / chunkLen;
                fft.DataArray = new Byte[fft.TotalChunks][];

                for (Int32 idx = 0; idx < fft.TotalChunks; ++idx) {
                    fft.DataArray[idx] = new Byte[chunkLen];
                    Array.Copy(recording, idx * chunkLen, fft.DataArray[idx], 0, chunkLen);
                }

                Console.WriteLine("saved: " + fft.Save() + ", chunks: " + fft.TotalChunks);
                Console.WriteLine("written: " + fft.CacheDataHash + ".fft, " + fft.BuildParameterSHA() + ".xml");
            }

            FftCache.CheckCacheFolder();

            Console.WriteLine("cache folder:");
            foreach (var file in new DirectoryInfo(args[1]).GetFiles())
                Console.WriteLine("  " + file.Name + " " + file.Length);

            return 0;
        }
    }
}
