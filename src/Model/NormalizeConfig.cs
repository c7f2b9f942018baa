/*
 * Defines the configuration the wizard saves between runs, and the enums it uses. Property
 * initializers give a new configuration non-null parts, except the two database connections, which
 * stay null until set. NormalizeWebAccount wraps the saved Data Platform account and builds its
 * addresses from host, port and scheme.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using bms.Common.Model;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;

namespace SOLDERA.NormalizeBI.Model
{
    public enum InstallState { Unselect, Select, Completed }

    /// <summary>
    /// SQLServerEXP is a separate value, but SetNormalizeServerInfo never picks it.
    /// </summary>
    public enum NDBDatabasetype { SQLServer, SQLServerEXP, Oracle }

    public enum DWDBWay { New, Existing, GenerateScripte }

    public enum ExistingSchemaType { None, Proper, ImproperVersion, Malformed }

    /// <summary>The wizard's configuration, kept in NBI.Configuration.config between runs.</summary>
    public class NormalizeConfig
    {
        public NBI NBI { get; set; } = new NBI();
    }

    public class NBI
    {
        public Account4Security Account4Security { get; set; } = new Account4Security();
        /// <summary>
        /// NormalizeAccount is the object the wizard's NormalizeWebAccount edits.
        /// </summary>
        public Account4Security NormalizeAccount { get; set; } = new Account4Security();
        public NBIApplication NBIApplication { get; set; } = new NBIApplication();
        /// <summary>
        /// These have no initializer, so a new configuration has null connections; DBSetting then
        /// falls back to an empty SQL Server connection.
        /// </summary>
        public DBConnectionBase Publish_DBConnection { get; set; }
        public DBConnectionBase DW_DBConnection { get; set; }
        public bool ContainAnalyzeLicense { get; set; }
        public bool ContainUserConsole { get; set; }
        public bool IsTrialLicense { get; set; }
        public InstallState AnalyzeInstallState { get; set; }
        public UpgradeService.InstallWay InstallWay { get; set; }
        public string NormalizeDW_DB_Version { get; set; } = "5.0";
    }

    public class NBIApplication
    {
        public LDAPConfig LDAP { get; set; } = new LDAPConfig();
        public CACConfig CAC { get; set; } = new CACConfig();
        public SAMLConfig SAML { get; set; } = new SAMLConfig();
        public List<GroupRoleMap> GroupRoleMaps { get; set; } = new List<GroupRoleMap>();
        /// <summary>The mapping as the previous run left it.</summary>
        [XmlIgnore]
        public List<GroupRoleMap> LastGroupRoleMapping { get; set; }
        public string ServiceUserName { get; set; }
        public string ServicePassword { get; set; }
        public string ServiceUserDN { get; set; }
        /// <summary>
        /// 49152 is also IIS's own default for uploadReadAheadSize, in bytes.
        /// </summary>
        public int SiteUploadReadAheadSize { get; set; } = 49152;
        /// <summary>
        /// A value of 0 means no size was chosen; the wizard then keeps the suggested sizes.
        /// </summary>
        public int MemorySize { get; set; }
        public int SearchMemorySize { get; set; }

        /// <summary>The authentication mode is kept once, in the directory settings.</summary>
        [XmlIgnore]
        public ApplicationAuth UserAuthentication
        {
            // Replacing the LDAP object also replaces this value.
            get { return LDAP.UserAuthentication; }
            set { LDAP.UserAuthentication = value; }
        }
    }

    public class Account4Security
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public bool IsHttps { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }

    /// <summary>The Data Platform web account and the addresses built from it.</summary>
    public class NormalizeWebAccount : PropertyChangedBase
    {
        /// <summary>
        /// This is the same object as the configuration's account, so the setters change what Save
        /// writes.
        /// </summary>
        public Account4Security currentAccount4Security { get; private set; }

        public NormalizeWebAccount(Account4Security account)
        {
            currentAccount4Security = account;
        }

        public string Host { get { return currentAccount4Security.Host; } set { currentAccount4Security.Host = value; } }
        /// <summary>
        /// Only Port raises PropertyChanged. Changing Host, IsHttps or the others notifies nothing,
        /// including the URL properties built from them.
        /// </summary>
        public int Port { get { return currentAccount4Security.Port; } set { currentAccount4Security.Port = value; this.NotifyPropertyChanged(p => p.Port); } }
        public bool IsHttps { get { return currentAccount4Security.IsHttps; } set { currentAccount4Security.IsHttps = value; } }
        public string UserName { get { return currentAccount4Security.UserName; } set { currentAccount4Security.UserName = value; } }
        public string Password { get { return currentAccount4Security.Password; } set { currentAccount4Security.Password = value; } }
        public string Domain { get { return currentAccount4Security.Domain; } set { currentAccount4Security.Domain = value; } }

        private string BaseUrl
        {
            // The base is the scheme from IsHttps, then host and port, then the /Normalize/ path.
            // The port is always written, so an unset port shows as 0.
            get { return string.Format("{0}://{1}:{2}/Normalize/", IsHttps ? "https" : "http", Host, Port); }
        }

        /// <summary>
        /// Each address appends its own path to the base; for example, Url ends in
        /// /Normalize/api/SecuritySetting.
        /// </summary>
        public string Url { get { return BaseUrl + "api/SecuritySetting"; } }
        public string NormalizeIndexUrl { get { return BaseUrl + "index"; } }
        public string NormalizeLicenseUrl { get { return BaseUrl + "api/License"; } }
        public string NormalizeEncrypUrl { get { return BaseUrl + "api/KP"; } }
        public string NormalizeLogUrl { get { return BaseUrl + "login"; } }
    }
}

namespace SOLDERA.NormalizeBI.Model.UpgradeService
{
    public enum InstallWay { New, Upgrade }
}
