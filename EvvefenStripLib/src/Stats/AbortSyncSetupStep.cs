/*
 * String names for the sync-setup steps: intro, account and subscription.
 */
namespace Evvefen.StripLib.Stats
{
    public static class AbortSyncSetupStep
    {
        public const string Intro = "intro";
        public const string Account = "account";
        public const string Subscription = "subscription";
    }
}
