/*
 * Reads a patient's appointments for the current day from an OLE DB database and marks an
 * appointment as in by rewriting its property flags. Each public method opens its own connection,
 * runs a parameterized command, closes the connection and returns an already finished Task,
 * because all the work runs synchronously. Failures are caught and become a null list or false
 * instead of an exception. GetAppointmentsAsync joins appointments with operator, room and
 * profession rows and takes the profession description column from the global invoice language id.
 * It resolves each operator photo through GetImagePath and falls back to a bundled placeholder
 * image chosen by profession and title ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Data.OleDb;
using System.Runtime.Versioning;
using System.ComponentModel.DataAnnotations;

namespace SelviNo.Data
{
    /// <summary>
    /// The required member forces any object initializer to set Afspraken.
    /// </summary>
    public class Appointments
    {
        public required List<Appointment> Afspraken { get; set; }
    }

    public class AppointmentService
    {
        // Define an enum with the Flags attribute
        [Flags]
        public enum AppointmentFlags
        {
            /// <summary>
            /// Each member is a single bit, so one stored value can carry several states: 2 | 64 =
            /// 66 means In and EMailSent, and None (0) means no flag is set.
            /// </summary>
            None = 0,
            Lab = 1,
            In = 2,
            In_chair_pre = 4,
            In_chair = 8,
            In_chair_ready = 16,
            Recallcards = 32,
            EMailSent = 64,
            SmsSent = 128,
            AsQuery = 256,
            Appointment_Cancelled = 512,
            Lab_In = 1024,
            /// <summary>
            /// ASAP sits at bit 16 (65536), which leaves the bits from 2048 to 32768 without a name
            /// here.
            /// </summary>
            ASAP = 65536
        }

        /// <summary>
        /// The path is built by plain concatenation: folder X and name p.jpg give
        /// X\TabDentsPhotos\p.jpg, and a folder that already ends in a backslash gives a doubled
        /// one.
        /// </summary>
        public static string GetImagePath(string PhotoEnFace, string currentPathDatabase)
        {
            try
            {
                // An empty photo name means no photo, so callers fall back to a placeholder.
                if (PhotoEnFace == "") return "";

                return currentPathDatabase + @"\TabDentsPhotos\" + PhotoEnFace;
            }
            catch (Exception)
            {
                return "";
            }
        }

        [SupportedOSPlatform("windows")]
        public static Task<List<Appointment>> GetAppointmentsAsync(string connectionString, int PatientId, string currentPathDatabase, bool isSQLServer)
        {
            // This list is returned only on full success; no matching rows gives an empty list,
            // which differs from the null returned on failure.
            List<Appointment> afspraken = new();
            // Create the connection
            using (DbConnection conn = new OleDbConnection(connectionString))
            {
                try
                {
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();
                    }
                }
                catch (Exception)
                {
                    // A failed connection returns a null list, as a failed query does below.
                    return Task.FromResult<List<Appointment>>(null);
                }

                // Create query appointment data
                StringBuilder query = new StringBuilder();
                query.Append("Select ");
                query.Append("Appointments.Appointment_Patient_ID, ");
                query.Append("Appointments.Appointment_ID, ");
                query.Append("Appointments.Appointment_Operator_ID, ");
                query.Append("Appointments.Appointment_Assistent_ID, ");
                query.Append("Appointments.Appointment_Room_ID, ");
                query.Append("Appointments.Appointment_Category, ");
                query.Append("Appointments.Appointment_Properties, ");
                query.Append("Appointments.Appointment_Date, ");
                query.Append("Appointments.Appointment_Length, ");
                query.Append("Appointments.Appointment_FreeText, ");
                query.Append("Appointments.Appointment_LastDateChanged, ");
                query.Append("Operator.Photo_EnFace AS OperatorDetails_Photo_EnFace, ");
                // Only Dutch selects Dutch profession names; neutral (0) still gets English here,
                // though BehandelDatum treats it as Dutch.
                if (LanguageResourcesBase.Invoice_Language_ID == LanguageResourcesBase.LANG_DUTCH)
                {
                    query.Append("Profession.Description_Dutch AS Profession_Description, ");
                }
                else
                {
                    query.Append("Profession.Description_English AS Profession_Description, ");
                }
                query.Append("Operator.Operator_ID, ");
                query.Append("Operator.Profession_ID AS Profession_ID, ");
                query.Append("Operator.Initials, ");
                query.Append("Operator.Title_ID AS Title_ID, ");
                query.Append("Operator.Operator_Prefix, ");
                query.Append("Operator.LastName, ");
                query.Append("Room.Description_Dutch AS Room_Description_Dutch, ");
                query.Append("Room.Description_English AS Room_Description_English ");
                // The tables are joined through the WHERE clause, so an appointment whose room,
                // operator or profession row is missing is not returned at all.
                query.Append("FROM Appointments, Operator, Room, Profession ");
                query.Append("WHERE Appointments.Appointment_Patient_ID = ");
                // OLE DB binds ? placeholders by position, not by name, so the three parameters
                // added below must stay in the order patient id, start, end.
                query.Append("? ");
                query.Append("AND ");
                query.Append("Appointments.Appointment_Room_ID = Room.Room_ID ");
                query.Append("AND ");
                query.Append("Appointments.Appointment_Operator_ID = Operator.Operator_ID ");
                query.Append("AND ");
                query.Append("Profession.Profession_ID = Operator.Profession_ID ");

                query.Append("AND ");

                // The window runs from today's local midnight up to, but not including, the next
                // midnight, so only today's appointments come back and one at exactly the next
                // midnight counts as tomorrow's.
                DateTime startDate = DateTime.Today;
                DateTime endDate = startDate.AddDays(1);

                query.Append("Appointments.Appointment_Date >= ? ");
                query.Append("AND ");
                query.Append("Appointments.Appointment_Date < ? ");

                // Ascending order keeps the returned list in time order through the day.
                query.Append("ORDER BY Appointments.Appointment_Date ASC");

                string sql = query.ToString();
                try
                {
                    OleDbCommand cmd = new(sql, (OleDbConnection)conn);
                    cmd.Parameters.Add("?", OleDbType.Integer).Value = PatientId;
                    cmd.Parameters.Add("?", OleDbType.Date).Value = startDate;
                    cmd.Parameters.Add("?", OleDbType.Date).Value = endDate;

                    using OleDbDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // A DBNull photo becomes an empty name, which GetImagePath turns into an
                        // empty path, so the placeholder choice below runs.
                        string Operator_Photo_EnFace_Path_As_String = GetImagePath(reader["OperatorDetails_Photo_EnFace"] == DBNull.Value ? string.Empty :
                                                        Convert.ToString(reader["OperatorDetails_Photo_EnFace"]), currentPathDatabase);

                        // If reader["Profession_ID"] is not DBNull, then convert it to an integer
                        int? professionID = reader["Profession_ID"] != DBNull.Value ? Convert.ToInt32(reader["Profession_ID"]) : null;

                        int? titleID = reader["Title_ID"] != DBNull.Value ? Convert.ToInt32(reader["Title_ID"]) : null;

                        // Profession 1 or above 6 gives the dentist image, 2 the hygienist image,
                        // and anything else, including a null id, the assistent image. An odd
                        // title id picks the male image and an even or null one the female image,
                        // since null % 2 == 1 is false. For example, profession 7 with title 3
                        // gives Operator_Dentist_Male.png.
                        if (Operator_Photo_EnFace_Path_As_String == "")
                        {
                            // Default to a dentist placeholder if ID is 1 or greater than 6
                            if (professionID == 1 || professionID > 6)
                            {
                                if (titleID % 2 == 1)
                                {
                                    Operator_Photo_EnFace_Path_As_String = "/Images/Operator_Dentist_Male.png";
                                } else Operator_Photo_EnFace_Path_As_String = "/Images/Operator_Dentist_Female.png";
                            }
                            else if (professionID == 2)
                            {
                                if (titleID % 2 == 1)
                                {
                                    Operator_Photo_EnFace_Path_As_String = "/Images/Operator_Hygienist_Male.png";
                                } 
                                else
                                {
                                    Operator_Photo_EnFace_Path_As_String = "/Images/Operator_Hygienist_Female.png";
                                }
                            }
                            else
                            {
                                if (titleID % 2 == 1)
                                {
                                    Operator_Photo_EnFace_Path_As_String = "/Images/Operator_Assistent_Male.png"; // Default placeholder for other profession ID
                                }
                                else
                                {
                                    Operator_Photo_EnFace_Path_As_String = "/Images/Operator_Assistent_Female.png"; // Default placeholder for other profession ID
                                }
                            }
                        }

                        // Create an Appointment object and assign the values from the reader
                        Appointment afspraak = new()
                        {
                            OperatorInitials = reader["Initials"]?.ToString() ?? string.Empty,
                            OperatorPrefix = reader["Operator_Prefix"]?.ToString() ?? string.Empty,
                            OperatorLastName = reader["LastName"]?.ToString() ?? string.Empty,
                            OperatorProfession = reader["Profession_Description"]?.ToString() ?? string.Empty,
                            AppointmentId = reader["Appointment_ID"] != DBNull.Value ? Convert.ToInt32(reader["Appointment_ID"]) : 0,
                            AppointmentPatientId = reader["Appointment_Patient_ID"] != DBNull.Value ? Convert.ToInt32(reader["Appointment_Patient_ID"]) : 0,
                            AppointmentOperatorId = reader["Appointment_Operator_ID"] != DBNull.Value ? Convert.ToInt32(reader["Appointment_Operator_ID"]) : 0,
                            AppointmentOperatorOperatorId = reader["Operator_ID"] != DBNull.Value ? Convert.ToInt32(reader["Operator_ID"]) : 0,
                            AppointmentAssistentId = reader["Appointment_Assistent_ID"] != DBNull.Value ? Convert.ToInt32(reader["Appointment_Assistent_ID"]) : 0,
                            AppointmentRoomId = reader["Appointment_Room_ID"] != DBNull.Value ? Convert.ToInt32(reader["Appointment_Room_ID"]) : 0,
                            Room_Description_Dutch = reader["Room_Description_Dutch"]?.ToString() ?? string.Empty,
                            Room_Description_English = reader["Room_Description_English"]?.ToString() ?? string.Empty,
                            AppointmentCategory = reader["Appointment_Category"] != DBNull.Value ? Convert.ToInt32(reader["Appointment_Category"]) : 0,
                            AppointmentProperties = reader["Appointment_Properties"] != DBNull.Value ? Convert.ToInt32(reader["Appointment_Properties"]) : 0,
                            AppointmentDate = reader["Appointment_Date"] != DBNull.Value ? Convert.ToDateTime(reader["Appointment_Date"]) : DateTime.MinValue, // Fallback to minimum date if null
                            AppointmentLength = reader["Appointment_Length"] != DBNull.Value ? Convert.ToInt32(reader["Appointment_Length"]) : 0,
                            AppointmentFreeText = reader["Appointment_FreeText"]?.ToString() ?? string.Empty,
                            AppointmentLastDateChanged = reader["Appointment_LastDateChanged"] != DBNull.Value ? Convert.ToDateTime(reader["Appointment_LastDateChanged"]) : DateTime.MinValue,
                            OperatorProfession_ID = reader["Appointment_ID"] != DBNull.Value ? Convert.ToInt32(reader["Profession_ID"]) : 0,
                            OperatorPhotoEnfacePathAsString = Operator_Photo_EnFace_Path_As_String
                        };
                        afspraken.Add(afspraak);
                    }
                }
                catch (Exception)
                {
                    // A failed query or read returns null, not the rows read so far.
                    return Task.FromResult<List<Appointment>>(null);
                }

                // Close is explicit here, but the early returns above also leave the using block,
                // which disposes the connection.
                conn.Close();
            }

            // All work has already run synchronously on the caller's thread; the Task only wraps
            // the finished list.
            return Task.FromResult(afspraken);
        }

        /// <summary>
        /// Takes the caller's current property bits, clears the three in-chair flags, sets In and
        /// writes the result back for that appointment id. The stored value is replaced by one
        /// derived from the passed-in bits, so any flag changed in the database since the caller
        /// read it is overwritten.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static Task<bool> SetAppointmentIn(string connectionString, int Appointment_ID, int Appointment_Properties)
        {
            // Create the connection
            using (DbConnection conn = new OleDbConnection(connectionString))
            {
                try
                {
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();
                    }

                    // The three in-chair flags are 4 | 8 | 16 = 28; ~ on the uint keeps every bit
                    // except those three, and widening to long keeps the mask positive for the
                    // AND.
                    uint flagToRemove = (uint)(AppointmentFlags.In_chair_pre | AppointmentFlags.In_chair | AppointmentFlags.In_chair_ready);
                    long newFlagsValue = ~flagToRemove;

                    int flagToAdd = (int)AppointmentFlags.In;

                    // Properties 13 (Lab 1, In_chair_pre 4, In_chair 8) AND ~28 leaves 1, and OR
                    // with In (2) gives 3, so Lab survives and the chair flags are gone; the cast
                    // back to int keeps the low 32 bits.
                    int setAppointmentPropertiesForInFlag = (int)(Appointment_Properties & newFlagsValue);
                    setAppointmentPropertiesForInFlag |= flagToAdd; // Add flag_to_add

                    // Create update appointment properties for In Flag
                    StringBuilder query = new StringBuilder();
                    query.Append("UPDATE Appointments SET ");
                    // The parameters follow the ? order: the new properties first, then the
                    // appointment id.
                    query.Append("Appointment_Properties = " + "? ");
                    query.Append("WHERE Appointments.Appointment_ID = ?");

                    // The affected-row count is discarded, so an id that matches no row still ends
                    // in true.
                    OleDbCommand cmd = new(query.ToString(), (OleDbConnection)conn);

                    cmd.Parameters.Add("?", OleDbType.Integer).Value = setAppointmentPropertiesForInFlag;
                    cmd.Parameters.Add("?", OleDbType.Integer).Value = Appointment_ID;

                    // Execute the query
                   _ = cmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    // A failed open and a failed update both end here and return false.
                    return Task.FromResult(false);
                }

                conn.Close();
            }

            return Task.FromResult(true);
        }
    }   
}
