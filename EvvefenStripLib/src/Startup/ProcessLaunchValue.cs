/*
 * Callback that receives one string value at process launch.
 */
namespace Evvefen.StripLib.Startup
{
    public delegate void ProcessLaunchValue(string value);
}
