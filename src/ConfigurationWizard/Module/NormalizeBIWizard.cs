/*
 * Holds the whole wizard state in one lazily built instance that every step and the main window
 * share. Construction loads the configuration saved by an earlier run, or starts an empty one, and
 * wraps its parts in editable helpers. Save copies the database connections and memory sizes back
 * into that configuration and writes the file as UTF-16 XML. The other methods check IIS settings
 * of the chosen site, apply what the Data Platform returned and fill in derived values, throwing
 * SetupException where required input is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using bms.Common.License;
using bms.Common.Model;
using bms.Common.Util;
using Microsoft.Web.Administration;
using SOLDERA.NormalizeBI.ConfigurationWizard.Classes;
using SOLDERA.NormalizeBI.ConfigurationWizard.Model;
using SOLDERA.NormalizeBI.IIS;
using SOLDERA.NormalizeBI.Model;
using SOLDERA.NormalizeBI.Setup;
using SOLDERA.NormalizeBI.Setup.BLL;

namespace SOLDERA.NormalizeBI.ConfigurationWizard.Module
{
    /// <summary>The wizard's one view model: what the steps enter, validate and hand on.</summary>
    public class NormalizeBIWizard : PropertyChangedBase
    {
        private static NormalizeBIWizard _instance;

        /// <summary>
        /// The instance is created on the first call, and every later call returns it.
        /// </summary>
        public static NormalizeBIWizard GetInstance()
        {
            if (_instance == null)
                _instance = new NormalizeBIWizard();
            return _instance;
        }

        public static string ConfigFile
        {
            // The path is the install folder, then Bin, then NBI.Configuration.config; the install
            // folder is the parent of the program's own folder.
            get { return Path.Combine(NormalizeBIBLL.GetInstallPath(), "Bin", "NBI.Configuration.config"); }
        }

        /// <summary>A rerun starts from the settings the previous run saved.</summary>
        private NormalizeBIWizard()
        {
            CurrentNormalizeConfig = File.Exists(ConfigFile)
                ? SerializeHelper.DeSerilizeObjectByXMLString<NormalizeConfig>(File.ReadAllText(ConfigFile))
                : new NormalizeConfig();
            NBI nbi = CurrentNormalizeConfig.NBI;
            // LastGroupRoleMapping is the loaded list itself, while GroupRoleMaps gets a new list.
            // Adding or removing mappings in the wizard therefore leaves the loaded list as the
            // previous run saved it.
            nbi.NBIApplication.LastGroupRoleMapping = nbi.NBIApplication.GroupRoleMaps;
            GroupRoleMaps = new List<GroupRoleMap>(nbi.NBIApplication.GroupRoleMaps);
            // NormalizeWebAccount wraps the configuration's account object, so its setters edit
            // the configuration directly.
            NormalizeWebAccount = new NormalizeWebAccount(nbi.NormalizeAccount);
            MySAML = new SAMLConfigWizard(nbi.NBIApplication.SAML);
            MyLDAP = new LDAP();
            PublishDB = new DBSetting(nbi.Publish_DBConnection);
            NormalizeDWDB = new DBSetting(nbi.DW_DBConnection);
            // The DBA connection is never loaded from the file: it starts empty on every run, and
            // Save does not write it.
            NormalizeDWDBADB = new DBSetting(null);
            // The connection kind follows the publish database, which defaults to SQL Server when
            // none was saved.
            ConnectionType = PublishDB.ConnectionType;
            Memory_Module = new MemoryModule();
            // A saved size of 0, as in a new configuration, keeps the suggested 4096 and 2048 MB.
            if (nbi.NBIApplication.MemorySize > 0) Memory_Module.MemorySize = nbi.NBIApplication.MemorySize;
            if (nbi.NBIApplication.SearchMemorySize > 0) Memory_Module.SearchMemorySize = nbi.NBIApplication.SearchMemorySize;
            WebServer = new WebServer();
            VersionInfo = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Request_DW_DB_Version = VersionInfo;
            NextEnable = true;
        }

        public void Save()
        {
            // These are copied back because DBSetting replaces its connection object when the
            // server kind changes, which leaves the configuration's reference on the old object.
            CurrentNormalizeConfig.NBI.Publish_DBConnection = PublishDB.CurrentDB;
            CurrentNormalizeConfig.NBI.DW_DBConnection = NormalizeDWDB.CurrentDB;
            CurrentNormalizeConfig.NBI.NBIApplication.MemorySize = Memory_Module.MemorySize;
            CurrentNormalizeConfig.NBI.NBIApplication.SearchMemorySize = Memory_Module.SearchMemorySize;
            // StringWriter makes XmlSerializer declare UTF-16, which Encoding.Unicode matches. The
            // file is overwritten.
            File.WriteAllText(ConfigFile, SerilizeObject(CurrentNormalizeConfig), Encoding.Unicode);
        }

        #region bound state
        private bool nextEnable;
        public bool NextEnable
        {
            get { return nextEnable; }
            set { nextEnable = value; this.NotifyPropertyChanged(p => p.NextEnable); }
        }

        private string validateMessage;
        public string ValidateMessage
        {
            get { return validateMessage; }
            set { validateMessage = value; this.NotifyPropertyChanged(p => p.ValidateMessage); }
        }

        private int refreshing;
        /// <summary>
        /// MainWindow treats a notification that this value is 0 as the end of a pending step
        /// check.
        /// </summary>
        public int Refreshing
        {
            get { return refreshing; }
            set { refreshing = value; this.NotifyPropertyChanged(p => p.Refreshing); }
        }

        private bool validating;
        public bool Validating
        {
            get { return validating; }
            set { validating = value; this.NotifyPropertyChanged(p => p.Validating); }
        }

        private bool showBusy;
        public bool ShowBusy
        {
            get { return showBusy; }
            set { showBusy = value; this.NotifyPropertyChanged(p => p.ShowBusy); }
        }
        #endregion

        /// <summary>
        /// This is a plain property with no notification; MainWindow reads it after Refreshing
        /// returns to 0.
        /// </summary>
        public bool ValidateResult { get; set; }
        public NormalizeConfig CurrentNormalizeConfig { get; set; }
        public NormalizeWebAccount NormalizeWebAccount { get; set; }
        public SecuritySetting SecuritySetting { get; set; }
        public SAMLConfigWizard MySAML { get; set; }
        public LDAP MyLDAP { get; set; }
        public WebServer WebServer { get; set; }
        public MemoryModule Memory_Module { get; set; }
        public string VersionInfo { get; set; }
        public LicenseStatus LicenseState { get; set; }
        public InstallState InstallState { get; set; }

        /// <summary>
        /// The mode lives in the LDAP settings, so replacing the LDAP object replaces the mode too.
        /// </summary>
        public ApplicationAuth UserAuthentication
        {
            get { return CurrentNormalizeConfig.NBI.NBIApplication.UserAuthentication; }
            set { CurrentNormalizeConfig.NBI.NBIApplication.UserAuthentication = value; }
        }

        public string ServiceUserName
        {
            get { return CurrentNormalizeConfig.NBI.NBIApplication.ServiceUserName; }
            set { CurrentNormalizeConfig.NBI.NBIApplication.ServiceUserName = value; }
        }

        public string ServicePassword
        {
            get { return CurrentNormalizeConfig.NBI.NBIApplication.ServicePassword; }
            set { CurrentNormalizeConfig.NBI.NBIApplication.ServicePassword = value; }
        }

        public string ServiceUserRole { get; set; }
        public List<string> AdminGroups { get; set; }
        /// <summary>The group mapping the mapping screen edits.</summary>
        public List<GroupRoleMap> GroupRoleMaps { get; set; }
        public bool IsMappingChanged { get; set; }

        #region databases
        public ConnectionType ConnectionType { get; set; }
        public NDBDatabasetype DatabaseType { get; set; }
        public DBSetting PublishDB { get; set; }
        public DBSetting NormalizeDWDB { get; set; }
        public DBSetting NormalizeDWDBADB { get; set; }
        public DWDBWay DWDatabaseWay { get; set; }
        public bool OverrideNDB { get; set; }
        public bool ScriptNeedWarning { get; set; }
        public bool NeedShowLogPath { get; set; }
        public ExistingSchemaType UseExistingSchema { get; set; }
        public DBConnectionBase LastDWConnect { get; set; }
        public string DWSchemaPath { get; set; }
        public string Request_DW_DB_Version { get; set; }
        #endregion

        public string SerilizeObject(object value)
        {
            // A null value gives an empty string, not an empty XML document.
            if (value == null) return "";
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>Applies the security setting fetched from the Data Platform to the configuration.</summary>
        public void SetNormalizeServerInfo()
        {
            if (SecuritySetting == null || SecuritySetting.Publish_DBConnection == null)
                throw new SetupException(400, Common.GetValueFromXAML("NoSecuritySetting"));
            NBI nbi = CurrentNormalizeConfig.NBI;
            // Afterwards the configuration and PublishDB share the same connection object.
            nbi.Publish_DBConnection = PublishDB.CurrentDB = SecuritySetting.Publish_DBConnection;
            // LDAP and CAC are replaced only when the Data Platform sent them; otherwise the
            // earlier settings stay.
            if (SecuritySetting.LDAP != null) nbi.NBIApplication.LDAP = SecuritySetting.LDAP;
            if (SecuritySetting.CAC != null) nbi.NBIApplication.CAC = SecuritySetting.CAC;
            ConnectionType = SecuritySetting.Publish_DBConnection.ConnectionType;
            // Only Oracle maps to Oracle and every other kind becomes SQLServer, so SQLServerEXP
            // is never chosen here.
            DatabaseType = ConnectionType == ConnectionType.Oracle ? NDBDatabasetype.Oracle : NDBDatabasetype.SQLServer;
        }

        /// <summary>Registers the licence keys of the installation with the licence service.</summary>
        public void CopyRegisterLicense()
        {
            LicenseService.Register(Path.Combine(NormalizeBIBLL.GetInstallPath(), "Bin", "License"));
        }

        /// <summary>"" when the chosen site allows anonymous access, else the problem in words.</summary>
        public string CheckIISAnonymousAuthentication()
        {
            // The section is read at the site's location path, so a setting made on the site
            // overrides the server default.
            object enabled = new ServerManager().GetApplicationHostConfiguration()
                .GetSection("system.webServer/security/authentication/anonymousAuthentication", WebServer.IISWebSite)["enabled"];
            // Only a boolean true passes; false or a missing value gives the message.
            return true.Equals(enabled) ? "" : string.Format("Anonymous Authentication is not enabled for the web site [{0}].", WebServer.IISWebSite);
        }

        /// <summary>"" when the chosen site lets .dll requests through its request filtering, else the problem in words.</summary>
        public string CheckRequestfilteringfordll()
        {
            ConfigurationElement extensions = new ServerManager().GetApplicationHostConfiguration()
                .GetSection("system.webServer/security/requestFiltering", WebServer.IISWebSite).GetChildElement("fileExtensions");
            // The .dll entry is matched without regard to case.
            ConfigurationElement dll = extensions.GetCollection().FirstOrDefault(e => string.Equals((string)e["fileExtension"], ".dll", StringComparison.OrdinalIgnoreCase));
            // An explicit .dll entry decides through its allowed flag; without one, allowUnlisted
            // decides. Only an explicit false fails. For example, no .dll entry and allowUnlisted
            // false gives the message.
            bool allowed = !false.Equals(dll != null ? dll["allowed"] : extensions["allowUnlisted"]);
            return allowed ? "" : string.Format("Request Filtering of the web site [{0}] denies the file name extension .dll.", WebServer.IISWebSite);
        }

        /// <summary>Keeps the directory DN of the service account where a directory signs users in.</summary>
        public void SetAccountDN()
        {
            ApplicationAuth auth = UserAuthentication;
            // Skipped when no service user is set, or when the mode is none of LDAP, AD, WINNLB
            // and CAC; the stored DN then stays as it was.
            if (string.IsNullOrWhiteSpace(ServiceUserName) || (auth != ApplicationAuth.LDAP && auth != ApplicationAuth.AD && auth != ApplicationAuth.WINNLB && auth != ApplicationAuth.CAC))
                return;
            CurrentNormalizeConfig.NBI.NBIApplication.ServiceUserDN = LDAPADUtil.GetUserDN(MyLDAP.currentLDAP, ServiceUserName);
        }
    }
}
