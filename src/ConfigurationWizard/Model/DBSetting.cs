/*
 * Wraps one database connection for the wizard's database steps and forwards the entered values to
 * the connection object held in CurrentDB.
 */
using bms.Common.Model;

namespace SOLDERA.NormalizeBI.ConfigurationWizard.Model
{
    /// <summary>The database settings behind PublishDB, NormalizeDWDB and NormalizeDWDBADB.</summary>
    public class DBSetting
    {
        public DBConnectionBase CurrentDB { get; set; }

        public DBSetting(DBConnectionBase db)
        {
            // A missing saved connection starts as an empty SQL Server one, so CurrentDB starts
            // non-null.
            CurrentDB = db ?? new DBConnectionSQLServer();
        }

        /// <summary>Choosing the other server kind keeps the entered values.</summary>
        public ConnectionType ConnectionType
        {
            get { return CurrentDB.ConnectionType; }
            set
            {
                if (value == CurrentDB.ConnectionType) return;
                // Switching kind builds a new connection and carries over only these six values.
                // The old object is dropped, so anything still holding it, such as the loaded
                // configuration, sees no later edits until Save copies CurrentDB back. Any value
                // other than SQLServer yields Oracle.
                DBConnectionBase db = value == ConnectionType.SQLServer ? (DBConnectionBase)new DBConnectionSQLServer() : new DBConnectionOracle();
                db.Host = CurrentDB.Host; db.Port = CurrentDB.Port; db.Catalog = CurrentDB.Catalog;
                db.User = CurrentDB.User; db.Password = CurrentDB.Password; db.IsWin = CurrentDB.IsWin;
                CurrentDB = db;
            }
        }

        public bool IsWin { get { return CurrentDB.IsWin; } set { CurrentDB.IsWin = value; } }
        public string User { get { return CurrentDB.User; } set { CurrentDB.User = value; } }
        public string Password { get { return CurrentDB.Password; } set { CurrentDB.Password = value; } }
        public string Catalog { get { return CurrentDB.Catalog; } set { CurrentDB.Catalog = value; } }
        /// <summary>The Windows account (IsWin) that runs the User Console against the database.</summary>
        public string UserW { get; set; }
        public string PasswordW { get; set; }
        public string DBPasswordConfirm { get; set; }
        public string DBPasswordSConfirm { get; set; }
    }
}
