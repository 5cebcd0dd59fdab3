// Stand-in for the SQLitePCL.Batteries_V2 class of the SQLCipher bundle (commercial edition, not served).
// It selects the served SQLite3 Multiple Ciphers provider (page encryption) and, once per process,
// registers SQLCipherFunctions as an auto extension, so every connection opened afterwards uses the
// SQLCipher file format and has the sqlcipher_vle_* SQL functions.
namespace SQLitePCL
{
    public static class Batteries_V2
    {
        private static readonly object locker = new object();
        private static bool initialized;

        public static void Init()
        {
            lock (locker)
            {
                if (initialized)
                {
                    return;
                }

                raw.SetProvider(new SQLite3Provider_sqlite3mc());
                var rc = SQLCipherFunctions.Register();
                if (rc != raw.SQLITE_OK)
                {
                    throw new System.InvalidOperationException($"sqlite3_auto_extension failed rc:{rc}");
                }
                initialized = true;
            }
        }
    }
}
