/*
 * Direction for a cipher call: Decrypt is 0, the default, Encrypt 1.
 */
namespace Evvefen.StripLib.Security
{
    public enum CipherOperation
    {
        Decrypt,
        Encrypt
    }
}
