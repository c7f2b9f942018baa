// Replacement for the maker's database connection classes, and a stand-in for SQL Server and
// Oracle (hosts this machine lacks): an ADO.NET connection that checks the login and answers each
// query from a data file named by the DB_STANDIN_FILE setting (environment). It computes nothing:
// every answer is looked up by the SQL text and the parameter values, in this JSON form:
// {"Logins": {"user": "password"}, "Answers": [{"Sql": "...", "Args": ["value"], "Rows": [[1]]}]}
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace bms.Common.Model
{
    /// <summary>
    /// Each query is answered from the first stored answer whose Sql equals CommandText exactly and
    /// whose Args equal the parameter values turned to strings, in order. Its rows come back as a
    /// DataTable of object columns C0, C1 and so on, as wide as the longest row. Open has to run
    /// before any command, because it loads the data file and checks the user's password in it. A
    /// missing file gives a network-style error, and a wrong login gives a login-failed error.
    /// </summary>
    public enum ConnectionType { SQLServer, ORACLE, Oracle = ORACLE }

    [XmlInclude(typeof(DBConnectionSQLServer)), XmlInclude(typeof(DBConnectionOracle))]
    public abstract class DBConnectionBase
    {
        public abstract ConnectionType ConnectionType { get; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Catalog { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public bool IsWin { get; set; }

        /// <summary>The connection the SQL runs on (the stand-in here).</summary>
        public IDbConnection CreateConnection()
        {
            return new StandInConnection(this);
        }

        public override bool Equals(object obj)
        {
            DBConnectionBase other = obj as DBConnectionBase;
            return other != null && other.ConnectionType == ConnectionType && other.Port == Port && other.IsWin == IsWin
                && string.Equals(other.Host, Host, StringComparison.OrdinalIgnoreCase)
                && string.Equals(other.Catalog, Catalog, StringComparison.OrdinalIgnoreCase)
                && string.Equals(other.User, User, StringComparison.OrdinalIgnoreCase) && other.Password == Password;
        }

        public override int GetHashCode()
        {
            return (Host ?? "").ToUpperInvariant().GetHashCode() ^ Port;
        }
    }

    public class DBConnectionSQLServer : DBConnectionBase
    {
        public override ConnectionType ConnectionType { get { return ConnectionType.SQLServer; } }
    }

    public class DBConnectionOracle : DBConnectionBase
    {
        public override ConnectionType ConnectionType { get { return ConnectionType.ORACLE; } }
    }

    public class StandInData
    {
        public Dictionary<string, string> Logins { get; set; }
        public List<StandInAnswer> Answers { get; set; }
    }

    public class StandInAnswer
    {
        public string Sql { get; set; }
        public List<string> Args { get; set; }
        public List<List<object>> Rows { get; set; }
    }

    internal class StandInConnection : IDbConnection
    {
        private readonly DBConnectionBase db;
        internal StandInData Data;

        public StandInConnection(DBConnectionBase db)
        {
            this.db = db;
        }

        public string ConnectionString { get; set; }
        public int ConnectionTimeout { get { return 15; } }
        public string Database { get { return db.Catalog; } }
        public ConnectionState State { get; private set; }

        public void Open()
        {
            string file = Environment.GetEnvironmentVariable("DB_STANDIN_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new DataException(string.Format("A network-related error occurred while connecting to [{0}].", db.Host));
            Data = new JavaScriptSerializer().Deserialize<StandInData>(File.ReadAllText(file));
            string password;
            if (db.User == null || !Data.Logins.TryGetValue(db.User, out password) || password != db.Password)
                throw new DataException(string.Format("Login failed for user '{0}'.", db.User));
            State = ConnectionState.Open;
        }

        public void Close()
        {
            State = ConnectionState.Closed;
        }

        public IDbCommand CreateCommand()
        {
            return new StandInCommand { Connection = this };
        }

        /// <summary>
        /// Transactions throw here, unlike SqlConnection, which supports them.
        /// </summary>
        public IDbTransaction BeginTransaction() { throw new NotSupportedException(); }
        public IDbTransaction BeginTransaction(IsolationLevel il) { throw new NotSupportedException(); }
        public void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
        public void Dispose() { Close(); }
    }

    internal class StandInParameters : ArrayList, IDataParameterCollection
    {
        public object this[string parameterName]
        {
            get { return this[IndexOf(parameterName)]; }
            set { this[IndexOf(parameterName)] = value; }
        }
        public bool Contains(string parameterName) { return IndexOf(parameterName) >= 0; }
        public int IndexOf(string parameterName)
        {
            return FindIndex(p => ((IDataParameter)p).ParameterName == parameterName);
        }
        public void RemoveAt(string parameterName) { RemoveAt(IndexOf(parameterName)); }
        private int FindIndex(Predicate<object> match)
        {
            for (int i = 0; i < Count; i++) if (match(this[i])) return i;
            return -1;
        }
    }

    internal class StandInCommand : IDbCommand
    {
        private readonly StandInParameters parameters = new StandInParameters();
        public IDbConnection Connection { get; set; }
        public IDbTransaction Transaction { get; set; }
        public string CommandText { get; set; }
        public int CommandTimeout { get; set; }
        public CommandType CommandType { get; set; }
        public IDataParameterCollection Parameters { get { return parameters; } }
        public UpdateRowSource UpdatedRowSource { get; set; }

        public IDbDataParameter CreateParameter() { return new SqlParameter(); }

        /// <summary>The stored answer for this SQL text and these parameter values, as a table.</summary>
        private DataTable Answer()
        {
            StandInConnection conn = (StandInConnection)Connection;
            if (conn.State != ConnectionState.Open) throw new InvalidOperationException("The connection is not open.");
            List<string> args = parameters.Cast<IDataParameter>().Select(p => Convert.ToString(p.Value)).ToList();
            StandInAnswer answer = conn.Data.Answers.FirstOrDefault(a => a.Sql == CommandText
                && (a.Args ?? new List<string>()).SequenceEqual(args));
            if (answer == null) throw new DataException("The stand-in has no answer for: " + CommandText);
            DataTable table = new DataTable();
            int columns = answer.Rows.Count == 0 ? 1 : answer.Rows.Max(r => r.Count);
            for (int i = 0; i < columns; i++) table.Columns.Add("C" + i, typeof(object));
            foreach (List<object> row in answer.Rows) table.Rows.Add(row.ToArray());
            return table;
        }

        public IDataReader ExecuteReader() { return Answer().CreateDataReader(); }
        public IDataReader ExecuteReader(CommandBehavior behavior) { return ExecuteReader(); }
        public object ExecuteScalar()
        {
            DataTable table = Answer();
            return table.Rows.Count == 0 ? null : table.Rows[0][0];
        }
        /// <summary>
        /// Gives the number of stored rows, whereas SqlCommand.ExecuteNonQuery returns the rows
        /// affected, or -1 for a SELECT.
        /// </summary>
        public int ExecuteNonQuery() { return Answer().Rows.Count; }
        public void Cancel() { }
        public void Prepare() { }
        public void Dispose() { }
    }
}
