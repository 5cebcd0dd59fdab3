/*
 * Callback receiving a cloud token authentication object.
 */
using Evvefen.StripLib.Sync.Cloud;

namespace Evvefen.StripLib.Sync
{
    public delegate void RemoteAuthenticationTokenHandler(CloudTokenAuthentication tokenAuthentication);
}
