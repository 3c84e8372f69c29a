/*
 * Names two version values, Sitelink1 and Sitelink2.
 */
namespace SiteLinkPCL
{
    public enum SitelinkVersion
    {
        Sitelink1,
        Sitelink2,
    }
}
