using Npgsql;
using Xunit;

// The language id is static and its setter changes the thread culture: run tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelviNo.Tests;

/// <summary>A fresh database on the server that SELVINO_PG_* name, with the tables src/Data reads.</summary>
public sealed class PgDatabase : IDisposable
{
    /// <summary>
    /// An empty variable counts as unset and gets the fallback.
    /// </summary>
    static string Env(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    static readonly string Host = Env("SELVINO_PG_HOST", "127.0.0.1"), Port = Env("SELVINO_PG_PORT", "5432"),
        User = Env("SELVINO_PG_USER", "postgres"), Password = Env("SELVINO_PG_PASSWORD", "postgres");

    /// <summary>
    /// A new name per fixture lets several runs share one server. The "N" format gives 32 lowercase
    /// hex digits, so the unquoted identifier needs no case folding or quoting.
    /// </summary>
    readonly string name = "selvino_" + Guid.NewGuid().ToString("N");

    /// <summary>The form MainWindow builds for SQL Server.</summary>
    public string ConnectionString =>
        $"Provider=SQLOLEDB;Data Source={Host},{Port};Initial Catalog={name};User Id={User};Password={Password}";

    public PgDatabase()
    {
        // A database can't be created from inside itself, so this goes through the "postgres"
        // maintenance database.
        Admin($"CREATE DATABASE {name}");
        // Reads '03-15-1980' month first, as SQL Server does for us_english logins.
        Admin($"ALTER DATABASE {name} SET DateStyle = 'ISO, MDY'");
        // Run connects to the new database, so the tables land there and not in "postgres".
        Run("""
            CREATE TABLE Patient (Patient_ID int PRIMARY KEY, LastName text, Card_Number int, BirthDate timestamp,
              Gender_ID int, Initials text, FirstName text, CallingName text, LastName_Order_ID int,
              LastName_Partner text, Address text, PostalCode text, City text, Invoice_Sofi_Number text,
              Default_Dentist_ID int, Default_Hygienist_ID int, RecallMonth_ID int, RecallFrequency_ID int,
              RecallMonth_Hygienist_ID int, RecallFrequency_Hygienist_ID int, Invoice_Language_ID int,
              RecallDate timestamp, RecallDefaultTime_ID int, UserName text, PasswordHash text,
              AppointmentGuid text, E_Mail text, Photo_EnFace text);
            CREATE TABLE Appointments (Appointment_ID int PRIMARY KEY, Appointment_Patient_ID int,
              Appointment_Operator_ID int, Appointment_Assistent_ID int, Appointment_Room_ID int,
              Appointment_Category int, Appointment_Properties int, Appointment_Date timestamp,
              Appointment_Length int, Appointment_FreeText text, Appointment_LastDateChanged timestamp);
            CREATE TABLE Operator (Operator_ID int PRIMARY KEY, Profession_ID int, Title_ID int, Initials text,
              Operator_Prefix text, LastName text, Photo_EnFace text);
            CREATE TABLE Room (Room_ID int PRIMARY KEY, Description_Dutch text, Description_English text);
            CREATE TABLE Profession (Profession_ID int PRIMARY KEY, Description_Dutch text, Description_English text);
            """);
    }

    NpgsqlConnection Open(string database)
    {
        var b = new NpgsqlConnectionStringBuilder
        { Host = Host, Port = int.Parse(Port), Username = User, Password = Password, Database = database };
        var c = new NpgsqlConnection(b.ConnectionString);
        c.Open();
        return c;
    }

    void Admin(string sql)
    {
        using var c = Open("postgres");
        using var cmd = new NpgsqlCommand(sql, c);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Runs SQL with values bound to $1, $2, ...; returns the first cell, if any.</summary>
    public object? Run(string sql, params object?[] values)
    {
        using var c = Open(name);
        using var cmd = new NpgsqlCommand(sql, c);
        // Parameters have no names, so Npgsql binds them by position to $1, $2 and so on. C# null
        // is sent as DBNull to mean SQL NULL.
        foreach (var v in values) cmd.Parameters.Add(new NpgsqlParameter { Value = v ?? DBNull.Value });
        // An INSERT or TRUNCATE returns no rows, which gives null here.
        return cmd.ExecuteScalar();
    }

    public void Dispose()
    {
        // Pooled connections would keep sessions open on the database. Clearing them and using
        // FORCE lets the DROP go through.
        NpgsqlConnection.ClearAllPools();
        Admin($"DROP DATABASE {name} WITH (FORCE)");
    }
}
