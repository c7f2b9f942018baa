/*
 * Provides static helpers for the wizard's checks: IIS configuration probes, HTTP calls to the
 * Data Platform, scalar SQL against SQL Server or Oracle, and directory and certificate work.
 * Every database check except TestConnection goes through Scalar. Scalar picks the query text for
 * the connection's server kind, binds values as p0, p1 and so on, and turns any failure into a
 * logged SetupException. Other helpers turn failures into false or "". The HTTP helpers return
 * "Error: " plus the message, so callers tell failure by that prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using bms.Common.License;
using bms.Common.Model;
using bms.Common.Util;
using Microsoft.Web.Administration;
using SOLDERALog;

namespace SOLDERA.NormalizeBI.Setup.BLL
{
    /// <summary>The checks the wizard runs against IIS, the Data Platform, the databases and the directory.</summary>
    public static class NormalizeBIBLL
    {
        /// <summary>The installation folder: the one above the program's own.</summary>
        public static string GetInstallPath()
        {
            // BaseDirectory ends in a separator, which is trimmed so GetDirectoryName yields the
            // parent: "C:\App\Bin\" gives "C:\App".
            return Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'));
        }

        #region IIS
        /// <summary>Whether the IIS configuration is a web server host's (its sites section opens).</summary>
        public static bool IISExists()
        {
            try
            {
                // Any exception while opening the section gives false.
                new ServerManager().GetApplicationHostConfiguration().GetSection("system.applicationHost/sites");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Whether IIS's native configuration opens; its fault is thrown on.</summary>
        public static bool IsNativeIISavailable()
        {
            // This returns true or throws; WebServer.IsIISEnabled turns the throw into false.
            new ServerManager().GetApplicationHostConfiguration();
            return true;
        }

        /// <summary>Whether the Client Certificate Mapping Authentication module is installed.</summary>
        public static bool HasClientCertificateMappingAuthentication()
        {
            // The module name must match exactly, including case.
            return new ServerManager().GetApplicationHostConfiguration().GetSection("system.webServer/globalModules").GetCollection()
                .Any(m => "CertificateMappingAuthenticationModule".Equals(m["name"]));
        }
        #endregion

        #region Data Platform
        /// <summary>GETs the url with the account (HTTP authentication); the body, or "Error: ..." on failure.</summary>
        public static string GetNormalizeInfo(string url, string user, string password, string domain, int timeout)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // HttpWebRequest's timeout is in milliseconds.
                request.Timeout = timeout;
                request.Credentials = new NetworkCredential(user, password, domain);
                return Read(request);
            }
            catch (Exception ex)
            {
                // Every failure, including an HTTP error status or a timeout, comes back as text;
                // callers can tell it from a body only by the "Error: " prefix.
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
                // The login response is discarded and only the cookies it set are kept in the
                // shared container. An error status ends in the "Error: " text.
                login.GetResponse().Dispose();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeout;
                // The same container sends the session cookie with the GET.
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
            // The response and the reader are disposed even when reading fails.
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
        internal const string TableCountSQLServer = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @p0";
        internal const string TableCountOracle = "SELECT COUNT(*) FROM USER_TABLES WHERE TABLE_NAME = :p0";
        internal const string PublishVersion = "SELECT VERSION FROM PUBLISH_VERSION";
        internal const string DWVersion = "SELECT VERSION FROM DW_VERSION";
        internal const string OraclePrivilege = "SELECT COUNT(*) FROM SESSION_PRIVS WHERE PRIVILEGE = :p0";
        internal const string IsDBASQLServer = "SELECT IS_SRVROLEMEMBER('sysadmin')";
        internal const string IsDBAOracle = "SELECT COUNT(*) FROM SESSION_ROLES WHERE ROLE = 'DBA'";
        /// <summary>
        /// The server property is 1 for Windows authentication only and 0 for mixed mode.
        /// </summary>
        internal const string IntegratedSecurityOnly = "SELECT SERVERPROPERTY('IsIntegratedSecurityOnly')";
        internal const string LoginOfOtherDatabase = "SELECT COUNT(*) FROM sys.server_principals WHERE name = @p0 AND default_database_name <> @p1";
        internal const string DatabaseCount = "SELECT COUNT(*) FROM sys.databases WHERE name = @p0";
        internal const string OracleUserCount = "SELECT COUNT(*) FROM ALL_USERS WHERE USERNAME = :p0";
        internal const string OracleVersion = "SELECT VERSION FROM PRODUCT_COMPONENT_VERSION WHERE PRODUCT LIKE 'Oracle Database%'";
        /// <summary>
        /// Style 2 gives hexadecimal without a 0x prefix; RAWTOHEX also gives plain hexadecimal.
        /// </summary>
        internal const string UpgradeFileSQLServer = "SELECT CONVERT(VARCHAR(MAX), FILE_CONTENT, 2) FROM ANALYZE_FILES WHERE FILE_NAME = @p0 AND IS_FOLDER = @p1";
        internal const string UpgradeFileOracle = "SELECT RAWTOHEX(FILE_CONTENT) FROM ANALYZE_FILES WHERE FILE_NAME = :p0 AND IS_FOLDER = :p1";

        /// <summary>Runs the server kind's SQL with the values as parameters p0, p1...; a server fault is a SetupException (500).</summary>
        private static object Scalar(DBConnectionBase db, string sqlServer, string oracle, params object[] args)
        {
            bool isOracle = db.ConnectionType == ConnectionType.Oracle;
            try
            {
                using (IDbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    IDbCommand command = conn.CreateCommand();
                    // One of the two texts is null for checks that exist on only one server kind;
                    // call those checks only on that kind.
                    command.CommandText = isOracle ? oracle : sqlServer;
                    for (int i = 0; i < args.Length; i++)
                    {
                        IDbDataParameter parameter = command.CreateParameter();
                        // Parameter i is named p plus i with the server's prefix, so the second
                        // value binds as @p1 or :p1.
                        parameter.ParameterName = (isOracle ? ":p" : "@p") + i;
                        parameter.Value = args[i];
                        command.Parameters.Add(parameter);
                    }
                    object value = command.ExecuteScalar();
                    // A database NULL comes back as null, which IsPositive reads as false and
                    // Convert.ToString reads as "".
                    return value is DBNull ? null : value;
                }
            }
            catch (Exception ex)
            {
                SOLDERALogger.SETUP.Error("Database error: ", ex);
                // Any fault in opening or running the query is logged and rethrown as
                // SetupException 500, with the original exception inside.
                throw new SetupException(500, ex.Message, ex);
            }
        }

        private static bool IsPositive(object value)
        {
            // Convert.ToInt32 accepts the count in whatever numeric type the provider returns: a
            // count of 1 gives true, and null gives false.
            return value != null && Convert.ToInt32(value) > 0;
        }

        private static bool TableExists(DBConnectionBase db, string table)
        {
            // The name must match as stored. Oracle keeps unquoted names in upper case, and
            // USER_TABLES covers only the connected user's tables.
            return IsPositive(Scalar(db, TableCountSQLServer, TableCountOracle, table));
        }

        public static bool TestConnection(DBConnectionBase db)
        {
            try
            {
                // The connection is only opened and closed; a failure is logged and gives false
                // instead of throwing.
                using (IDbConnection conn = db.CreateConnection())
                    conn.Open();
                return true;
            }
            catch (Exception ex)
            {
                SOLDERALogger.SETUP.Error("Connecting to the database failed: ", ex);
                return false;
            }
        }

        public static bool IsNormalizePublishSchema(DBConnectionBase db)
        {
            return TableExists(db, "PUBLISH_VERSION");
        }

        /// <summary>Whether the publish database's version is at least the given one.</summary>
        public static bool IsSupportedPublishVersion(DBConnectionBase db, string version)
        {
            Version stored;
            // No row, NULL, or text that isn't a version gives false, while a bad required version
            // throws. Version compares part by part: stored "5.2.1" passes for "5.2", but stored
            // "5.2" fails for "5.2.0" because an absent build counts as lower.
            return Version.TryParse(Convert.ToString(Scalar(db, PublishVersion, PublishVersion)), out stored) && stored >= new Version(version);
        }

        public static bool TestOracleHasPrivilege(DBConnectionBase db, string privilege)
        {
            // Oracle only; on SQL Server there is no query text.
            return IsPositive(Scalar(db, null, OraclePrivilege, privilege));
        }

        public static bool IsNormalizeDWSchema(DBConnectionBase db)
        {
            return TableExists(db, "DW_VERSION");
        }

        public static bool TestIsDBA(DBConnectionBase db)
        {
            // On SQL Server this tests sysadmin membership, where NULL counts as false; on Oracle
            // it tests the DBA role enabled in the session.
            return IsPositive(Scalar(db, IsDBASQLServer, IsDBAOracle));
        }

        /// <summary>Whether the server allows SQL Server authentication (mixed mode).</summary>
        public static bool IsSupportSQLAuth(DBConnectionSQLServer db)
        {
            // This takes a SQL Server connection only, since no Oracle text exists.
            // IsIntegratedSecurityOnly 1 gives false.
            return !IsPositive(Scalar(db, IntegratedSecurityOnly, null));
        }

        /// <summary>Whether the login of db already serves a database other than its catalog.</summary>
        public static bool HasAccountBeUsedByOther(DBConnectionSQLServer dba, DBConnectionSQLServer db)
        {
            // Runs on the DBA connection. A login named as db.User whose default database is
            // master, while db.Catalog names another database, gives true; a login that doesn't
            // exist gives false.
            return IsPositive(Scalar(dba, LoginOfOtherDatabase, null, db.User, db.Catalog));
        }

        /// <summary>Whether the schema (SQL Server: the database; Oracle: the user) exists.</summary>
        public static bool SchemaExists(DBConnectionBase db, string schema)
        {
            // Oracle user names are upper-cased first, so "nbi" is looked up as "NBI"; SQL Server
            // names go as given.
            return IsPositive(Scalar(db, DatabaseCount, OracleUserCount, db.ConnectionType == ConnectionType.Oracle ? schema.ToUpperInvariant() : schema));
        }

        public static string GetDWDBVersion(DBConnectionBase db)
        {
            // No row or NULL gives "".
            return Convert.ToString(Scalar(db, DWVersion, DWVersion));
        }

        public static bool IsOracle18C(DBConnectionBase db)
        {
            // A release that can't be read, including on a SQL Server connection, gives "" and so
            // false.
            return OracleRelease(db).StartsWith("18.");
        }

        public static bool IsOracle19C(DBConnectionBase db)
        {
            return OracleRelease(db).StartsWith("19.");
        }

        /// <summary>The Oracle release, as "19.3.0.0.0"; "" when the database can't be read (the fault is logged).</summary>
        private static string OracleRelease(DBConnectionBase db)
        {
            try
            {
                // Scalar's SetupException is caught here, unlike in the other checks.
                return Convert.ToString(Scalar(db, null, OracleVersion));
            }
            catch (Exception ex)
            {
                SOLDERALogger.SETUP.Error("Reading the Oracle release failed: ", ex);
                return "";
            }
        }

        public static bool IsUpgradeFileTabExist(DBConnectionBase db, string table)
        {
            return TableExists(db, table);
        }

        /// <summary>The stored content of the old installation's file, as hexadecimal text.</summary>
        public static string FindUpgradeFiles(DBConnectionBase db, bool isFolder, string fileName)
        {
            // isFolder binds as 1 or 0, and no matching row gives "".
            return Convert.ToString(Scalar(db, UpgradeFileSQLServer, UpgradeFileOracle, fileName, isFolder ? 1 : 0));
        }

        /// <summary>Hexadecimal text (with or without 0x) as the UTF-8 text it encodes.</summary>
        public static string ConvertBinaryToString(string binary)
        {
            // A 0x prefix in either case is removed before decoding.
            string hex = binary.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? binary.Substring(2) : binary;
            // Each byte takes two hex digits. An odd length drops the last digit, so "41424"
            // decodes only "4142", and a non-hex pair throws FormatException.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return Encoding.UTF8.GetString(bytes);
        }
        #endregion

        #region directory
        /// <summary>Whether the directory account binds and searches.</summary>
        public static bool TestLDAPConnection(LDAPConfig ldap)
        {
            try
            {
                // The call's result is ignored: success means it didn't throw, and any exception
                // is logged and gives false.
                LDAPADUtil.GetLDAPUserLimit(ldap, 1, "*", 0);
                return true;
            }
            catch (Exception ex)
            {
                SOLDERALogger.SETUP.Error("Connecting to LDAP failed: ", ex);
                return false;
            }
        }

        public static string GetTempPath()
        {
            // The folder is only named here, not created.
            return Path.Combine(Path.GetTempPath(), "NormalizeBI");
        }

        /// <summary>Adds the directory's root CA to the machine's trusted root store; false when the file is no certificate.</summary>
        public static bool ImportCertificate2Local(string certificateFile, LDAPConfig ldap)
        {
            X509Certificate2 certificate;
            // Only a CryptographicException from parsing gives false; a missing or unreadable file
            // throws out of this method.
            try
            {
                // The file holds the certificate's text; read as text so that a byte order mark is left out.
                certificate = new X509Certificate2(Encoding.UTF8.GetBytes(File.ReadAllText(certificateFile)));
            }
            catch (CryptographicException ex)
            {
                SOLDERALogger.SETUP.Error("The file is no certificate: ", ex);
                return false;
            }
            // This needs write access to the machine's root store; a failure to open it or add to
            // it throws rather than giving false.
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
            // The flag is set only on success; a failure leaves it unchanged.
            ldap.IsCertificateSucceed = true;
            return true;
        }

        /// <summary>Whether the service user is in a group mapped to Admin.</summary>
        public static bool IsNBIAdminUser(Model.NBIApplication application)
        {
            List<string> groups = LDAPADUtil.GetLDAPGroup(application.LDAP, application.ServiceUserName);
            // A mapping counts when its role is exactly "Admin" and its group matches one of the
            // user's groups without regard to case. With no mappings the result is false.
            return application.GroupRoleMaps.Any(m => m.AuthName == "Admin" && groups.Contains(m.GroupName, StringComparer.OrdinalIgnoreCase));
        }
        #endregion
    }
}
