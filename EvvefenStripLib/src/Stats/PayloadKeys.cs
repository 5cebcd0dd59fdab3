/*
 * Key strings used in stats event payloads.
 */
namespace Evvefen.StripLib.Stats
{
    public static class PayloadKeys
    {
        public const string sync_type = "sync_type";
        public const string operation = "operation";
        public const string op = "op";
        public const string ms = "ms";
        /// <summary>
        /// Several values are shorter than their constant names, e.g. service_type holds "st";
        /// editing a value changes the key itself, not just its name.
        /// </summary>
        public const string service_type = "st";
        public const string first_time_sync = "fst_tm_sync";
        public const string send_consolidation_after_refresh = "snd_consol";
        public const string receive_consolidation_after_refresh = "rec_consol";
        public const string first_changeset_overwrite = "fst_chg_overwrite";
        public const string step = "step";
    }
}
