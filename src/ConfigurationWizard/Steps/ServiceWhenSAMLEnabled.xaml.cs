/*
 * A singleton wizard step shown when SAML is enabled; it hides its service account inputs and then
 * moves on to the SAML step. SetProperty links the SAML step, checks IIS anonymous authentication
 * and request filtering, and ends the process if either check reports a problem. Otherwise it sets
 * the account DN and clears the service user name. The Test button starts a BackgroundWorker whose
 * progress values drive a UI-thread sequence: disable the control, run the validation, wait until
 * the wizard's Validating flag clears, then re-enable. Group checks and group lookup apply only
 * with the analyze license, and they fail only for authentication modes other than IIS and SAML
 * when no admin groups were found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using SOLDERA.NormalizeBI.ConfigurationWizard.I18N;
using SOLDERA.NormalizeBI.ConfigurationWizard.Model;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using SOLDERA.NormalizeBI.Setup.BLL;
using SOLDERALog;
using bms.Common.Model;
using bms.Common.Util;
using MessageBox = System.Windows.MessageBox;

namespace SOLDERA.NormalizeBI.ConfigurationWizard.Steps
{
    /// <summary>
    /// ServiceWhenSAMLEnabled.xaml 的交互逻辑
    /// </summary>
    public partial class ServiceWhenSAMLEnabled : UserControl, MyControls
    {
        private static ServiceWhenSAMLEnabled _instance;

        public static ServiceWhenSAMLEnabled GetService()
        {
            if (_instance == null)
                _instance = new ServiceWhenSAMLEnabled();
            return _instance;
        }

        /// <summary>
        /// Reused for every Test click. RunWorkerAsync throws InvalidOperationException if it is
        /// called while a run is still in progress.
        /// </summary>
        private BackgroundWorker _backworker = null;
        private ServiceWhenSAMLEnabled()
        {
            DataContext = NormalizeBIWizard.GetInstance();
            InitializeComponent();

            _backworker = new BackgroundWorker();
            // DoWork signals its stages as progress values 0, 1 and 100, which ProgressChanged
            // handles on the UI thread.
            _backworker.WorkerReportsProgress = true;
            _backworker.WorkerSupportsCancellation = true;
            _backworker.DoWork += _backworker_DoWork;
            _backworker.ProgressChanged += _backworker_ProgressChanged;
            _backworker.RunWorkerCompleted += _backworker_RunWorkerCompleted;

            SubTitle.Text = string.Format(Common.GetValueFromXAML("IISWebsiteDecriptionWhenSAML"), "Welrotec User Console");
            Title = Resource.Service_Service_Specify__0__Local_User_Account;
        }
        private UserControl nextStep;
        public UserControl NextStep
        {
            get { return nextStep; }
            set { nextStep = value; }
        }
        private UserControl preStep;
        public UserControl PreStep
        {
            get { return preStep; }
            set { preStep = value; }
        }
        private string title;
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }
        public void SetValidateApi()
        {
            // IsUserGroupsEmpty also writes the error message when it returns true. In that case
            // the installed validator always fails with the same text.
            if (!IsUserGroupsEmpty())
            {
                ValidateClass.vd = ValidateClass.ValidateServiceIIS;
            }
            else
            {
                ValidateClass.vd = () => {
                    NormalizeBIWizard.GetInstance().ValidateMessage =
                                "Specific user account has no candidate group for the Management Group.";
                    return false;
                };
            }
        }
        public void ReadProperty()
        {
            try
            {
                NormalizeBIWizard wiz = NormalizeBIWizard.GetInstance();
                SOLDERALogger.SETUP.Info("The authentication of User Console is:" + wiz.UserAuthentication.ToString());
                // Preselects the first website only when none is chosen yet and the list is not
                // empty.
                if (wiz.WebServer.IISWebSite == null && cbWebSiteList.Items.Count > 0) cbWebSiteList.SelectedIndex = 0;

                // Both branches hide the service group box and the LDAP hint. Only the unlicensed
                // branch also ends validation and enables Next.
                if (NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.ContainAnalyzeLicense)
                {
                    gbService.Visibility = Visibility.Hidden;
                    tbSpecifyLDAP.Visibility = Visibility.Hidden;
                }
                else
                {
                    gbService.Visibility = Visibility.Hidden;
                    tbSpecifyLDAP.Visibility = Visibility.Hidden;

                    NormalizeBIWizard.GetInstance().Validating = false;
                    NormalizeBIWizard.GetInstance().NextEnable = true;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the step still shows.
                SOLDERALogger.SETUP.Error(ex);
            }
        }
        public bool SetProperty()
        {
            // The SAML step becomes next and points back here before the IIS checks run.
            SAMLUI.GetInstance().PreStep = this;
            NextStep = SAMLUI.GetInstance();
            
            NormalizeBIWizard wizard = NormalizeBIWizard.GetInstance();
            string checkResult = wizard.CheckIISAnonymousAuthentication();
            string checkRequestresult = wizard.CheckRequestfilteringfordll();
            // A non-empty result from either check counts as a configuration error.
            if (!string.IsNullOrEmpty(checkRequestresult) || !string.IsNullOrEmpty(checkResult))
            {
                // An OK-only message box returns OK when it is dismissed, so a failed check ends
                // the process with exit code 0 instead of returning to the wizard.
                if (MessageBox.Show(Resource.NormalizeBIWizard_NormalizeBIWizard_IIS_has_configuration_errors__please_check_it_and_rerun_Wizard_ + Environment.NewLine + checkResult + Environment.NewLine + checkRequestresult, Common.GetWizardTitle(), System.Windows.MessageBoxButton.OK) ==
                   MessageBoxResult.OK)
                {
                    Environment.Exit(0);
                }
            }
            NormalizeBIWizard.GetInstance().SetAccountDN();

            // A blank service user name makes GetGroups4User skip the group lookup.
            NormalizeBIWizard.GetInstance().ServiceUserName = null;
            return true;
        }
        private bool SetServiceAccount()
        {
            try
            {
                // Reads the stored configuration from the published database, converts it to text
                // and parses it as XML. It then walks the children of NormalizeBI/NBIApplication.
                // Any exception, including one from a missing element, is logged, and the method
                // still returns true.
                string content = NormalizeBIBLL.FindUpgradeFiles(NormalizeBIWizard.GetInstance().PublishDB.CurrentDB, false, "NBI.Configuration.config");
                content = NormalizeBIBLL.ConvertBinaryToString(content);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(content);
                XmlElement ele = doc.DocumentElement;
                XmlElement normalizeBI = ele.SelectSingleNode("NormalizeBI") as XmlElement;
                XmlElement appEle = normalizeBI.SelectSingleNode("NBIApplication") as XmlElement;
                foreach (XmlElement node in appEle.ChildNodes)
                {
                    // Element names are compared case-insensitively, and both values are
                    // RSA-decoded before they are stored.
                    if (string.Equals(node.Name, "ServicePassword", StringComparison.InvariantCultureIgnoreCase))
                    {
                        NormalizeBIWizard.GetInstance().ServicePassword =
                            EncryptUtil.SafeRSADecode(CommonUtil.GetObjTranNull<string>(node.InnerText));
                    }
                    else if (string.Equals(node.Name, "ServiceUserName", StringComparison.InvariantCultureIgnoreCase))
                    {
                        NormalizeBIWizard.GetInstance().ServiceUserName =
                            EncryptUtil.SafeRSADecode(CommonUtil.GetObjTranNull<string>(node.InnerText));
                    }
                }
            }
            catch (Exception exception)
            {
                SOLDERALogger.SETUP.Error(Resource.GetInfoFromNorm_SetServiceAccount_Get_old_service_account_error_, exception);
            }
            return true;
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            NormalizeBIWizard.GetInstance().ValidateMessage = "";
            // The background run starts only if NextValidate.IsValid passes; otherwise the message
            // asks the user to finish the fields.
            if (NextValidate.IsValid(this))
            {
                _backworker.RunWorkerAsync();
            }
            else
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("sometextisnotfinished");
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends. An empty message means TestValidate recorded no
        /// error, so success is shown and Next is enabled, overriding the false that TestValidate's
        /// finally block set.
        /// </summary>
        private void _backworker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            EnableUI();
            if (string.IsNullOrWhiteSpace(NormalizeBIWizard.GetInstance().ValidateMessage))
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = Common.GetValueFromXAML("testsuccessful");
                NormalizeBIWizard.GetInstance().Validating = false;
                NormalizeBIWizard.GetInstance().NextEnable = true;
            }
        }

        private void _backworker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Value 0 clears the message, marks validation as running and disables the control.
            if (e.ProgressPercentage == 0)
            {
                NormalizeBIWizard.GetInstance().ValidateMessage = "";
                NormalizeBIWizard.GetInstance().Validating = true;
                NormalizeBIWizard.GetInstance().NextEnable = false;
                DisableUI();
            }
            if (e.ProgressPercentage == 1)
            {
                // TestValidate runs synchronously on the UI thread. Its finally block clears
                // Validating, which ends the wait loop in DoWork.
                TestValidate();
                NormalizeBIWizard.GetInstance().ShowBusy = false;
            }
            if (e.ProgressPercentage == 100)
            {
                EnableUI();
            }
        }

        private void _backworker_DoWork(object sender, DoWorkEventArgs e)
        {
            // ReportProgress posts to the UI thread without waiting. The loop therefore sees
            // Validating as true only if the handler for value 0 has run before the loop's first
            // check.
            _backworker.ReportProgress(0);

            Thread.Sleep(500);

            _backworker.ReportProgress(1);
            // Polls every 500 ms. The worker completes only after something clears Validating.
            while (NormalizeBIWizard.GetInstance().Validating)
            {
                Thread.Sleep(500);
            }
            _backworker.ReportProgress(100);
        }

        private void DisableUI()
        {
            IsEnabled = false;
        }
        private void EnableUI()
        {
            IsEnabled = true;
        }

        private void TestValidate()
        {
            try
            {
                // When the group check fails, IsUserGroupsEmpty has already written its error and
                // no service validation runs. An exception's message becomes the validation
                // message.
                if (!IsUserGroupsEmpty())
                {
                    ValidateClass.ValidateService();
                }
            }
            catch (System.Exception e)
            {
                SOLDERALogger.SETUP.Error("Fault occurs when verifying Management Account: ", e);
                NormalizeBIWizard.GetInstance().ValidateMessage = e.Message;
            }
            finally
            {
                // Always clears Validating and disables Next, whatever the outcome.
                NormalizeBIWizard.GetInstance().Validating = false;
                NormalizeBIWizard.GetInstance().NextEnable = false;
            }
        }

        /// <summary>
        /// Returns true only with the analyze license, authentication that is neither IIS nor SAML,
        /// and a null or empty AdminGroups list. For example, the license plus Forms authentication
        /// with no groups gives true; without the license the result is always false.
        /// </summary>
        private bool IsUserGroupsEmpty()
        {
            var wiz = NormalizeBIWizard.GetInstance();
            if (wiz.CurrentNormalizeConfig.NBI.ContainAnalyzeLicense)
            {
                if (wiz.MyLDAP.currentLDAP.UserAuthentication != ApplicationAuth.IIS
                    && wiz.MyLDAP.currentLDAP.UserAuthentication != ApplicationAuth.SAML
                    && (wiz.AdminGroups == null || wiz.AdminGroups.Count == 0))
                {
                    string error = "Specific user account has no candidate group for the Management Group.";
                    SOLDERALogger.SETUP.Error(error);
                    wiz.ValidateMessage = error;
                    return true;
                }
            }

            return false;
        }

        private void GetGroups4User()
        {
            NormalizeBIWizard wiz = NormalizeBIWizard.GetInstance();
            try
            {
                wiz.ValidateMessage = "";
                // The lookup needs the analyze license and IIS, Forms or SAML authentication. The
                // blank check uses wiz.ServiceUserName, while the query passes
                // NBIApplication.ServiceUserName.
                if ((wiz.MyLDAP.currentLDAP.UserAuthentication == ApplicationAuth.IIS ||
                     wiz.MyLDAP.currentLDAP.UserAuthentication == ApplicationAuth.Forms ||
                     wiz.MyLDAP.currentLDAP.UserAuthentication == ApplicationAuth.SAML) &&
                    wiz.CurrentNormalizeConfig.NBI.ContainAnalyzeLicense)
                {
                    wiz.AdminGroups = new List<string>();
                    if (!string.IsNullOrWhiteSpace(wiz.ServiceUserName))
                    {
                        wiz.AdminGroups = LDAPADUtil.GetLDAPGroup(wiz.MyLDAP.currentLDAP, wiz.CurrentNormalizeConfig.NBI.NBIApplication.ServiceUserName);
                    }
                    // Keeps the current role if it is in the list; otherwise it takes the first
                    // group. For example, groups {A, B} with role "C" give role "A".
                    if (wiz.AdminGroups != null && wiz.AdminGroups.Count > 0 && (string.IsNullOrWhiteSpace(wiz.ServiceUserRole) || !wiz.AdminGroups.Contains(wiz.ServiceUserRole)))
                        wiz.ServiceUserRole = wiz.AdminGroups[0];
                }
            }
            catch (System.Exception e)
            {
                SOLDERALogger.SETUP.Error("Fault occurs when get user's groups: ", e);
                // A failed lookup leaves an empty group list, which IsUserGroupsEmpty treats as
                // empty.
                wiz.AdminGroups = new List<string>();
            }
        }

        private void TxtServiceUser_OnLostFocus(object sender, RoutedEventArgs e)
        {
            GetGroups4User();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // On every load, both service account fields are cleared and disabled, so no account
            // can be typed on this step.
            txtServiceUser.Text = null;
            txtServiceUser.IsEnabled = false;
            passwordBox.Password = null;
            passwordBox.IsEnabled = false;
        }
    }
}
