using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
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
        /// <summary>GETs the url with the account (HTTP authentication); the body, or "Error: ..." on failure.</summary>
        public static string GetNormalizeInfo(string url, string user, string password, string domain, int timeout)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeout;
                request.Credentials = new NetworkCredential(user, password, domain);
                return Read(request);
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// As above where the Data Platform asks for HTTP authentication (isLocal); else signs in by posting
        /// the account to logUrl and GETs the url with that session's cookie.
        /// </summary>
        public static string GetNormalizeInfo(string url, string user, string password, string domain, int timeout, string logUrl, bool isLocal)
        {
            if (isLocal)
                return GetNormalizeInfo(url, user, password, domain, timeout);
            try
            {
                CookieContainer cookies = new CookieContainer();
                HttpWebRequest login = (HttpWebRequest)WebRequest.Create(logUrl);
                login.Method = "POST";
                login.Timeout = timeout;
                login.CookieContainer = cookies;
                login.ContentType = "application/x-www-form-urlencoded";
                string account = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
                byte[] body = Encoding.UTF8.GetBytes("username=" + Uri.EscapeDataString(account ?? "") + "&password=" + Uri.EscapeDataString(password ?? ""));
                using (Stream stream = login.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                login.GetResponse().Dispose();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeout;
                request.CookieContainer = cookies;
                return Read(request);
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        private static string Read(HttpWebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        public static LicenseInfo GetPentahoLicense()
        {
            return LicenseService.GetLicense("Welrotec User Console");
        }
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
