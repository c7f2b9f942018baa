/*
 * Runs the wizard's Data Platform checks against a DataPlatformServer on loopback. xUnit builds a
 * new class instance for each test, so the constructor gives every test its own temporary copy of
 * data/dataplatform, a free port and a started server. It also points the wizard's account at that
 * server over HTTP and clears SecuritySetting, and Dispose stops the server and deletes the copy.
 * The service checks here all end in refusal, and the tests then look at what the wizard kept.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using bms.Common.Model;
using DataPlatform;
using SOLDERA.NormalizeBI;
using SOLDERA.NormalizeBI.ConfigurationWizard;
using SOLDERA.NormalizeBI.ConfigurationWizard.I18N;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using SOLDERA.NormalizeBI.Model;
using Xunit;

namespace Tests
{
    /// <summary>Against the Data Platform stand-in, started on a free port over a copy of its sample data.</summary>
    public class DataPlatformTests : IDisposable
    {
        private readonly NormalizeBIWizard wizard = NormalizeBIWizard.GetInstance();
        private readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly int port;
        private DataPlatformServer server;

        public DataPlatformTests()
        {
            Directory.CreateDirectory(data);
            foreach (string file in Directory.GetFiles("data/dataplatform")) File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
            // Port 0 lets the system choose a free port; the listener is stopped at once so the
            // server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new DataPlatformServer(port, data, "admin", "dp-secret");
            server.Start();
            NormalizeWebAccount account = wizard.NormalizeWebAccount;
            account.Host = "127.0.0.1";
            account.Port = port;
            account.IsHttps = false;
            account.UserName = "admin";
            account.Password = "dp-secret";
            // These are cleared and set so the tests can see ValidateNormService fill in the
            // setting and turn ContainUserConsole off.
            wizard.SecuritySetting = null;
            wizard.CurrentNormalizeConfig.NBI.ContainUserConsole = true;
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(data, true);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ValidateNormServiceKeepsTheSettingAndEndsAtTheLicenceRefusal(bool formSignIn)
        {
            if (formSignIn)
            {
                server.Stop();
                // Restarts the same server on the same port and data, with its last argument true.
                server = new DataPlatformServer(port, data, "admin", "dp-secret", true);
                server.Start();
            }
            // The check fails at the licence step, yet the fetched setting stays on the wizard
            // with its NBNormalize catalog.
            Assert.False(ValidateClass.ValidateNormService());
            Assert.Equal(Resource.ValidateClass_ValidateNormService_Can_not_get_right_info_from_Normalize_Service_, wizard.ValidateMessage);
            Assert.False(wizard.CurrentNormalizeConfig.NBI.ContainUserConsole);
            Assert.Equal("NBNormalize", wizard.SecuritySetting.Publish_DBConnection.Catalog);

            // SetNormalizeServerInfo carries that setting into the publish database, LDAP
            // authentication and the SQL Server type.
            wizard.SetNormalizeServerInfo();
            Assert.Equal("NBNormalize", wizard.PublishDB.Catalog);
            Assert.Equal(ApplicationAuth.LDAP, wizard.UserAuthentication);
            Assert.Equal(NDBDatabasetype.SQLServer, wizard.DatabaseType);
        }

        [Fact]
        public void ValidateNormServiceRefusesAnIncompleteSetting()
        {
            string setting = Path.Combine(data, "SecuritySetting.xml");
            // With the host blanked in the copied SecuritySetting.xml, no setting is kept and
            // SetNormalizeServerInfo throws.
            File.WriteAllText(setting, File.ReadAllText(setting).Replace("<Host>127.0.0.1</Host>", "<Host></Host>"));
            Assert.False(ValidateClass.ValidateNormService());
            Assert.Equal(Resource.ValidateClass_ValidateNormService_Can_not_get_right_info_from_Normalize_Service_, wizard.ValidateMessage);
            Assert.Null(wizard.SecuritySetting);
            Assert.Throws<SOLDERA.NormalizeBI.Setup.SetupException>(() => wizard.SetNormalizeServerInfo());
        }

        [Fact]
        public void ValidateNormServiceFailsWithoutAServer()
        {
            // With no server listening, the same message is reported.
            server.Stop();
            Assert.False(ValidateClass.ValidateNormService());
            Assert.Equal(Resource.ValidateClass_ValidateNormService_Can_not_get_right_info_from_Normalize_Service_, wizard.ValidateMessage);
        }

        [Fact]
        public void ValidateLicenseRefuses()
        {
            Assert.False(ValidateClass.ValidateLicense());
            Assert.Equal(Common.GetValueFromXAML("Licenseisinvaild"), wizard.ValidateMessage);
        }
    }
}
