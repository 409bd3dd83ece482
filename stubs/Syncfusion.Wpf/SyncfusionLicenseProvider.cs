// Stand-in for the unserved Syncfusion package: the licence registration the program calls at start.
namespace Syncfusion.Licensing;

/// <summary>
/// The stand-in checks nothing and unlocks nothing; it only takes the key the program passes.
/// </summary>
public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey)
    {
    }
}
