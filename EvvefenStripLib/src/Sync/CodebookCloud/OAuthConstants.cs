/*
 * Holds the fixed strings for Codebook Cloud HTTP calls: loopback callback addresses, header names
 * and content types.
 */
using System.Diagnostics.CodeAnalysis;

namespace Evvefen.StripLib.Sync.CodebookCloud;

public static class CallbackUrls
{
    /// <summary>
    /// Both callbacks use the same loopback port, one by IP and one by host name; as consts, these
    /// values are copied into calling code when it compiles, so a change here needs callers
    /// rebuilt.
    /// </summary>
    public const string AuthRedirectUrl = "http://127.0.0.1:57420/authorize/";
    public const string CompletePurchaseUrl = "http://localhost:57420/completePurchase";
}

public static class HttpHeaders
{
    public const string Accept = "Accept";
    public const string Authorization = "Authorization";
    /// <summary>
    /// Sent with HeaderValues.CodebookCloudStoreVersion as its value.
    /// </summary>
    public const string StoreVersion = "X-CC-Store-Version";
}

public static class HeaderValues
{
    public const string ApplicationCodebookJson = "application/vnd.evvefen.codebook-v1+json";
    public const string ApplicationJson = "application/json";
    public const string ApplicationFormUrlEncoded = "application/x-www-form-urlencoded";
    public const string TextPlain = "text/plain";
    public const string TextHtml = "text/html";

    public const string CodebookCloudStoreVersion = "2";
}
