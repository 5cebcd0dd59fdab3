/*
 * Holds the fixed names used as ATTACH aliases and context keys; SessionSyncEvaluator attaches
 * metadata and changeset files under Metadata and Changeset.
 */
using System;

namespace Evvefen.StripLib.Sync {
    public class DatabaseAlias {
        /// <summary>
        /// The fields are static but not readonly, so any code can reassign them, and every later
        /// use sees the new name.
        /// </summary>
        public static String Remote = "remote";
        public static String Local = "local";
        public static String Metadata = "metadata";
        public static String Main = "main";
        public static String Changeset = "changeset";
        public static String Migrate = "migrate";
        public static String Temporary = "temporary";
        public static string CodebookCloudSyncServiceChangesets = "CodebookCloudSyncServiceChangesets";
        public static string InfoWindowViewModel = "InfoWindowViewModel";
        public static string DefaultUnitOfWork = "DefaultUnitOfWork";
        public static string Share = "share";
        public static string Transfer = "transfer";
        public static string Conversion = "conversion";
    }
}
