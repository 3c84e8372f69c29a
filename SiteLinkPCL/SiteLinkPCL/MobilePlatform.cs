/*
 * Names the two mobile platforms, Android and IOS.
 */
namespace SiteLinkPCL
{
    public enum MobilePlatform
    {
		Android,
        IOS,
    }
}
