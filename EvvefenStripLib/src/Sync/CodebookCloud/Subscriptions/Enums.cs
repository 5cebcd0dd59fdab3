/*
 * Subscription plan kinds and billing intervals; None is PriceInterval's default.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;

public enum PlanType
{
    Individual,
    Business,
    Family
}

public enum PriceInterval
{
    None,
    Month,
    Year
}
