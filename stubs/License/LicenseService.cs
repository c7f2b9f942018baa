// Stand-in for the licence service (a server this machine lacks). It holds no licence: it never answers
// Valid and refuses every registration.
using System;
using bms.Common.Model;

namespace bms.Common.License
{
    public class LicenseInfo
    {
        public string Product { get; set; }
        public LicenseStatus Status { get; set; }
    }

    public static class LicenseService
    {
        public static LicenseInfo GetLicense(string product)
        {
            return new LicenseInfo { Product = product, Status = LicenseStatus.NotFound };
        }

        public static void Register(string licenseFolder)
        {
            throw new InvalidOperationException("The licence service refused the licence of " + licenseFolder + ".");
        }
    }
}
