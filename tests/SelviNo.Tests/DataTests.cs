using System.Net;
using System.Net.Sockets;
using SelviNo.Data;
using Xunit;

namespace SelviNo.Tests;

/// <summary>The Data layer through its SQL Server path, as MainWindow calls it.</summary>
public sealed class DataTests : IClassFixture<PgDatabase>, IDisposable
{
    const string DbPath = @"C:\db";
    readonly PgDatabase db;
    readonly string cs;

    public DataTests(PgDatabase db)
    {
        this.db = db;
        cs = db.ConnectionString;
        // xUnit builds a new DataTests for each test but shares one PgDatabase across the class,
        // so every test starts from emptied tables.
        db.Run("TRUNCATE Patient, Appointments, Operator, Room, Profession");
    }

    /// <summary>
    /// The language id is static and sets the thread culture; resetting it keeps one test's
    /// language from reaching the next.
    /// </summary>
    public void Dispose() => LanguageResourcesBase.Invoice_Language_ID = 0;

    void AddPatient(int id, DateTime birth) => db.Run(
        "INSERT INTO Patient (Patient_ID, LastName, BirthDate, RecallDefaultTime_ID, Photo_EnFace) VALUES ($1, $2, $3, $4, $5)",
        id, "Jansen", birth, 0, "p42.jpg");

    void AddOperatorInRoom(int profession, int? title, string? photo)
    {
        db.Run("INSERT INTO Room VALUES ($1, $2, $3)", 1, "Kamer 1", "Room 1");
        db.Run("INSERT INTO Profession VALUES ($1, $2, $3)", profession, "Mondhygiënist", "Hygienist");
        db.Run("INSERT INTO Operator VALUES ($1, $2, $3, $4, $5, $6, $7)", 5, profession, title, "A.", "van", "Dijk", photo);
    }

    void AddAppointment(int id, int patient, DateTime when) => db.Run(
        "INSERT INTO Appointments (Appointment_ID, Appointment_Patient_ID, Appointment_Operator_ID, Appointment_Room_ID, Appointment_Date) VALUES ($1, $2, $3, $4, $5)",
        id, patient, 5, 1, when);

    [Fact]
    public async Task ScannedCode_NumberAndBirthDateFindThePatient()
    {
        AddPatient(42, new DateTime(1980, 3, 15));
        // The lookup needs both the number and the matching birth date. The date comes back in
        // Dutch form, 15 March 1980 as "15-03-1980".
        var p = await PatientService.GetPatientAsync(new Patient { PatientID = 42, BirthDate = new DateTime(1980, 3, 15) }, cs, DbPath, true);
        Assert.Equal(("", 42, "Jansen", "15-03-1980", PatientService.GetImagePath("p42.jpg", DbPath)),
            (p.Error, p.PatientID, p.LastName, p.BirthDate_AsString, p.PhotoEnFacePath));
    }

    [Fact]
    public async Task ScannedCode_WrongBirthDate_NoValidPatient()
    {
        AddPatient(42, new DateTime(1980, 3, 15));
        var p = await PatientService.GetPatientAsync(new Patient { PatientID = 42, BirthDate = new DateTime(1980, 3, 16) }, cs, DbPath, true);
        Assert.Equal(LanguageResourcesBase.Appointments_HasBeenChecked_NoValidPatient, p.Error);
    }

    [Fact]
    public async Task ServerNotAnswering_EachCallReportsItsOwnWay()
    {
        // Binding to port 0 takes a free port; stopping the listener right away leaves a port that
        // refuses connections.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var down = $"Provider=SQLOLEDB;Data Source=127.0.0.1,{port};Initial Catalog=x;User Id=u;Password=p";

        var p = await PatientService.GetPatientAsync(new Patient { PatientID = 42 }, down, DbPath, true);
        // The error text shows the connection string with its password replaced: "Password=p"
        // becomes "Password=NVT;".
        Assert.Equal(string.Format(LanguageResourcesBase.Error_Connection_Not_Valid, down.Replace("Password=p", "Password=NVT;")), p.Error);
        Assert.Null(await AppointmentService.GetAppointmentsAsync(down, 42, DbPath, true));
        Assert.False(await AppointmentService.SetAppointmentIn(down, 1, 0));
        Assert.Empty(await PatientService.GetAllKamers(down));
    }

