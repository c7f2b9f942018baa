/*
 * Runs the wizard's IIS checks against a fresh copy of data/applicationHost.config that the
 * IIS_APPHOST_CONFIG environment variable points to. Before each test the constructor selects the
 * "User Console" site and CAC authentication; tests change the copy through Edit, then call
 * ValidateClass, the wizard's check methods or IISServer and read verdicts, messages or the
 * rewritten file. Dispose clears the variable and deletes the copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using bms.Common.Model;
using SOLDERA.NormalizeBI;
using SOLDERA.NormalizeBI.ConfigurationWizard;
using SOLDERA.NormalizeBI.ConfigurationWizard.I18N;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using SOLDERA.NormalizeBI.IIS.Models;
using Xunit;

namespace Tests
{
    /// <summary>Against the IIS stand-in: a copy of stubs/IIS/applicationHost.config per test.</summary>
    public class IISTests : IDisposable
    {
        private readonly NormalizeBIWizard wizard = NormalizeBIWizard.GetInstance();
        private readonly string config = Path.GetTempFileName();

        public IISTests()
        {
            // Copying with overwrite is needed because GetTempFileName has already created the
            // target file.
            File.Copy("data/applicationHost.config", config, true);
            Environment.SetEnvironmentVariable("IIS_APPHOST_CONFIG", config);
            wizard.WebServer.IISWebSite = "User Console";
            wizard.UserAuthentication = ApplicationAuth.CAC;
            wizard.ValidateMessage = "";
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("IIS_APPHOST_CONFIG", null);
            File.Delete(config);
        }

        /// <summary>
        /// The document is saved back to the same path, so the checks that follow read the edited
        /// configuration.
        /// </summary>
        private void Edit(Action<XDocument> change)
        {
            XDocument doc = XDocument.Load(config);
            change(doc);
            doc.Save(config);
        }

        [Fact]
        public void ValidateIisRefusesWhenIisIsOff()
        {
            // Without the configuration file, IIS is treated as not installed and the check fails
            // before any site is read.
            File.Delete(config);
            Assert.False(ValidateClass.ValidateIIS());
            Assert.Equal(Resource.ValidateClass_ValidateIIS_IIS_is_unavailable__Please_install_the_IIS_component_and_re_run_Configuration_Wizard_, wizard.ValidateMessage);
        }

        [Fact]
        public void ValidateIisRefusesAnEmptySiteList()
        {
            Edit(doc => doc.Descendants("site").Remove());
            Assert.False(ValidateClass.ValidateIIS());
            Assert.Equal(Common.GetValueFromXAML("IISwebsitelistisnull"), wizard.ValidateMessage);
        }

        [Fact]
        public void ValidateIisWithCacNeedsAnHttpsFirstBinding()
        {
            wizard.WebServer.IISWebSite = "Default Web Site";
            // With CAC, the site's first binding must be https; "Default Web Site" does not meet
            // this, and "User Console" does.
            Assert.False(ValidateClass.ValidateIIS());
            Assert.Equal("The first binding of site should use SSL.", wizard.ValidateMessage);

            wizard.WebServer.IISWebSite = "Removed Site";
            // Run through DoWork, the failure is stored in ValidateResult, Refreshing is back at 0
            // afterwards, and a message is left.
            new ValidateClass().DoWork(ValidateClass.ValidateIIS);
            Assert.False(wizard.ValidateResult);
            Assert.Equal(0, wizard.Refreshing);
            Assert.NotEmpty(wizard.ValidateMessage);
        }

        [Fact]
        public void ValidateIisWithCacNeedsTheCertificateMappingModule()
        {
            // Removing the module's add entry makes the CAC check ask for the client certificate
            // mapping component.
            Edit(doc => doc.Descendants("add").Where(a => (string)a.Attribute("name") == "CertificateMappingAuthenticationModule").Remove());
            Assert.False(ValidateClass.ValidateIIS());
            Assert.StartsWith("Need to install and enable the component of IIS [Client Certificate Mapping Authentication]", wizard.ValidateMessage);
        }

        [Fact]
        public void ValidateIisWithCacEnablesMappingAndSetsTheReadAheadSize()
        {
            wizard.CurrentNormalizeConfig.NBI.NBIApplication.SiteUploadReadAheadSize = 65536;
            // A passing check also writes to the copy: it enables certificate mapping and sets
            // uploadReadAheadSize in the site's location to the configured 65536.
            Assert.True(ValidateClass.ValidateIIS());
            XElement root = XDocument.Load(config).Root;
            Assert.Equal("true", (string)root.Descendants("clientCertificateMappingAuthentication").Single().Attribute("enabled"));
            XElement site = root.Elements("location").Single(l => (string)l.Attribute("path") == "User Console");
            Assert.Equal("65536", (string)site.Descendants("serverRuntime").Single().Attribute("uploadReadAheadSize"));
        }

        [Fact]
        public void ValidateServiceIisWithoutTheAnalyzeLicenceChecksIisAlone()
        {
            wizard.CurrentNormalizeConfig.NBI.ContainAnalyzeLicense = false;
            wizard.UserAuthentication = ApplicationAuth.WIN;
            wizard.ServiceUserName = "nobody";
            // With no Analyze licence, only the IIS check is expected to run, so the service user
            // "nobody" does not stop it.
            Assert.True(ValidateClass.ValidateServiceIIS());
        }

        [Fact]
        public void IisChecksFindAnonymousAccessAndDllFiltering()
        {
            // An empty string means no problem was found; a non-empty one names the setting at
            // fault.
            Assert.Equal("", wizard.CheckIISAnonymousAuthentication());
            Assert.Equal("", wizard.CheckRequestfilteringfordll());
            wizard.WebServer.IISWebSite = "Default Web Site";
            Assert.Contains("Anonymous Authentication", wizard.CheckIISAnonymousAuthentication());
            Assert.Contains(".dll", wizard.CheckRequestfilteringfordll());

            wizard.WebServer.IISWebSite = "User Console";
            // Turning off unlisted extensions in the server-wide section makes the .dll check
            // report even for "User Console".
            Edit(doc => doc.Root.Element("system.webServer").Descendants("fileExtensions").Single().SetAttributeValue("allowUnlisted", "false"));
            Assert.Contains(".dll", wizard.CheckRequestfilteringfordll());
        }

        [Fact]
        public void GetPortNProtocolReadsTheChosenSitesFirstBinding()
        {
            // Port and protocol come from the selected site's first binding; bindingInformation
            // takes the form address:port:host.
            DataItem item = new IISServer().GetPortNProtocol();
            Assert.Equal("8443", item.GetStrValueByKey("Port"));
            Assert.Equal("https", item.GetStrValueByKey("Protocol"));
        }

        [Fact]
        public void GetPortNProtocolReadsThePortOfAnIpv6Binding()
        {
            // In an IPv6 address the colons sit inside brackets, so the port must still be read as
            // 8443.
            Edit(doc => doc.Descendants("binding").First().SetAttributeValue("bindingInformation", "[::1]:8443:"));
            Assert.Equal("8443", new IISServer().GetPortNProtocol().GetStrValueByKey("Port"));
        }
    }
}
