using System;
using System.IO;


namespace BirdcallConfig {
    public class AppConfig {
        private static AppConfig instance;
        private String globalCachePath;

        public static AppConfig Instance {
            get {
                if (instance == null)
                    instance = new AppConfig();

                return instance;
            }
        }

        // The folder is created when set, since none of FftCache's methods creates it.
        public String GlobalCachePath {
            get { return globalCachePath; }
            set {
                Directory.CreateDirectory(value);
                globalCachePath = value;
            }
        }

        // Int64, so that the limit in bytes does not overflow in CheckCacheFolder.
        public Int64 GlobalCacheSizeMb { get; set; }


        private AppConfig() {
            GlobalCachePath = Path.Combine(Path.GetTempPath(), "FftCache");
            GlobalCacheSizeMb = 100;
        }
    }
}
