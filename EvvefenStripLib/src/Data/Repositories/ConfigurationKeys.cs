/*
 * String keys that name the configuration entries for the cloud authorization server and resource
 * server.
 */
namespace Evvefen.StripLib.Data.Repositories
{
    public static class ConfigurationKeys
    {
        public const string CodebookCloudAuthorizationServer = "codebook-cloud-authorization-server";
        public const string CodebookCloudResourceServer      = "codebook-cloud-resource-server";
    }
}
