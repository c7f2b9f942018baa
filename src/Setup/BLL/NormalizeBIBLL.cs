using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using bms.Common.License;
using bms.Common.Model;
using Microsoft.Web.Administration;

namespace SOLDERA.NormalizeBI.Setup.BLL
{
    /// <summary>The checks the wizard runs against IIS, the Data Platform, the databases and the directory.</summary>
    public static class NormalizeBIBLL
    {
        /// <summary>The installation folder: the one above the program's own.</summary>
        public static string GetInstallPath()
        {
            return Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'));
        }

        #region IIS
        /// <summary>Whether the IIS configuration is a web server host's (it holds system.applicationHost).</summary>
        public static bool IISExists()
        {
            return new ServerManager().IsApplicationHost;
        }

        /// <summary>Whether IIS's native configuration opens; its fault is thrown on.</summary>
        public static bool IsNativeIISavailable()
        {
            return new ServerManager() != null;
        }

        /// <summary>Whether the Client Certificate Mapping Authentication module is installed.</summary>
        public static bool HasClientCertificateMappingAuthentication()
        {
            return new ServerManager().GetApplicationHostConfiguration().GetSection("system.webServer/globalModules").GetCollection()
                .Any(m => m.ContainsKey("name") && m["name"] == "CertificateMappingAuthenticationModule");
        }
        #endregion

        #region Data Platform
        public static string GetNormalizeInfo(string url, string user, string password, string domain, int timeout) { throw new NotImplementedException(); }
        public static string GetNormalizeInfo(string url, string user, string password, string domain, int timeout, string logUrl, bool isLocal) { throw new NotImplementedException(); }
        public static LicenseInfo GetPentahoLicense() { throw new NotImplementedException(); }
        #endregion

        #region databases
        public static bool TestConnection(DBConnectionBase db) { throw new NotImplementedException(); }
        public static bool IsNormalizePublishSchema(DBConnectionBase db) { throw new NotImplementedException(); }
        public static bool IsSupportedPublishVersion(DBConnectionBase db, string version) { throw new NotImplementedException(); }
        public static bool TestOracleHasPrivilege(DBConnectionBase db, string privilege) { throw new NotImplementedException(); }
        public static bool IsNormalizeDWSchema(DBConnectionBase db) { throw new NotImplementedException(); }
        public static bool TestIsDBA(DBConnectionBase db) { throw new NotImplementedException(); }
        public static bool IsSupportSQLAuth(DBConnectionSQLServer db) { throw new NotImplementedException(); }
        public static bool HasAccountBeUsedByOther(DBConnectionSQLServer dba, DBConnectionSQLServer db) { throw new NotImplementedException(); }
        public static bool SchemaExists(DBConnectionBase db, string schema) { throw new NotImplementedException(); }
        public static string GetDWDBVersion(DBConnectionBase db) { throw new NotImplementedException(); }
        public static bool IsOracle18C(DBConnectionBase db) { throw new NotImplementedException(); }
        public static bool IsOracle19C(DBConnectionBase db) { throw new NotImplementedException(); }
        public static bool IsUpgradeFileTabExist(DBConnectionBase db, string table) { throw new NotImplementedException(); }
        public static string FindUpgradeFiles(DBConnectionBase db, bool isFolder, string fileName) { throw new NotImplementedException(); }
        public static string ConvertBinaryToString(string binary) { throw new NotImplementedException(); }
        #endregion

        #region directory
        public static bool TestLDAPConnection(LDAPConfig ldap) { throw new NotImplementedException(); }
        public static string GetTempPath() { throw new NotImplementedException(); }
        public static bool ImportCertificate2Local(string certificateFile, LDAPConfig ldap) { throw new NotImplementedException(); }
        public static bool IsNBIAdminUser(Model.NBIApplication application) { throw new NotImplementedException(); }
        #endregion
    }
}
