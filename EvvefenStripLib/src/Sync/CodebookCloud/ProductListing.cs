using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// Subscription plans offered to the account (products and products/public), with the free
    /// trial and an optional promotion.
    /// </summary>
    public class ProductListing
    {
        [JsonProperty("products")]
        public IList<Product> Products { get; set; } = new List<Product>();

        [JsonProperty("isFreeTrialAvailable")]
        public bool IsFreeTrialAvailable { get; set; }

        [JsonProperty("promotionOffer")]
        public PromotionOffer PromotionOffer { get; set; }

        /// <summary>
        /// Billing interval chosen in the UI; FilteredProducts follows it.
        /// </summary>
        [JsonIgnore]
        public PriceInterval PreferredPriceInterval { get; set; } = PriceInterval.Year;

        /// <summary>
        /// Plans billed at the preferred interval, plus those without an interval.
        /// </summary>
        [JsonIgnore]
        public IList<Product> FilteredProducts =>
            (Products ?? new List<Product>()).Where(p => p.Interval == PreferredPriceInterval || p.Interval == PriceInterval.None).ToList();

        /// <summary>
        /// Sets each yearly plan's saving, in percent, against twelve months of the monthly plan of
        /// the same type. For example 99.99 a year against 9.99 a month saves 17%.
        /// </summary>
        public void CalculateSavings()
        {
            foreach (var yearly in (Products ?? new List<Product>()).Where(p => p.Interval == PriceInterval.Year))
            {
                var monthly = Products.FirstOrDefault(p => p.Interval == PriceInterval.Month && p.PlanType == yearly.PlanType && p.Currency == yearly.Currency);
                yearly.SavingsPercent = monthly == null || monthly.Price <= 0 ? 0 :
                    (int)Math.Max(0, Math.Round((1 - yearly.Price / (monthly.Price * 12)) * 100));
            }
        }
    }

    public class Product
    {
        [JsonProperty("id")]
        public string Identifier { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("interval")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PriceInterval Interval { get; set; }

        [JsonProperty("planType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public PlanType PlanType { get; set; }

        [JsonIgnore]
        public int SavingsPercent { get; set; }

        /// <summary>
        /// What a year of this plan costs: twelve times the price of a monthly plan.
        /// </summary>
        [JsonIgnore]
        public decimal YearlyPrice => Interval == PriceInterval.Month ? Price * 12 : Price;
    }

    /// <summary>
    /// A free period offered on purchase, e.g. 3 months.
    /// </summary>
    public class PromotionOffer
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("durationLength")]
        public int DurationLength { get; set; }

        /// <summary>
        /// day, week, month or year.
        /// </summary>
        [JsonProperty("durationPeriod")]
        public string DurationPeriod { get; set; }

        /// <summary>
        /// The period in lower case, plural unless the length is 1: "months" for 3 months.
        /// </summary>
        [JsonIgnore]
        public string DisplayableDurationPeriod
        {
            get
            {
                var period = (DurationPeriod ?? string.Empty).Trim().ToLowerInvariant();
                return DurationLength == 1 || period.Length == 0 || period.EndsWith("s") ? period : period + "s";
            }
        }
    }
}
