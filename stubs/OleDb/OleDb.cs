// Stand-in: a small replacement for the System.Data.OleDb members that src/Data calls, handing on
// to Npgsql, for tests on Linux. It takes the SQL Server connection string the program builds
// (Provider=SQLOLEDB;Data Source=host[,port];Initial Catalog=db;User Id=u;Password=p[;pool params])
// and binds the positional ? markers as $1, $2, ... Any other provider fails to open.
using System.Data.Common;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.OleDb;

public enum OleDbType { Integer = 3, Date = 7 }

public sealed class OleDbConnection(string connectionString) : DbConnection
{
    internal readonly NpgsqlConnection Inner = new();

    public override string ConnectionString { get; set; } = connectionString;

    public override void Open()
    {
        var ole = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
        string Get(string key) => ole.TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";
        var provider = Get("Provider");
        if (!provider.Equals("SQLOLEDB", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The '{provider}' provider is not registered on the local machine.");
        var source = Get("Data Source").Split(',');
        var pg = new NpgsqlConnectionStringBuilder
        {
            Host = source[0],
            Database = Get("Initial Catalog"),
            Username = Get("User Id"),
            Password = Get("Password"),
        };
        if (source.Length > 1) pg.Port = int.Parse(source[1]);
        Inner.ConnectionString = pg.ConnectionString;
        Inner.Open();
    }

    public override void Close() => Inner.Close();
    public override ConnectionState State => Inner.State;
    protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }

    // Abstract members that src/Data never calls.
    public override string Database => throw new NotSupportedException();
    public override string DataSource => throw new NotSupportedException();
    public override string ServerVersion => throw new NotSupportedException();
    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
    protected override DbCommand CreateDbCommand() => throw new NotSupportedException();
}

public sealed class OleDbParameter(OleDbType type)
{
    internal readonly OleDbType Type = type;
    public object? Value { get; set; }
}

public sealed class OleDbParameterCollection
{
    internal readonly List<OleDbParameter> Items = [];
    public OleDbParameter Add(string name, OleDbType type) { var p = new OleDbParameter(type); Items.Add(p); return p; }
}

public sealed class OleDbCommand(string sql, OleDbConnection connection)
{
    public OleDbParameterCollection Parameters { get; } = new();

    public OleDbDataReader ExecuteReader() => new(Build().ExecuteReader());

    public int ExecuteNonQuery() { using var cmd = Build(); return cmd.ExecuteNonQuery(); }

    private NpgsqlCommand Build()
    {
        // Each ? outside a quoted literal becomes $n, in order.
        var text = new StringBuilder();
        bool quoted = false;
        int n = 0;
        foreach (char c in sql)
        {
            if (c == '\'') quoted = !quoted;
            if (c == '?' && !quoted) text.Append('$').Append(++n); else text.Append(c);
        }
        var cmd = new NpgsqlCommand(text.ToString(), connection.Inner);
        foreach (var p in Parameters.Items)
            cmd.Parameters.Add(new NpgsqlParameter
            {
                NpgsqlDbType = p.Type == OleDbType.Date ? NpgsqlDbType.Timestamp : NpgsqlDbType.Integer,
                Value = p.Value ?? DBNull.Value,
            });
        return cmd;
    }
}

public sealed class OleDbDataReader(NpgsqlDataReader inner) : IDisposable
{
    public bool Read() => inner.Read();
    // Npgsql's GetOrdinal matches case-insensitively when no exact match exists, so the
    // program's mixed-case names find PostgreSQL's folded lower-case columns.
    public object this[string name] => inner[name];
    public void Dispose() => inner.Dispose();
}
