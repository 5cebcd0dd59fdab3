using Newtonsoft.Json;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// What purchaseProduct is asked to sell; PromotionId may be null.
    /// </summary>
    public class PurchaseRequest
    {
        public string ProductId { get; set; }
        public string PromotionId { get; set; }
        public string CountryCode { get; set; }
        public string LanguageCode { get; set; }
    }

    /// <summary>
    /// The checkout session opened in the browser.
    /// </summary>
    public class PurchaseResponse
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }
    }
}
