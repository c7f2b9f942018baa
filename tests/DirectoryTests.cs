using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using bms.Common.Model;
using SOLDERA.NormalizeBI;
using SOLDERA.NormalizeBI.ConfigurationWizard;
using SOLDERA.NormalizeBI.ConfigurationWizard.I18N;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using SOLDERA.NormalizeBI.Setup.BLL;
using Xunit;

namespace Tests
{
    /// <summary>Against the slapd tests/run.sh started from stubs/LDAP, and the sign-in stand-in.</summary>
    public class DirectoryTests : IDisposable
    {
        private readonly NormalizeBIWizard wizard = NormalizeBIWizard.GetInstance();
        private readonly string accounts = Path.GetTempFileName();

        public DirectoryTests()
        {
            // The admin account and password here must match the directory server's data;
            // ValidateLdapRefusesAWrongPassword changes only the password.
            wizard.CurrentNormalizeConfig.NBI.NBIApplication.LDAP = new LDAPConfig
            {
                UserAuthentication = ApplicationAuth.LDAP, URL = "127.0.0.1", Port = 3890, BaseDN = "dc=welrotec,dc=test",
                UserName = "uid=ldapadmin,ou=people,dc=welrotec,dc=test", Password = "secret"
            };
            // Only "ucadmins" maps to Admin, and the service-user checks measure admin membership
            // against this map.
            wizard.CurrentNormalizeConfig.NBI.NBIApplication.GroupRoleMaps = new List<GroupRoleMap> { new GroupRoleMap { GroupName = "ucadmins", AuthName = "Admin" } };
            File.WriteAllLines(accounts, new[] { @"WELROTEC\svc:svc-pw" });
            Environment.SetEnvironmentVariable("WINDOWS_ACCOUNTS_FILE", accounts);
            wizard.ValidateMessage = "";
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WINDOWS_ACCOUNTS_FILE", null);
            File.Delete(accounts);
            // RegisterCertificate and Cac both import data/ca.pem into this store, so it is
            // removed here to keep later runs from starting with it already trusted.
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(new X509Certificate2("data/ca.pem"));
            store.Close();
        }

        [Fact]
        public void ValidateLdapFindsUsersAuthoritiesAndTheAdminsGroups()
        {
            Assert.True(ValidateClass.ValidateLDAP());
            // Assert.Equal compares lists in order, so the expected names are sorted without
            // regard to case ("Carol" after "bob").
            Assert.Equal(new List<string> { "alice", "bob", "Carol", "ivan", "ldapadmin", "nobody" }, wizard.MyLDAP.UserList);
            Assert.Equal(new List<string> { "UCAdmins", "UCUsers" }, wizard.MyLDAP.AuthoritiesList);
            Assert.True(wizard.MyLDAP.GroupGetSuccess);
        }

        [Fact]
        public void ValidateLdapRefusesAWrongPassword()
        {
            wizard.MyLDAP.currentLDAP.Password = "wrong";
            Assert.False(ValidateClass.ValidateLDAP());
            Assert.Equal(Resource.ValidateClass_ValidateLDAPCON_Can_not_connect_LDAP_, wizard.ValidateMessage);
        }

        [Fact]
        public void RegisterCertificateImportsACaAndRefusesOtherText()
        {
            wizard.MyLDAP.IsSSL = true;
            // ValidateMessage is given as the failure text, so a failed import shows why.
            Assert.True(ValidateClass.RegisterCertificate(File.ReadAllText("data/ca.pem"), ".cer"), wizard.ValidateMessage);
            Assert.False(ValidateClass.RegisterCertificate("no certificate", ".cer"));
            wizard.MyLDAP.IsSSL = false;
            // RegisterCertificate returns a nullable result: without SSL it gives null and does
            // not try to read the text.
            Assert.Null(ValidateClass.RegisterCertificate("no certificate", ".cer"));
        }