    [Theory]
    [InlineData(0, "A. van Dijk, Hygienist")]
    [InlineData(19, "A. van Dijk, Mondhygiënist")]
    public async Task TodaysAppointments_InTimeOrder_WithRoomOperatorAndPlaceholder(int languageId, string behandelaar)
    {
        LanguageResourcesBase.Invoice_Language_ID = languageId;
        // Profession 2 with title 2 and no photo gives the female hygienist placeholder.
        AddOperatorInRoom(2, 2, null);
        var today = DateTime.Today;
        // The 14:00 appointment is inserted before the 09:00 one, so the expected order [2, 1]
        // comes from the time, not the id. Yesterday's, tomorrow's and patient 43's appointments
        // must all be left out.
        AddAppointment(1, 42, today.AddHours(14));
        AddAppointment(2, 42, today.AddHours(9));
        AddAppointment(3, 42, today.AddDays(-1).AddHours(9));
        AddAppointment(4, 42, today.AddDays(1).AddHours(9));
        AddAppointment(5, 43, today.AddHours(10));

        var list = await AppointmentService.GetAppointmentsAsync(cs, 42, DbPath, true);

        Assert.Equal([2, 1], list.Select(a => a.AppointmentId));
        Assert.Equal((" - Room 1 - Kamer 1", behandelaar, "/Images/Operator_Hygienist_Female.png", today.AddHours(9)),
            (list[0].Room_Description, list[0].Behandelaar, list[0].OperatorPhotoEnfacePathAsString, list[0].AppointmentDate));
    }

    /// <summary>
    /// Professions 1 and 7 give the dentist picture, 2 the hygienist and 3 and 4 the assistant.
    /// Title 2 or no title gives the female picture, 1 and 3 the male one. An operator's own photo
    /// takes precedence.
    /// </summary>
    [Theory]
    [InlineData(1, 1, null, "/Images/Operator_Dentist_Male.png")]
    [InlineData(7, 2, null, "/Images/Operator_Dentist_Female.png")]
    [InlineData(2, 1, null, "/Images/Operator_Hygienist_Male.png")]
    [InlineData(3, 3, null, "/Images/Operator_Assistent_Male.png")]
    [InlineData(4, null, null, "/Images/Operator_Assistent_Female.png")]
    [InlineData(2, 2, "op.jpg", null)]
    public async Task OperatorPhoto_OwnOrPlaceholderByProfessionAndTitle(int profession, int? title, string? photo, string? expected)
    {
        // The operator's own photo: the path the program builds from the database folder.
        expected ??= AppointmentService.GetImagePath(photo!, DbPath);
        AddOperatorInRoom(profession, title, photo);
        AddAppointment(1, 42, DateTime.Today.AddHours(9));
        var list = await AppointmentService.GetAppointmentsAsync(cs, 42, DbPath, true);
        Assert.Equal(expected, Assert.Single(list).OperatorPhotoEnfacePathAsString);
    }

    [Fact]
    public async Task CheckIn_ClearsInChairBits_SetsIn_KeepsTheRest()
    {
        // Bits 4, 8 and 16 are cleared and 2 is set, while 1, 32, 512 and 65536 pass through:
        // 66109 becomes 66083.
        const int props = 1 | 4 | 8 | 16 | 32 | 512 | 65536;
        db.Run("INSERT INTO Appointments (Appointment_ID, Appointment_Properties) VALUES ($1, $2)", 7, props);
        Assert.True(await AppointmentService.SetAppointmentIn(cs, 7, props));
        Assert.Equal(1 | 2 | 32 | 512 | 65536, db.Run("SELECT Appointment_Properties FROM Appointments WHERE Appointment_ID = $1", 7));
    }

    [Fact]
    public async Task Rooms_AboveZero_InRoomIdOrder()
    {
        // Rooms 0 and -1 must be skipped, the rooms must sort by id whatever the insert order, and
        // a null English name must come back as "".
        foreach (var (id, dutch, english) in new[] { (3, "Kamer 3", "Room 3"), (0, "Balie", "Desk"), (1, "Kamer 1", "Room 1"), (-1, "Weg", "Gone"), (2, "Kamer 2", null) })
            db.Run("INSERT INTO Room VALUES ($1, $2, $3)", id, dutch, english);
        var rooms = await PatientService.GetAllKamers(cs);
        Assert.Equal([(1, "Kamer 1", "Room 1"), (2, "Kamer 2", ""), (3, "Kamer 3", "Room 3")],
            rooms.Select(k => (k.Room_Room_ID, k.Room_Description_Dutch, k.Room_Description_English)));
    }
}
