/*
 * Runs the wizard's database checks against scripted answers kept in a per-test temporary file
 * that the DB_STANDIN_FILE environment variable points to. Serve writes the accepted logins and,
 * for each expected SQL text and its parameter values, a one-cell result; Answer and Db build
 * those inputs, and Publish, NewDW and ExistingDW put connection settings onto the shared wizard
 * before a ValidateClass or NormalizeBIBLL call runs. Each test then reads the verdict and the
 * wizard's ValidateMessage or schema state, and often calls Serve again to walk several outcomes
 * of the same check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using bms.Common.Model;
using SOLDERA.NormalizeBI;
using SOLDERA.NormalizeBI.ConfigurationWizard;
using SOLDERA.NormalizeBI.ConfigurationWizard.I18N;
using SOLDERA.NormalizeBI.ConfigurationWizard.Module;
using SOLDERA.NormalizeBI.Model;
using SOLDERA.NormalizeBI.Setup.BLL;
using Xunit;

namespace Tests
{
    /// <summary>Against the database stand-in, each test with its own data file.</summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// GetInstance hands every test the same wizard, so settings from one test can remain for
        /// the next; each test therefore sets what its check reads.
        /// </summary>
        private readonly NormalizeBIWizard wizard = NormalizeBIWizard.GetInstance();
        /// <summary>
        /// GetTempFileName creates the file empty, so until Serve runs the checks see no logins and
        /// no answers.
        /// </summary>
        private readonly string data = Path.GetTempFileName();

        public DatabaseTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test; clearing
            // ValidateMessage keeps a message from an earlier test out of the assertions.
            Environment.SetEnvironmentVariable("DB_STANDIN_FILE", data);
            wizard.ValidateMessage = "";
        }

        public void Dispose()
        {
            // Clearing the variable before deleting the file keeps a later test without its own
            // setup from reading a path that no longer exists.
            Environment.SetEnvironmentVariable("DB_STANDIN_FILE", null);
            File.Delete(data);
        }

        /// <summary>Logins "user:password", and answers as (SQL, value, parameter values...).</summary>
        private void Serve(string[] logins, params object[][] answers)
        {
            // Example: Answer(TableCountSQLServer, 0, "PUBLISH_VERSION") becomes Sql = that text,
            // Args = ["PUBLISH_VERSION"], Rows = [[0]]. A login is split at its first colon, so a
            // password holding a colon is cut short, and a repeated user name makes ToDictionary
            // throw.
            File.WriteAllText(data, new JavaScriptSerializer().Serialize(new
            {
                Logins = logins.ToDictionary(l => l.Split(':')[0], l => l.Split(':')[1]),
                Answers = answers.Select(a => new { Sql = a[0], Args = a.Skip(2), Rows = new[] { new[] { a[1] } } })
            }));
        }

        private static object[] Answer(string sql, object value, params object[] args)
        {
            // The array is laid out as Serve reads it: SQL text at index 0, the returned value at
            // 1, parameter values after that.
            return new[] { sql, value }.Concat(args).ToArray();
        }

        private T Db<T>(string user, string catalog) where T : DBConnectionBase, new()
        {
            // The password is always the user name plus "-pw", so Serve must be given
            // "user:user-pw" for a login to succeed; "nbpublish:wrong" fails only because it
            // breaks this rule.
            return new T { Host = "127.0.0.1", User = user, Password = user + "-pw", Catalog = catalog };
        }

        private void Publish(DBConnectionBase db)
        {
            // Connection type is set along with the database so the check builds queries for the
            // same engine; the tests expect TableCountSQLServer on SQL Server and TableCountOracle
            // on Oracle.
            wizard.PublishDB.CurrentDB = db;
            wizard.ConnectionType = db.ConnectionType;
        }

        [Fact]
        public void ValidatePublishDbRefusesWhatItCannotUse()
        {
            Publish(Db<DBConnectionSQLServer>("nbpublish", "NBNormalize"));
            // Without a matching login the check stops at connecting and never reaches the table
            // query.
            Serve(new[] { "nbpublish:wrong" });
            Assert.False(ValidateClass.ValidatePublishDB());
            Assert.Equal(string.Format(Resource.ValidateClass_ValidatePublishDB_Connect_to__0__failed_, "Welrotec Publish"), wizard.ValidateMessage);

            Serve(new[] { "nbpublish:nbpublish-pw" }, Answer(NormalizeBIBLL.TableCountSQLServer, 0, "PUBLISH_VERSION"));
            // A table count of 0 for PUBLISH_VERSION means the database is refused before its
            // version is read.
            Assert.False(ValidateClass.ValidatePublishDB());
            Assert.Equal(Resource.ValidateClass_ValidatePublishDB_The_specified_database_is_not_a_valid_SOLDERA_Normalize_Publish_database_, wizard.ValidateMessage);

            Serve(new[] { "nbpublish:nbpublish-pw" }, Answer(NormalizeBIBLL.TableCountSQLServer, 1, "PUBLISH_VERSION"), Answer(NormalizeBIBLL.PublishVersion, "4.3.2"));
            Assert.False(ValidateClass.ValidatePublishDB());
            // On SQL Server the version message names the catalog, NBNormalize; in the Oracle test
            // it names the user instead.
            Assert.Equal(string.Format(Common.GetValueFromXAML("unsupportversiondatabase"), "NBNormalize", "Welrotec User Console"), wizard.ValidateMessage);
        }

        [Fact]
        public void ValidatePublishDbOnOracleNeedsAVersionAndCreateView()
        {
            Publish(Db<DBConnectionOracle>("nbpublish", "ORCL"));
            object[] table = Answer(NormalizeBIBLL.TableCountOracle, 1, "PUBLISH_VERSION");
            // Version 4.9 is refused; the check goes on to the privilege query only from 5.0.3
            // upward.
            Serve(new[] { "nbpublish:nbpublish-pw" }, table, Answer(NormalizeBIBLL.PublishVersion, "4.9"));
            Assert.False(ValidateClass.ValidatePublishDB());
            Assert.Equal(string.Format(Common.GetValueFromXAML("unsupportversiondatabase"), "nbpublish", "Welrotec User Console"), wizard.ValidateMessage);

            object[] version = Answer(NormalizeBIBLL.PublishVersion, "5.0.3");
            // The CREATE VIEW privilege count decides the result once the version passes: 0
            // refuses with a message naming the user, 1 accepts.
            Serve(new[] { "nbpublish:nbpublish-pw" }, table, version, Answer(NormalizeBIBLL.OraclePrivilege, 0, "CREATE VIEW"));
            Assert.False(ValidateClass.ValidatePublishDB());
            Assert.Equal(string.Format(Resource.ValidateClass_ValidatePublishDB_, "nbpublish"), wizard.ValidateMessage);

            Serve(new[] { "nbpublish:nbpublish-pw" }, table, version, Answer(NormalizeBIBLL.OraclePrivilege, 1, "CREATE VIEW"));
            Assert.True(ValidateClass.ValidatePublishDB());
        }

        private void NewDW(string dbaAnswer, params object[][] more)
        {
            wizard.ConnectionType = ConnectionType.SQLServer;
            wizard.DWDatabaseWay = DWDBWay.New;
            // Only the DBA login "sa" is served, so every query that succeeds here runs under that
            // account, not under the new database's user.
            wizard.NormalizeDWDBADB.CurrentDB = Db<DBConnectionSQLServer>("sa", "master");
            wizard.NormalizeDWDB.CurrentDB = Db<DBConnectionSQLServer>("nbdw", "NBDW");
            // The confirmation matches the password that Db gives "nbdw", so the check gets past
            // the password comparison.
            wizard.NormalizeDWDB.DBPasswordSConfirm = "nbdw-pw";
            // The DBA privilege answer always comes first; the extra answers matter only when
            // dbaAnswer lets the check go on.
            Serve(new[] { "sa:sa-pw" }, new[] { Answer(NormalizeBIBLL.IsDBASQLServer, dbaAnswer) }.Concat(more).ToArray());
        }

        [Fact]
        public void ValidateBdwDbNewNeedsADbaAndFindsAnExistingSchema()
        {
            NewDW("0");
            Assert.False(ValidateClass.ValidateBDWDB());
            Assert.Equal(Resource.ValidateClass_ValidateBDWDB_The_specified_DBA_Credential_does_not_have_DBA_privilege_, wizard.ValidateMessage);

            // The login query returns 0, which the test accepts, and a database count of 1 for
            // NBDW shows the catalog already exists, so OverrideNDB is expected to be set.
            NewDW("1", Answer(NormalizeBIBLL.IntegratedSecurityOnly, 0), Answer(NormalizeBIBLL.LoginOfOtherDatabase, 0, "nbdw", "NBDW"),
                Answer(NormalizeBIBLL.DatabaseCount, 1, "NBDW"));
            Assert.True(ValidateClass.ValidateBDWDB());
            Assert.True(wizard.OverrideNDB);
        }

        private void ExistingDW(params object[][] answers)
        {
            wizard.DWDatabaseWay = DWDBWay.Existing;
            wizard.NormalizeDWDB.CurrentDB = Db<DBConnectionSQLServer>("nbdw", "NBDW");
            // Only the schema owner's login is served, because an existing database is checked
            // without DBA credentials.
            Serve(new[] { "nbdw:nbdw-pw" }, answers);
        }

        [Fact]
        public void ValidateBdwDbExistingJudgesTheSchemaVersion()
        {
            object[] table = Answer(NormalizeBIBLL.TableCountSQLServer, 1, "DW_VERSION");
            ExistingDW(table, Answer(NormalizeBIBLL.DWVersion, "5.0.2"));
            // Version 5.0.2 counts as Proper; 4.3.0 is refused as ImproperVersion, and its message
            // shows both the found and the required version.
            Assert.True(ValidateClass.ValidateBDWDB());
            Assert.Equal(ExistingSchemaType.Proper, wizard.UseExistingSchema);

            ExistingDW(table, Answer(NormalizeBIBLL.DWVersion, "4.3.0"));
            Assert.False(ValidateClass.ValidateBDWDB());
            Assert.Equal(ExistingSchemaType.ImproperVersion, wizard.UseExistingSchema);
            Assert.Equal(string.Format(Common.GetValueFromXAML("DWversionisdifferentfromBIServerversion"), "4.3.0", wizard.Request_DW_DB_Version), wizard.ValidateMessage);

            ExistingDW(Answer(NormalizeBIBLL.TableCountSQLServer, 0, "DW_VERSION"));
            // A missing DW_VERSION table still passes, but the schema is marked Malformed.
            Assert.True(ValidateClass.ValidateBDWDB());
            Assert.Equal(ExistingSchemaType.Malformed, wizard.UseExistingSchema);
        }

        [Fact]
        public void ValidateBdwDbWarnsWhenTheScriptIsNotSaved()
        {
            wizard.DWDatabaseWay = DWDBWay.GenerateScripte;
            wizard.NormalizeDWDB.CurrentDB = Db<DBConnectionSQLServer>("nbdw", "NBDW");
            wizard.DWSchemaPath = "";
            // Serve has not run yet, so this passes without any database answer and only sets the
            // warning flag and the unsaved-script message.
            Assert.True(ValidateClass.ValidateBDWDB());
            Assert.True(wizard.ScriptNeedWarning);
            Assert.Contains("You've not saved the script", wizard.ValidateMessage);

            // With a saved path and a last connection set to this database, the check reads the
            // schema version, as the Existing case does.
            wizard.LastDWConnect = wizard.NormalizeDWDB.CurrentDB;
            wizard.DWSchemaPath = "NBDW.sql";
            Serve(new[] { "nbdw:nbdw-pw" }, Answer(NormalizeBIBLL.TableCountSQLServer, 1, "DW_VERSION"), Answer(NormalizeBIBLL.DWVersion, "4.3.0"));
            Assert.False(ValidateClass.ValidateBDWDB());
            Assert.Equal(ExistingSchemaType.ImproperVersion, wizard.UseExistingSchema);
        }

        [Fact]
        public void OracleReleaseChecksReadTheServerVersion()
        {
            DBConnectionOracle db = Db<DBConnectionOracle>("nbpublish", "ORCL");
            // IsOracle18C and IsOracle19C both take the release from the OracleVersion answer:
            // "18.3.0.0.0" matches 18c and not 19c.
            Serve(new[] { "nbpublish:nbpublish-pw" }, Answer(NormalizeBIBLL.OracleVersion, "18.3.0.0.0"));
            Assert.True(NormalizeBIBLL.IsOracle18C(db));
            Assert.False(NormalizeBIBLL.IsOracle19C(db));
        }

        [Fact]
        public void FindUpgradeFilesReturnsTheStoredConfiguration()
        {
            const string config = "<configuration><NormalizeBI><NormalizeDWDBVersion>4.3.1</NormalizeDWDBVersion></NormalizeBI></configuration>";
            // BitConverter gives dash-separated hex pairs, such as "3C-63", and removing the
            // dashes leaves the plain hex text that the query returns as the file's binary
            // content.
            string hex = BitConverter.ToString(Encoding.UTF8.GetBytes(config)).Replace("-", "");
            DBConnectionSQLServer db = Db<DBConnectionSQLServer>("nbpublish", "NBNormalize");
            Serve(new[] { "nbpublish:nbpublish-pw" }, Answer(NormalizeBIBLL.UpgradeFileSQLServer, hex, "NBI.Configuration.config", "0"));
            // The round trip checks that ConvertBinaryToString turns the stored bytes back into
            // exactly the original XML text.
            Assert.Equal(config, NormalizeBIBLL.ConvertBinaryToString(NormalizeBIBLL.FindUpgradeFiles(db, false, "NBI.Configuration.config")));
        }
    }
}
