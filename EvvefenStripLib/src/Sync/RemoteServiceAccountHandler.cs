/*
 * Callback receiving a remote service account's username.
 */
namespace Evvefen.StripLib.Sync
{
    public delegate void RemoteServiceAccountHandler(string username);
}
