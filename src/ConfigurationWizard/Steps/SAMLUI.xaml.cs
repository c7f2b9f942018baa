/*
 * A singleton wizard step for SAML authentication that is bound to the shared wizard state.
 * SetProperty runs when the user leaves the step. It fixes the certificate and signature settings,
 * switches user authentication to SAML and makes sure an internal account exists. It then copies
 * that account, with the IIS port and protocol, into the security account of the current
 * configuration, and links the memory configuration step as the next step. ReadProperty rebinds
 * the control to the SAML model, and SetValidateApi installs the SAML validator.
 */
using System;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SOLDERA.NormalizeBI.ConfigurationWizard.I18N;
using SOLDERA.NormalizeBI.ConfigurationWizard.Model;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using SOLDERA.NormalizeBI.IIS;
using SOLDERA.NormalizeBI.IIS.Models;
using MarkupConverter;
using Microsoft.Web.Administration;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using SOLDERA.NormalizeBI.Setup.BLL;
using SOLDERALog;
using bms.Common.Model;
using bms.Common.Util;


namespace SOLDERA.NormalizeBI.ConfigurationWizard.Steps
{
    /// <summary>
    /// SAMLUI.xaml 的交互逻辑
    /// </summary>
    public partial class SAMLUI : UserControl, MyControls
    {
        public delegate void WorkFinishDelegate(bool isSuccess);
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

        private string parentTitle;
        //Original Content of MainTitle,Windows.Title take it as Property.
        public string ParentTitle
        {
            get
            {
                return parentTitle;
            }
            set
            {
                parentTitle = value;
            }
        }
        private bool hasError;
        public bool HasError
        {
            get
            {
                return hasError;
            }
            set
            {
                hasError = value;
            }
        }
        private string topTitle;
        public string TopTitle
        {
            get
            {
                return topTitle;
            }
            set
            {
                topTitle = value;
            }
        }
        private string subTitle;
        public string SubTitle
        {
            get
            {
                return subTitle;
            }
            set
            {
                subTitle = value;
            }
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

        /// <summary>
        /// The one shared instance, created on the first GetInstance call and never reset, so
        /// PreStep, NextStep and the bound data persist each time the wizard returns to this step.
        /// </summary>
        static SAMLUI _instance;

        /// <summary>
        /// The constructor is private, so this lazy creation is the only way to get the control and
        /// every step refers to the same object.
        /// </summary>
        public static SAMLUI GetInstance()
        {
            if (_instance == null)
                _instance = new SAMLUI();
            return _instance;
        }
        private SAMLUI()
        {
            // The DataContext is assigned before InitializeComponent, so bindings created from the
            // XAML first resolve against the wizard object; ReadProperty later swaps it for the
            // SAML model.
            this.DataContext = NormalizeBIWizard.GetInstance();
            this.InitializeComponent();
            this.TopTitle = Common.GetValueFromXAML("LdapTitle");

            // Fills the localized "maintitle" template with the product name and version and
            // removes the space after "p>" tags. It then converts the HTML result to XAML.
            parentTitle = HtmlToXamlConverter.ConvertHtmlToXaml(string.Format(Common.GetValueFromXAML("maintitle"), "Welrotec Data Platform " + NormalizeBIWizard.GetInstance().VersionInfo).Replace("p> ", "p>"), true);
            Title = "SAML Authentication";
        }
        /// <summary>
        /// Recreated on every SetProperty call and used there only to read the site port and
        /// protocol.
        /// </summary>
        SOLDERA.NormalizeBI.IIS.Models.IISServer m_IISServer;
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        public bool SetProperty()
        {
            m_IISServer = new SOLDERA.NormalizeBI.IIS.Models.IISServer();
            DataItem item = m_IISServer.GetPortNProtocol();
            int port = 0;
            // A missing or non-numeric port leaves port at 0, and that 0 is stored as the security
            // account port.
            int.TryParse(item.GetStrValueByKey("Port"), out port);

            // Certificates are checked with online revocation and chain trust, and signatures use
            // RSA-SHA256.
            NormalizeBIWizard.GetInstance().MySAML.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;

            NormalizeBIWizard.GetInstance().MySAML.SignatureAlgorithm = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

            NormalizeBIWizard.GetInstance().MySAML.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.ChainTrust;
            
            
            NormalizeBIWizard.GetInstance().MyLDAP.UserAuthentication = ApplicationAuth.SAML;
            // An account is generated only when the user name or the password is empty, so an
            // existing pair survives repeated passes through this step.
            if (string.IsNullOrEmpty(NormalizeBIWizard.GetInstance().MySAML.InternalUser) ||
                string.IsNullOrEmpty(NormalizeBIWizard.GetInstance().MySAML.InternalUserPassword))
            {
                // The user name is generated without special characters and the password with
                // them. The static flag is left true afterwards.
                StringUtil.AllowSpecialCharsWhenGenerate = false;
                NormalizeBIWizard.GetInstance().MySAML.InternalUser = StringUtil.Generate();
                StringUtil.AllowSpecialCharsWhenGenerate = true;
                NormalizeBIWizard.GetInstance().MySAML.InternalUserPassword = StringUtil.Generate();
            }

            NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.Account4Security.UserName = NormalizeBIWizard.GetInstance().MySAML.InternalUser;
            NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.Account4Security.Password = NormalizeBIWizard.GetInstance().MySAML.InternalUserPassword;
            NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.Account4Security.Port = port;
            // IsHttps is true only for the exact string "https" (a case-sensitive comparison). The
            // host is always localhost.
            NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.Account4Security.IsHttps = item.GetStrValueByKey("Protocol") == "https";
            NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.Account4Security.Host = "localhost";

            // Links the memory configuration step both ways; returning true lets the wizard
            // advance.
            MemoryConfig.GetInstance().PreStep = this;
            NextStep = MemoryConfig.GetInstance();
            return true;
        }
        public void SetValidateApi()
        {
            // Replaces the global validation delegate, so the step that last called SetValidateApi
            // decides which validation runs.
            ValidateClass.vd = ValidateClass.ValidateSAML;
        }
        public void ReadProperty()
        {
            // Clearing first makes the bindings refresh even when the same model object is
            // assigned again.
            this.DataContext = null;
            this.DataContext = NormalizeBIWizard.GetInstance().MySAML;
        }
        void DisableUI()
        {
            // In WPF, disabling the control also disables all of its child controls.
            this.IsEnabled = false;
        }
        void EnableUI()
        {
            this.IsEnabled = true;
        }
    }
}
