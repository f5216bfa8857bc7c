/*
 * Contract for checking whether the plugin license is active, and for the message shown when it is
 * not.
 */
namespace Plugin.App.Interfaces
{
    public interface ILicenseService
    {
        bool IsLicenseActive();

        string GetNoLicenseMessage();
    }
}
