/*
 * Holds two string constants, the subkey names Configuration and LicenseKeys.
 */
namespace Evvefen.StripLib.Data
{
    public class RegistrySubKeys
    {
        public const string Configuration = "Configuration";
        public const string LicenseKeys = "LicenseKeys";
    }
}
