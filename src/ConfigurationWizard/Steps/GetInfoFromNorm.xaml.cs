/*
 * A wizard page, built as a WPF user control, collects the web account details for the Normalize
 * server and checks the target database before the wizard moves on. The page exists once, through
 * GetInstance. Its bindings, ReadProperty and SetProperty all work on the same NormalizeWebAccount
 * object held by the NormalizeBIWizard singleton. ReadProperty pushes the model into the view and
 * SetProperty pulls it back. SetProperty then screens the database type, asks about some Oracle
 * versions and picks the next page. On upgrade installs it also reads the old configuration,
 * license, service account and version from the publish database. The protocol combo box handler
 * keeps IsHttps and the port in step with the chosen protocol.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using SOLDERA.NormalizeBI.ConfigurationWizard.Util;
using bms.Common.Model;
using bms.Common.Util;
using SOLDERA.NormalizeBI.Setup.BLL;
using System.Xml;
using SOLDERA.NormalizeBI.Model;
using SOLDERALog;
using SOLDERA.NormalizeBI.ConfigurationWizard.I18N;
using SOLDERA.NormalizeBI.Model.UpgradeService;

namespace SOLDERA.NormalizeBI.ConfigurationWizard.Steps
{
    /// <summary>
    /// GetInfoFromNorm.xaml 的交互逻辑
    /// </summary>
    public partial class GetInfoFromNorm : UserControl, MyControls
    {

        /// <summary>
        /// Navigation links for the wizard. SetProperty rewrites nextStep on each pass that gets
        /// past the database checks, so the following page depends on the current license state.
        /// </summary>
        private UserControl nextStep = null;
        private UserControl preStep = null;
        private string title;

        #region constructor

        /// <summary>
        /// The single shared page. Because the constructor is private and callers go through
        /// GetInstance, the password box and combo box keep their contents when the user moves back
        /// and forth.
        /// </summary>
        private static GetInfoFromNorm _instance = null;

        private GetInfoFromNorm()
        {
            try
            {
                // Binds the page to the wizard's shared web account object, so values the user
                // types go straight into that model.
                this.DataContext = NormalizeBIWizard.GetInstance().NormalizeWebAccount;

                InitializeComponent();
            }
            catch (Exception e)
            {
                // A failure here is logged and shown to the user, but construction still finishes,
                // so Title below is set either way.
                SOLDERALogger.SETUP.Debug("UI: License", e);
                MessageBox.Show(this.GetType() + ": " + e.Message);
            }
            this.Title = I18N.Resource.GetInfoFromNorm_GetInfoFromNorm_Get_Security_Information;
        }

         /// <summary>
         /// Setting IsEnabled on the whole control disables every child control as well, which
         /// locks the page.
         /// </summary>
         private void DisableUI()
        {
            // 2016-11-04 For Jenkins bug 9016, After deactivate license key, you cannot modify the web account to valid one.
            this.IsEnabled = false;
        }

        /// <summary>
        /// Reverses DisableUI. Child controls become usable again unless they are disabled on their
        /// own.
        /// </summary>
        private void EnableUI()
        {
            // 2016-11-04 For Jenkins bug 9016, After deactivate license key, you cannot modify the web account to valid one.
            this.IsEnabled = true;
        }
        #endregion

        #region GetInstance
        public static GetInfoFromNorm GetInstance()
        {
            // Created lazily on the first call. Every later call returns the same instance.
            if (_instance == null)
                _instance = new GetInfoFromNorm();
            return _instance;
        }
        #endregion GetInstance

        #region NextStep
        public UserControl NextStep
        {
            get { return nextStep; }
            set { nextStep = value; }
        }
        #endregion NextStep

        #region PreStep
        public UserControl PreStep
        {
            get { return preStep; }
            set { preStep = value; }
        }
        #endregion PreStep

        #region Title
        public string Title
        {
            get { return title; }
            set { title = value; }
        }
        #endregion Title

        #region Validate api
        /// <summary>
        /// set api
        /// </summary>
        public void SetValidateApi()
        {
            // Points the wizard's validation delegate at the Normalize service check. The password
            // is copied by hand because PasswordBox.Password is not a dependency property and
            // cannot be data-bound.
            ValidateClass.vd = new MyDelegate(ValidateClass.ValidateNormService);
            NormalizeBIWizard.GetInstance().NormalizeWebAccount.Password = passwordBox.Password;
        }
        #endregion

        #region ReadProperty
        /// <summary>
        /// read data model to view
        /// </summary>
        public void ReadProperty()
        {
            // The password is pushed by hand for the same binding reason. Combo index 0 is used
            // for plain HTTP and index 1 for HTTPS.
            passwordBox.Password = NormalizeBIWizard.GetInstance().NormalizeWebAccount.Password;
            if (!SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.IsHttps)
            {
                ComboBoxHttp.SelectedIndex = 0;
            }
            else
            {
                ComboBoxHttp.SelectedIndex = 1;
            }
        }
        #endregion

        #region SetProperty
        /// <summary>
        /// read view to data model
        /// </summary>
        public bool SetProperty()
        {
            Message message;
            try
            {
                // If the server info cannot be set, an error dialog appears and false keeps the
                // user on this page.
                NormalizeBIWizard.GetInstance().SetNormalizeServerInfo();
            }
            catch (Exception e)
            {
                SOLDERALogger.SETUP.Error(e);
                message = new Message(Common.GetWizardTitle(), e.Message, MessageBoxType.OK);
                message.ShowDialog();
                return false;
            }

            //OracleFamily::MSSQL32-59150 Update BMD Configuration Wizard to not allow Express as connection database
            if ( NormalizeBIWizard.GetInstance().DatabaseType == NDBDatabasetype.SQLServerEXP)
            {
                message = new Message(Common.GetWizardTitle(), I18N.Resource.GetInfoFromNorm_SetProperty_SOLDERA_User_Console_does_not_officially_support_Microsoft_SQL_Server_Express__The_user_console_may_work_but_any_issues_will_be_out_of_scope_for_SOLDERA_Support_, MessageBoxType.OK);

                message.ShowDialog();
                // The process ends after the notice, so an Express database never gets past this
                // step and nothing below runs for it.
                System.Environment.Exit(System.Environment.ExitCode);
            }
            // OracleFamily::MSSQL32-58032 – Should prompt a user that connect to Oracle 18C whether or not the user wants to upgrade the database
            DBConnectionBase connDb = NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.Publish_DBConnection;
            // Both Oracle checks below run only for Oracle connections, and each one queries the
            // database separately. A No answer to either prompt returns false and the user stays
            // on this page.
            if (connDb.ConnectionType == ConnectionType.Oracle)
            {
                bool isOracle18C = NormalizeBIBLL.IsOracle18C(connDb);
                if (isOracle18C == true)
                {
                    SOLDERALogger.SETUP.InfoFormat("Oracle database 18c is detected: [{0}]", isOracle18C);
                    Message messageOracle18C = new Message(Common.GetWizardTitle(), "Oracle 18C database is detected. This is not a supported database version. Are you sure you wish to proceed?", MessageBoxType.YesNo);
                    messageOracle18C.ShowDialog();

                    // DialogResult is a nullable bool. Yes continues to the next check and No
                    // stops here.
                    if (!messageOracle18C.DialogResult.Value)
                    {
                        return false;
                    }
                }
            }

            // Added detection of Oracle 19c database, to promote potential performance issues.
            if (connDb.ConnectionType == ConnectionType.Oracle)
            {
                // Runs after the 18c prompt, so a database that matches both checks would show
                // both dialogs in turn.
                bool isOracle19C = NormalizeBIBLL.IsOracle19C(connDb);
                if (isOracle19C == true)
                {
                    Message messageOracle19c = new Message(Common.GetWizardTitle(), "It appears you are connecting to a Oracle 19c database.  There is a known normalize processing performance issue when Oracle 19c is used.  Do you wish to proceed?  Click \"Yes\" to continue with the installation, or \"No\" to connect to a different database server. <br /><br />If yes clicked, keep going.  If no click, go back to the DB setup screen of configwizard.", MessageBoxType.YesNo);
                    messageOracle19c.ShowDialog();

                    if (!messageOracle19c.DialogResult.Value)
                    {
                        return false;
                    }
                }
            }

            //MYSQL14-61509 Setting the control visibility to Validate later when
            //the license is inherited and as per the Alliances request.

            if (SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.ContainAnalyzeLicense)
            {
                // When the configuration holds the analyze license, the license page comes next.
                // Otherwise the service page comes next. In both cases the target's PreStep points
                // back here so Back returns to this page.
                this.NextStep = License.GetLicense();
                License.GetLicense().PreStep = this;
            }
            else
            {

                // Writes the field directly, which has the same effect as going through the
                // NextStep setter.
                this.nextStep = ServiceWhenSAMLEnabled.GetService();
                ServiceWhenSAMLEnabled.GetService().PreStep = this;
            }

            // The protocol is read from the item text, not the index, and compared after trimming
            // and lower-casing. Any text other than http or https leaves IsHttps unchanged.
            string protocol = ((ComboBoxItem)ComboBoxHttp.SelectedItem).Content.ToString().Trim();
            if (protocol.ToLower().Trim() == "http")
            {
                SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.IsHttps = false;
            }
            if (protocol.ToLower().Trim() == "https")
            {
                SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.IsHttps = true;
            }

            // Only upgrade installs go through this block. Any failure here returns false before
            // the final true.
            if (NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.InstallWay == InstallWay.Upgrade)
            {
                try
                {
                    //To look up the NormalizeWebAccount values for upgrade installs
                    if (!NormalizeBIBLL.IsUpgradeFileTabExist(SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().PublishDB.CurrentDB, "ANALYZE_FILES"))
                    {
                        // The message goes into the wizard's ValidateMessage and is logged. No
                        // dialog is shown.
                        NormalizeBIWizard.GetInstance().ValidateMessage = I18N.Resource.Upgrade_Cannot_Load_Config_Table;
                        SOLDERALogger.SETUP.Info(I18N.Resource.Upgrade_Cannot_Load_Config_Table + " [ANALYZE_FILES].");
                        return false;
                    }

                    //2016-11-09 Move RegisterLicense before getting the ServicePassword. Because we need the license keys to check if AnalyzeLicense exists.
                    RegisterLicense();

                    // RegisterLicense and SetServiceAccount both catch and log their own errors,
                    // and their return values are ignored. Only the version checks below can stop
                    // this path.
                    SetServiceAccount();

                    // GetOldVersion returns null on any read or parse error, so the blank check
                    // covers both a failed read and an empty version element.
                    string before50Version = GetOldVersion();
                    if (string.IsNullOrWhiteSpace(before50Version))
                    {
                        message = new Message(Common.GetWizardTitle(), I18N.Resource.GetInfoFromNorm_SetProperty_Get_old_version_error__Please_check_the_Normalize_server_information_, MessageBoxType.OK);
                        message.ShowDialog();
                        return false;
                    }

                    // This is a plain prefix match. For example, "4.3.1" and "4.2" pass, while
                    // "4.1.9" and "5.0" are rejected with a dialog.
                    if (!before50Version.StartsWith("4.2") && !before50Version.StartsWith("4.3"))
                    {
                        message = new Message(Common.GetWizardTitle(), string.Format(I18N.Resource.GetInfoFromNorm_SetProperty__0__is_not_support_to_migrate_to_5_0_, before50Version), MessageBoxType.OK);
                        message.ShowDialog();
                        return false;
                    }
                }
                catch (Exception exp)
                {
                    // Any other exception in the upgrade block gives a generic upgrade message, is
                    // logged, and returns false.
                    NormalizeBIWizard.GetInstance().ValidateMessage = I18N.Resource.Some_Error_With_Upgrade;
                    SOLDERALogger.SETUP.Error(exp);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Loads the stored NBI.Configuration.config from the publish database, turns the binary
        /// content into text, and reads root/NormalizeBI/NormalizeDWDBVersion. A missing element
        /// raises an exception, which is caught below and turned into null.
        /// </summary>
        private string GetOldVersion()
        {
            try
            {
                string returnFile = NormalizeBIBLL.FindUpgradeFiles(SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().PublishDB.CurrentDB, false, "NBI.Configuration.config");
                returnFile = NormalizeBIBLL.ConvertBinaryToString(returnFile);

                XmlDocument xml = new XmlDocument();
                // With no resolver, external resources the XML refers to are never fetched while
                // it is parsed.
                xml.XmlResolver = null;
                xml.LoadXml(returnFile);
                XmlElement root = xml.DocumentElement;
                XmlElement secondDocumentElement = root.SelectSingleNode("NormalizeBI") as XmlElement;
                XmlElement versiondef = secondDocumentElement.SelectSingleNode("NormalizeDWDBVersion") as XmlElement;
                string version = versiondef.InnerText;
                SOLDERALogger.SETUP.InfoFormat(I18N.Resource.GetInfoFromNorm_ValidateOldVersion_The_old_version_is__0__, version);
                return version;
            }
            catch (Exception e)
            {
                SOLDERALogger.SETUP.Error(I18N.Resource.GetInfoFromNorm_ValidateOldVersion_Read_old_version_error_, e);
            }

            return null;
        }

        private bool SetServiceAccount()
        {
            try
            {
                // Reads the same stored configuration file as GetOldVersion. Here it reads the
                // children of NormalizeBI/NBIApplication.
                string returnFile = NormalizeBIBLL.FindUpgradeFiles(SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().PublishDB.CurrentDB, false, "NBI.Configuration.config");
                returnFile = NormalizeBIBLL.ConvertBinaryToString(returnFile);

                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                xml.LoadXml(returnFile);
                XmlElement root = xml.DocumentElement;
                XmlElement secondDocumentElement = root.SelectSingleNode("NormalizeBI") as XmlElement;
                XmlElement nbiApplication = secondDocumentElement.SelectSingleNode("NBIApplication") as XmlElement;

                // Names are matched without regard to case. Each matched value is RSA-decoded and
                // written to the wizard. An element that is absent leaves the wizard's earlier
                // value in place, and if a name appears twice the last one wins.
                foreach (XmlElement e in nbiApplication.ChildNodes)
                {
                    if (String.Equals(e.Name, "ServicePassword", StringComparison.InvariantCultureIgnoreCase))
                    {
                        //2016-11-09 Use new method to generate _servicePassword of NormalizeBIConfigHelper.
                        SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().ServicePassword = EncryptUtil.SafeRSADecode(CommonUtil.GetObjTranNull<string>(e.InnerText));
                    }
                    else if (String.Equals(e.Name, "ServiceUserName", StringComparison.InvariantCultureIgnoreCase))
                    {
                        SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().ServiceUserName = EncryptUtil.SafeRSADecode(CommonUtil.GetObjTranNull<string>(e.InnerText));
                    }
                }
            }
            catch (Exception exp)
            {
                SOLDERALogger.SETUP.Error(I18N.Resource.GetInfoFromNorm_SetServiceAccount_Get_old_service_account_error_, exp);
            }

            // Returns true even when reading failed, because the exception is only logged.
            return true;
        }
        #endregion

        #region Register License
        private bool RegisterLicense()
        {
            try
            {
                // Copies the license registration first. The status is then read from the BLL
                // license lookup and stored on the wizard.
                NormalizeBIWizard.GetInstance().CopyRegisterLicense();
                NormalizeBIWizard.GetInstance().LicenseState = NormalizeBIBLL.GetPentahoLicense().Status;
            }
            catch (Exception exp)
            {
                // After a failure LicenseState keeps whatever value it had before, and that value
                // decides the result below.
                SOLDERALog.SOLDERALogger.SETUP.Error("UI: License", exp);
            }

            // True only when the stored state is exactly Valid.
            return NormalizeBIWizard.GetInstance().LicenseState == LicenseStatus.Valid;
        }
        #endregion

        #region ComboBoxHttp_SelectionChanged
        private void ComboBoxHttp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also runs when ReadProperty or UserControl_Loaded changes SelectedIndex to a
            // different value, so those methods can change Port as well.
            string protocol = ((ComboBoxItem)ComboBoxHttp.SelectedItem).Content.ToString().Trim();
            if (protocol.ToLower().Trim() == "http")
            {
                SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.IsHttps = false;
                // The port is changed only when it is unset (below 1) or still set to the other
                // protocol's default. For example, switching to HTTP turns 443 into 80, while a
                // custom 8080 is kept.
                if (SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.Port < 1 ||
                    SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.Port == 443)
                {
                    SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.Port = 80;
                }
            }
            if (protocol.ToLower().Trim() == "https")
            {
                SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.IsHttps = true;
                // The HTTPS mirror of the rule above: 0 or 80 becomes 443, and any other port is
                // kept.
                if (SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.Port < 1 ||
                    SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.Port == 80)
                {
                    SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.Port = 443;
                }
            }
        }
        #endregion ComboBoxHttp_SelectionChanged

        #region UserControl_Loaded
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 2013.12.18 - [Configwizard error when rerun the configwizard again after the first running] -
            // Get Normalize Info page, the HTTP/HTTPS selection should be kept in previous setting
            if (!SOLDERA.NormalizeBI.ConfigurationWizard.Module.NormalizeBIWizard.GetInstance().NormalizeWebAccount.IsHttps)
            {
                // Loaded fires each time the control enters the visual tree, so revisiting the
                // page selects the protocol stored in the model again.
                ComboBoxHttp.SelectedIndex = 0;
            }
            else
            {
                ComboBoxHttp.SelectedIndex = 1;
            }

            //set the subtitle
            SubTitle.Text = string.Format(Common.GetValueFromXAML("GetInfoFromNormSubTitle"), "Welrotec User Console", "Welrotec Data Platform");
        }
        #endregion
    }
}