        [Fact]
        public void ValidateServiceChecksTheWindowsAccount()
        {
            wizard.UserAuthentication = ApplicationAuth.WIN;
            wizard.ServiceUserName = @"WELROTEC\svc";
            wizard.ServicePassword = "svc-pw";
            Assert.True(ValidateClass.ValidateService());
            wizard.ServicePassword = "wrong";
            Assert.False(ValidateClass.ValidateService());
            // A wrong password yields false and this specific message, not a general connection
            // error.
            Assert.Equal(Common.GetValueFromXAML("uierr_ChooseServiceUser_TestNTAccount_The_windows_service_username_or_password_isn_t_correct__Please_check_your_account_in_your_domain_"), wizard.ValidateMessage);
        }

        [Fact]
        public void ValidateServiceNeedsTheDirectoryUserInAnAdminGroupWhateverHisDN()
        {
            wizard.ServiceUserName = "alice";
            // With no UserAuthentication set in this test, the service user is looked up in the
            // directory; alice and ivan are expected to be in an admin group and bob not.
            Assert.True(ValidateClass.ValidateService());
            wizard.ServiceUserName = "ivan";
            Assert.True(ValidateClass.ValidateService());
            wizard.ServiceUserName = "bob";
            Assert.False(ValidateClass.ValidateService());
            Assert.Equal(Common.GetValueFromXAML("ServiceUserIsNotAdmin"), wizard.ValidateMessage);
        }

        private CACConfig Cac(string certificate, string attribute)
        {
            // The CA goes into the local store before the thumbprint is read, so the chain check
            // in ValidateCAC can find it.
            NormalizeBIBLL.ImportCertificate2Local("data/ca.pem", wizard.MyLDAP.currentLDAP);
            string ca = new X509Certificate2("data/ca.pem").Thumbprint;
            // Thumprint2 only needs to differ from the CA thumbprint; tests that check the
            // same-thumbprint rule overwrite it.
            return new CACConfig { Thumprint1 = ca, Thumprint2 = "00 11", CertificateContent = File.ReadAllText("data/" + certificate), UserAttribute = attribute };
        }

        [Fact]
        public void ValidateCacChecksThumbprintsAndTheCertificatesCa()
        {
            CACConfig cac = Cac("alice.pem", "cn");
            // The lowercase copy is still refused as the same thumbprint, so the comparison
            // ignores case.
            cac.Thumprint2 = cac.Thumprint1.ToLower();
            Assert.False(ValidateClass.ValidateCAC(wizard.MyLDAP.currentLDAP, cac));
            Assert.Equal("The CA Thumprints cannot be the same", wizard.ValidateMessage);

            // bob.pem fails the trust check, and the message begins with the chain error.
            Assert.False(ValidateClass.ValidateCAC(wizard.MyLDAP.currentLDAP, Cac("bob.pem", "cn")));
            Assert.StartsWith("The certificate chain is not trusted", wizard.ValidateMessage);
        }

        [Theory]
        [InlineData("userPrincipalName", "alice@welrotec.test")]
        [InlineData("cn", "alice")]
        public void ValidateCacFindsTheCertificateUsersGroups(string attribute, string userName)
        {
            CACConfig cac = Cac("alice.pem", attribute);
            Assert.True(ValidateClass.ValidateCAC(wizard.MyLDAP.currentLDAP, cac), wizard.ValidateMessage);
            // On success ValidateCAC writes the name read from the chosen attribute into
            // cac.UserName.
            Assert.Equal(userName, cac.UserName);
        }

        [Fact]
        public void ValidateCacRefusesAUserWithoutGroups()
        {
            // nobody.pem passes the trust check but has no group, and is refused for that reason.
            Assert.False(ValidateClass.ValidateCAC(wizard.MyLDAP.currentLDAP, Cac("nobody.pem", "cn")));
            Assert.Equal("There is no group assigned to this certificate", wizard.ValidateMessage);
        }
    }
}
