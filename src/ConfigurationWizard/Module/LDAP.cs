/*
 * Exposes the directory step's inputs and results. The settings that persist are read and written
 * straight through the wizard singleton's current LDAP configuration, while the lists, flags and
 * messages live only in this object.
 */
using System.Collections.Generic;
using bms.Common.Model;

namespace SOLDERA.NormalizeBI.ConfigurationWizard.Module
{
    /// <summary>The directory step's state over the LDAP settings of the configuration.</summary>
    public class LDAP
    {
        public LDAPConfig currentLDAP
        {
            // Looked up on every access, so a replaced LDAP object, as SetNormalizeServerInfo
            // makes, is seen at once. Read it only after the wizard's constructor has finished;
            // before that, GetInstance would start building another wizard.
            get { return NormalizeBIWizard.GetInstance().CurrentNormalizeConfig.NBI.NBIApplication.LDAP; }
        }

        public ApplicationAuth UserAuthentication
        {
            get { return currentLDAP.UserAuthentication; }
            set { currentLDAP.UserAuthentication = value; }
        }

        public bool IsSSL
        {
            get { return currentLDAP.IsSSL; }
            set { currentLDAP.IsSSL = value; }
        }

        public bool IsConnect { get; set; }
        public bool ImportingCertificate { get; set; }
        public bool? IsCertificateSucceed
        {
            get { return currentLDAP.IsCertificateSucceed; }
            set { currentLDAP.IsCertificateSucceed = value; }
        }

        public List<string> UserList { get; set; }
        public bool UserGetSuccess { get; set; }
        public string UserErrorMessage { get; set; }
        public List<string> AuthoritiesList { get; set; }
        public bool AuthoritiesGetSuccess { get; set; }
        public string AuthoritiesErrorMessage { get; set; }
        public bool GroupGetSuccess { get; set; }
        public string GroupErrorMessage { get; set; }
    }
}
