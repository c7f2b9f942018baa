/*
 * Exercises the configuration wizard through the instance that NormalizeBIWizard.GetInstance()
 * returns, covering the SAML form rules, background validation, memory bounds, the SAML
 * certificate check, the group-role mapping check and saving then reloading. The tests set fields
 * on that instance and replace the static ValidateClass.vd, and parallel runs are turned off for
 * the assembly, so they run one at a time. Besides each validator's bool result, most tests read
 * the text it leaves in wizard.ValidateMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using bms.Common.Model;
using SOLDERA.NormalizeBI;
using SOLDERA.NormalizeBI.ConfigurationWizard;
using SOLDERA.NormalizeBI.ConfigurationWizard.Classes;
using SOLDERA.NormalizeBI.ConfigurationWizard.I18N;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CoreTests
    {
        private readonly NormalizeBIWizard wizard = NormalizeBIWizard.GetInstance();
        /// <summary>
        /// These are the properties whose error the SAMLConfigWizard indexer reports; after
        /// FillSaml, each is expected to give null, meaning no error.
        /// </summary>
        private static readonly string[] SamlFields = { "IdPMetadata", "Issuer", "SingleSignOnDestination", "SingleLogoutDestination", "SigningCertificateFile", "SigningCertificatePassword" };

        /// <summary>
        /// Gives every field in SamlFields a usable value. IdPMetadata has spaces at both ends so
        /// that trimming can be seen, and the certificate path is made absolute from data/saml.pfx
        /// under the working directory.
        /// </summary>
        private void FillSaml()
        {
            SAMLConfigWizard saml = wizard.MySAML;
            saml.IdPMetadata = "  https://idp/metadata ";
            saml.Issuer = "issuer";
            saml.SingleSignOnDestination = "https://idp/sso";
            saml.SingleLogoutDestination = "https://idp/slo";
            saml.SigningCertificateFile = Path.GetFullPath("data/saml.pfx");
            saml.SigningCertificatePassword = "secret";
        }

        [Fact]
        public void SamlFormRulesDriveWarningsAndNext()
        {
            SAMLConfigWizard saml = wizard.MySAML;
            FillSaml();
            // The form writes through, trimmed, to the SAML settings of the current config.
            Assert.Equal("https://idp/metadata", wizard.CurrentNormalizeConfig.NBI.NBIApplication.SAML.IdPMetadata);
            foreach (string field in SamlFields) Assert.Null(saml[field]);
            Assert.True(wizard.NextEnable);

            // An all-space Issuer is stored as "" and its error becomes the NullWarning text with
            // the field name, which turns Next off.
            saml.Issuer = "   ";
            Assert.Equal("", saml.Issuer);
            Assert.Equal(string.Format(Common.GetValueFromXAML("NullWarning"), "Issuer"), saml["Issuer"]);
            Assert.False(wizard.NextEnable);
            // Reading another field's error, which is null, leaves Next off while Issuer is still
            // blank.
            Assert.Null(saml["IdPMetadata"]);
            Assert.False(wizard.NextEnable);

            // A name outside the validated fields gives ArgumentException rather than null.
            Assert.Throws<ArgumentException>(() => saml["InternalUser"]);

            saml.RevocationMode = X509RevocationMode.NoCheck;
            Assert.Equal(X509RevocationMode.NoCheck, wizard.CurrentNormalizeConfig.NBI.NBIApplication.SAML.RevocationMode);
        }

        [Fact]
        public void ValidateAsyncRunsTheValidatorInTheBackground()
        {
            int workerThread = 0, refreshingDuring = 0;
            // The replaced validator records the thread it runs on and the Refreshing value it
            // sees, then reports success.
            ValidateClass.vd = () => { workerThread = Thread.CurrentThread.ManagedThreadId; refreshingDuring = wizard.Refreshing; return true; };
            wizard.ValidateResult = false;
            new ValidateAsync().Start();
            // Polls up to 100 times at 50 ms, about 5 seconds in all, until the validator has run
            // and Refreshing is back to 0.
            for (int i = 0; i < 100 && (workerThread == 0 || wizard.Refreshing != 0); i++) Thread.Sleep(50);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, workerThread);
            // Refreshing is expected to read 3 while validation runs and 0 afterwards, and
            // ValidateResult takes the validator's true.
            Assert.Equal(3, refreshingDuring);
            Assert.True(wizard.ValidateResult);
            Assert.Equal(0, wizard.Refreshing);
        }

        [Theory]
        [InlineData(1000, 2048, "min")]
        [InlineData(4096, 500, "search")]
        [InlineData(10000, 8000, "total")]
        public void ValidateMemoryRefusesSizesOutOfBounds(int memory, int search, string problem)
        {
            MemoryModule module = wizard.Memory_Module;
            // With 16000 MB physical, 1000 MB falls below MemoryModule.MinValue and a 500 MB
            // search size falls below MinSearchValue. The pair 10000 and 8000 is expected to fail
            // on the total-memory message.
            module.PhysicalMemorySize = 16000;
            module.MemorySize = memory;
            module.SearchMemorySize = search;
            Assert.False(ValidateClass.ValidateMemory());
            string expected = problem == "min" ? string.Format(Resource.ValidateClass_ValidateMemory_The_assigned_memory_can_not_below_the_minimum_memory_, MemoryModule.MinValue)
                : problem == "search" ? string.Format(Resource.ValidateClass_ValidateMemory_The_assigned_search_memory_must_be_equal_to_or_greater_than_the_minimum_memory_requirement___0__MB__, MemoryModule.MinSearchValue)
                : Resource.ValidateClass_ValidateMemory_The_assigned_memory_can_not_above_the_total_memory_;
            Assert.Equal(expected, wizard.ValidateMessage);
        }

        [Fact]
        public void ValidateMemoryPassesWithAWarningBelowTheSuggestion()
        {
            MemoryModule module = wizard.Memory_Module;
            module.PhysicalMemorySize = 16000;
            // 12000 MB available and 3000 MB assigned pass, but they leave a static WarnMessage
            // naming Maximum RAM.
            module.AvailableSize = 12000;
            module.MemorySize = 3000;
            module.SearchMemorySize = MemoryModule.SuggestSearchMinValue;
            Assert.True(ValidateClass.ValidateMemory());
            Assert.Equal(string.Format(Resource.ValidateClass_ValidateMemory_Memory_size_can_not_less_than__0__, "Maximum RAM"), MemoryModule.WarnMessage);
        }

        [Fact]
        public void ValidateSamlOpensTheSigningCertificateWithItsKey()
        {
            FillSaml();
            Assert.True(ValidateClass.ValidateSAML());

            wizard.MySAML.SigningCertificatePassword = "wrong";
            Assert.False(ValidateClass.ValidateSAML());
            // Only the first 20 characters of the cannot-open text are compared with the start of
            // the message.
            Assert.StartsWith(Common.GetValueFromXAML("SAMLCertificateCannotOpen").Substring(0, 20), wizard.ValidateMessage);

            wizard.MySAML.SigningCertificateFile = "data/missing.pfx";
            Assert.False(ValidateClass.ValidateSAML());
            // A missing file is reported with its path as given, still relative.
            Assert.Equal(string.Format(Common.GetValueFromXAML("SAMLCertificateFileNotFound"), "data/missing.pfx"), wizard.ValidateMessage);
        }

        private static GroupRoleMap Map(string group, string role)
        {
            return new GroupRoleMap { GroupName = group, AuthName = role };
        }

        [Fact]
        public void NeedResetLdapRefusesAMappingWithoutAdmin()
        {
            wizard.GroupRoleMaps = new List<GroupRoleMap> { Map("Users", "User") };
            Assert.False(ValidateClass.NeedResetLDAP());
            // A mapping list with no Admin role is refused, and the message is filled in with the
            // console's name.
            Assert.Equal(string.Format(Common.GetValueFromXAML("not_choose_at_least_one_Administrator_on_the_Technopedia_Analyze_Role_columns"), "Welrotec User Console"), wizard.ValidateMessage);
        }

        [Fact]
        public void NeedResetLdapReportsChangedAddedAndDeletedMappingsUnderWinNlb()
        {
            wizard.UserAuthentication = ApplicationAuth.WINNLB;
            // Compared with the last mapping, G2 moves from User to Admin, G4 is new, G3 is gone
            // and G1 is unchanged.
            wizard.CurrentNormalizeConfig.NBI.NBIApplication.LastGroupRoleMapping = new List<GroupRoleMap> { Map("G1", "Admin"), Map("G2", "User"), Map("G3", "User") };
            wizard.GroupRoleMaps = new List<GroupRoleMap> { Map("G1", "Admin"), Map("G2", "Admin"), Map("G4", "User") };
            Assert.True(ValidateClass.NeedResetLDAP());
            Assert.True(wizard.IsMappingChanged);
            // Each entry reads old group, new group, role. The changed G2 carries both names and
            // its new role, the added G4 has a null old group, and the deleted G3 has a null new
            // group and its old role. The unchanged G1 is left out.
            Assert.Equal(new List<string[]> { new[] { "G2", "G2", "Admin" }, new[] { null, "G4", "User" }, new[] { "G3", null, "User" } },
                wizard.MyLDAP.currentLDAP.ChangedGroupRoleMap);
            Assert.Equal(3, wizard.CurrentNormalizeConfig.NBI.NBIApplication.GroupRoleMaps.Count);
        }

        [Fact]
        public void SavedSettingsLoadAsXmlAndStartARerun()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(NormalizeBIWizard.ConfigFile));
            wizard.Memory_Module.MemorySize = 5120;
            wizard.Memory_Module.SearchMemorySize = 2560;
            try
            {
                wizard.Save();
                // Loading the file into XmlDocument checks that the saved settings are well-formed
                // XML.
                new System.Xml.XmlDocument().Load(NormalizeBIWizard.ConfigFile);
                // A second instance, built through Activator with non-public constructors allowed,
                // has to read the saved sizes back from ConfigFile.
                NormalizeBIWizard rerun = (NormalizeBIWizard)Activator.CreateInstance(typeof(NormalizeBIWizard), true);
                Assert.Equal(5120, rerun.Memory_Module.MemorySize);
                Assert.Equal(2560, rerun.Memory_Module.SearchMemorySize);
            }
            finally { File.Delete(NormalizeBIWizard.ConfigFile); }
        }
    }
}
