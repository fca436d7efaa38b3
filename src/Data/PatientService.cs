/*
 * Reads patient and room records from an OLE DB database and recovers a password from a scrambled
 * string. GetPatientAsync opens a connection and builds a query for one patient by id and birth
 * date. It maps the matching row onto a Patient and resolves the photo path through GetImagePath.
 * Its failures come back as a Patient whose Error holds a message, not as an exception.
 * GetAllKamers reads the Room table into Kamer objects and gives an empty list when opening or
 * reading fails. GetPasswordHashed cuts a slice out of its input and passes it to Decrypt, which
 * reuses the XOR loop of Encrypt.
 */
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.Text;

namespace SelviNo.Data
{
    /// <summary>
    /// All members are static, so the class keeps no state between calls.
    /// </summary>
    public class PatientService
    {
        /// <summary>
        /// Gets the Image path 
        /// </summary>

        public static string GetImagePath(string PhotoEnFace, string currentPathDatabase)
        {
            try
            {
                // An empty file name means the patient has no photo, so no path is built.
                if (PhotoEnFace == string.Empty)
                {
                    return string.Empty;
                }

                // Joins the database folder, the photo folder and the file name with backslashes:
                // C:\Db and face.jpg give C:\Db\TabDentsPhotos\face.jpg. No separator is trimmed,
                // so a folder that ends in a backslash gives a doubled one.
                return currentPathDatabase + @"\TabDentsPhotos\" + PhotoEnFace;
            }
            catch (Exception ex)
            {  
                // A failure gives an empty path, which the caller cannot tell apart from having no
                // photo.
                return "";
            }

        }


        /// <summary>
        /// Gets the patient for a given ID and Birthdate (defined by the currentpatient object)     
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public async static Task<Patient> GetPatientAsync(Patient currentpatient, string connectionString, string currentPathDatabase, bool isSQLServer)
        {

            // Stays null until a row that matches both id and birth date is read, and the check
            // after the reader depends on this.
            Patient? patientFound = null;
            // A missing patient does not throw; a new Patient carrying only an Error text is
            // returned, the same shape as the method's other failures.
            if (currentpatient == null)
            {
                currentpatient = new Patient();
                currentpatient.Error = LanguageResourcesBase.Error_Database_Patient_NotSet;
                return await Task.FromResult(currentpatient);
            }

            try
            {
                // The using block disposes the connection on every exit, including the early
                // returns inside it.
                using (DbConnection connection = new OleDbConnection(connectionString))
                {
                    try
                    {
                        // A newly created connection is closed, so Open runs here, and a failure
                        // to open becomes an Error message instead of reaching the outer catch.
                        if (connection.State != System.Data.ConnectionState.Open)
                        {
                            connection.Open();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The connection is shown without its password: "NVT;" stands in for the
                        // text from "Password=" up to the next "Data" key, or to the end.
                        string shownConnection = connectionString;
                        int intIndex = connectionString.IndexOf("Password=");
                        if (intIndex != -1)
                        {
                            int intIndexData = connectionString.IndexOf("Data", intIndex);
                            // The 9 is the length of "Password=", so that key is kept. For
                            // example, "Provider=X;Password=abc;Data Source=y" becomes
                            // "Provider=X;Password=NVT;Data Source=y".
                            shownConnection = connectionString[..(intIndex + 9)] + "NVT;" + (intIndexData == -1 ? string.Empty : connectionString[intIndexData..]);
                        }
                        currentpatient = new Patient() { Error = string.Format(LanguageResourcesBase.Error_Connection_Not_Valid, shownConnection) };
                        return await Task.FromResult(currentpatient);
                    }

                    // The query is assembled as text, with the id and the birth date written into
                    // it as literals, so its form depends on the database kind given by
                    // isSQLServer.
                    var ToSearch = new StringBuilder();
                    ToSearch.Append("Select"); ToSearch.Append(" * ");
                    ToSearch.Append("FROM Patient ");
                    ToSearch.Append("WHERE ");
                    ToSearch.Append("Patient_ID = "); ToSearch.Append(currentpatient.PatientID);
                    ToSearch.Append(" AND ");
                    ToSearch.Append("BirthDate = ");
                    // Access SQL delimits a date literal with '#' and SQL Server with single
                    // quotes, and the same character closes the literal after the date.
                    if (!isSQLServer)
                    {
                        ToSearch.Append('#');
                    }
                    else
                    {
                        ToSearch.Append('\'');
                    }

                    // The date text uses nl-NL, reusing the current culture object when it already
                    // is nl-NL, and the current culture is switched to it as well.
                    var currentCulture = CultureInfo.CurrentCulture;
                    var cultureInfo = currentCulture.Name.Equals("nl-NL") ? currentCulture : new CultureInfo("nl-NL");
                    CultureInfo.CurrentCulture = cultureInfo;
                    // The custom pattern puts the month first, and its '/' is replaced by the
                    // culture's date separator. So 5 March 1980 gives 03, 05 and 1980 in that
                    // order.
                    ToSearch.Append(currentpatient.BirthDate.ToString("MM/dd/yyyy", cultureInfo));
                    if (!isSQLServer)
                    {
                        ToSearch.Append('#');
                    }
                    else
                    {
                        ToSearch.Append('\'');
                    }

                    using (var dr = new OleDbCommand(ToSearch.ToString(), (OleDbConnection)connection).ExecuteReader())
                    {
                        // Each row read overwrites patientFound, so when more than one row
                        // matches, the last one read is returned.
                        while (dr.Read())
                        {
                            // Null columns become empty text, zero or DateTime.MinValue. BirthDate
                            // is kept both as a DateTime and as dd-MM-yyyy text, and the stored
                            // photo file name becomes a full path through GetImagePath.
                            Patient p = new Patient()
                            {
                                PatientID = Convert.ToInt32(dr["Patient_ID"]),
                                LastName = dr["LastName"] == DBNull.Value ? string.Empty : Convert.ToString(dr["LastName"]),
                                CardNumber = dr["Card_Number"] == DBNull.Value ? 0 : Convert.ToInt32(dr["Card_Number"]),
                                BirthDate_AsString = dr["BirthDate"] == DBNull.Value ? string.Empty : Convert.ToDateTime(dr["BirthDate"]).ToString("dd-MM-yyyy"),
                                BirthDate = dr["BirthDate"] != DBNull.Value ? Convert.ToDateTime(dr["BirthDate"]) : DateTime.MinValue,
                                GenderId = dr["Gender_ID"] != DBNull.Value ? Convert.ToInt32(dr["Gender_ID"]) : 0,
                                Initials = dr["Initials"] == DBNull.Value ? string.Empty : Convert.ToString(dr["Initials"]),
                                FirstName = dr["FirstName"] == DBNull.Value ? string.Empty : Convert.ToString(dr["FirstName"]),
                                CallingName = dr["CallingName"] == DBNull.Value ? string.Empty : Convert.ToString(dr["CallingName"]),
                                LastNameOrderID = dr["LastName_Order_ID"] != DBNull.Value ? Convert.ToInt32(dr["LastName_Order_ID"]) : 0,
                                LastNamePartner = dr["LastName_Partner"] == DBNull.Value ? string.Empty : Convert.ToString(dr["LastName_Partner"]),
                                Address = dr["Address"] == DBNull.Value ? string.Empty : Convert.ToString(dr["Address"]),
                                PostalCode = dr["PostalCode"] == DBNull.Value ? string.Empty : Convert.ToString(dr["PostalCode"]),
                                City = dr["City"] == DBNull.Value ? string.Empty : Convert.ToString(dr["City"]),
                                InvoiceSofiNumber = dr["Invoice_Sofi_Number"] == DBNull.Value ? string.Empty : Convert.ToString(dr["Invoice_Sofi_Number"]),
                                Default_Dentist_ID = dr["Default_Dentist_ID"] != DBNull.Value ? Convert.ToInt32(dr["Default_Dentist_ID"]) : 0,
                                Default_Hygienist_ID = dr["Default_Hygienist_ID"] != DBNull.Value ? Convert.ToInt32(dr["Default_Hygienist_ID"]) : 0,
                                RecallMonth_ID = dr["RecallMonth_ID"] != DBNull.Value ? Convert.ToInt32(dr["RecallMonth_ID"]) : 0,
                                RecallFrequency_ID = dr["RecallFrequency_ID"] != DBNull.Value ? Convert.ToInt32(dr["RecallFrequency_ID"]) : 0,
                                RecallMonth_Hygienist_ID = dr["RecallMonth_Hygienist_ID"] != DBNull.Value ? Convert.ToInt32(dr["RecallMonth_Hygienist_ID"]) : 0,
                                RecallFrequency_Hygienist_ID = dr["RecallFrequency_Hygienist_ID"] != DBNull.Value ? Convert.ToInt32(dr["RecallFrequency_Hygienist_ID"]) : 0,
                                Invoice_Language_ID = dr["Invoice_Language_ID"] != DBNull.Value ? Convert.ToInt32(dr["Invoice_Language_ID"]) : 0,
                                RecallDate = dr["RecallDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dr["RecallDate"]),
                                RecallDefaultTime_ID = Convert.ToInt32(dr["RecallDefaultTime_ID"]),
                                UserName = dr["UserName"] == DBNull.Value ? string.Empty : Convert.ToString(dr["UserName"]),
                                PasswordHash = dr["PasswordHash"] == DBNull.Value ? string.Empty : Convert.ToString(dr["PasswordHash"]),
                                AppointmentGuid = dr["AppointmentGuid"] == DBNull.Value ? string.Empty : Convert.ToString(dr["AppointmentGuid"]),
                                EMail = dr["E_Mail"] == DBNull.Value ? string.Empty : Convert.ToString(dr["E_Mail"]),
                                PhotoEnFacePath = GetImagePath(dr["Photo_EnFace"] == DBNull.Value ? string.Empty : Convert.ToString(dr["Photo_EnFace"]), currentPathDatabase),
                            };

                            patientFound = p;
                        }
                        connection.Close();
                    }
                };

                // No row means the id and the birth date did not match together, and this case has
                // its own message.
                if (patientFound == null)
                {
                    currentpatient = new Patient() { Error = LanguageResourcesBase.Appointments_HasBeenChecked_NoValidPatient };
                    return await Task.FromResult(currentpatient);
                }
            }
            catch (Exception ex)
            {
                // The Error text is the not-found message, then '|', then the inner exception's
                // message, so an inner "Timeout" gives message plus "|Timeout". With no inner
                // exception a fixed text follows the '|', and an empty inner message gives "|-".
                string strException;
                if (ex.InnerException == null)
                {
                    strException = "|Netwerk fout";
                }
                else
                {
                    strException = ex.InnerException.Message;

                    if (strException == "")
                    {
                        strException = "|-";
                    }
                    else
                    {
                        strException = "|" + strException;
                    }
                }

                currentpatient = new Patient() { Error = LanguageResourcesBase.Error_Database_Patient_NotFound + strException };
                return await Task.FromResult(currentpatient);

            }

            // Only reached when a row was read, so the returned Patient is the one built from the
            // database, with no Error set.
            return await Task.FromResult(patientFound);

        }

        /// <summary>
        /// Runs synchronously and wraps the result in a completed Task. Callers get an empty list
        /// both when there are no rooms and when opening or reading fails. Creating the connection
        /// itself is outside the try blocks.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static Task<List<Kamer>> GetAllKamers(string connectionString)
        {
            List<Kamer> lstKamers = new List<Kamer>();

            using (DbConnection connection = new OleDbConnection(connectionString))
            {
                try
                {
                    if (connection.State != System.Data.ConnectionState.Open)
                    {
                        connection.Open();
                    }
                }
                catch (Exception ex)
                {
                    // A connection that cannot be opened yields an empty list rather than an
                    // exception.
                    return Task.FromResult(new List<Kamer>());
                }

                var toSearch = new StringBuilder();
                toSearch.Append("SELECT ");
                toSearch.Append("Description_Dutch, ");
                toSearch.Append("Description_English, ");
                toSearch.Append("Room_ID ");
                toSearch.Append("FROM Room ");
                // Rooms with id 0 or below are left out, and the result is ordered by id, then by
                // English description.
                toSearch.Append("WHERE Room_ID > 0 ");
                toSearch.Append("AND Room_ID > 0 ");
                toSearch.Append(" ORDER BY Room_ID, Description_English");
                string sqlToRun = toSearch.ToString();

                try
                {
                    using (var dr = new OleDbCommand(sqlToRun, (OleDbConnection)connection).ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Only the id and the two descriptions are filled, so the operator
                            // fields of Kamer keep their zero defaults.
                            var kamer = new Kamer()
                            {
                                Room_Room_ID = dr["Room_ID"] != DBNull.Value ? Convert.ToInt32(dr["Room_ID"]) : 0,
                                Room_Description_Dutch = dr["Description_Dutch"] == DBNull.Value ? string.Empty : Convert.ToString(dr["Description_Dutch"]),
                                Room_Description_English = dr["Description_English"] == DBNull.Value ? string.Empty : Convert.ToString(dr["Description_English"]),
                            };
                            lstKamers.Add(kamer);
                        }
                    }

                }
                catch (Exception)
                {
                    // A failed read returns no rooms, which the caller reports, not a partial list.
                    lstKamers.Clear();
                }

                // Reached both after a full read and after a failed one, since the read's
                // exception is caught above.
                connection.Close();

            };

            return Task.FromResult(lstKamers);

        }

        /// <summary>
        /// Provides the password back which is decrypted
        /// </summary>
        public static string GetPasswordHashed(string sPassword, string _encryptionKey)
        {
            string strHashed;

            try
            {

                // The characters at positions 2 and 29 locate the slice to decrypt; each minus 47
                // gives a number, the first being the length and the second the start plus one.
                // For example, '5' at 2 and '3' at 29 give 6 and 4, so Substring(3, 6) is
                // decrypted.
                string toConvert = sPassword;
                int minus47 = toConvert[2] - 47;
                int minus47_2 = toConvert[29] - 47;
                strHashed = Decrypt(toConvert.Substring(minus47_2 - 1, minus47), _encryptionKey);
                return strHashed;

            }
            catch (Exception ex)
            {
                // Input shorter than 30 characters, or a slice that runs past its end, ends here
                // with an empty result.
                return "";
            }
        }

        /// <summary>
        /// Encrypts a string using a key ("password") in .NET. Uses XOR to encrypt The return value is 
        /// a string representation of the raw bytes after encryption, using character encoding.
        /// </summary>

        private static string Encrypt(string sourceData, string password)
        {
            // Null or empty input gives an empty string without the key being used.
            if (string.IsNullOrEmpty(sourceData))
                return "";
            // Text and key are both taken as UTF-16 bytes, two per character. Each data byte is
            // XORed with the next key byte, and the key wraps round, so with a 4-byte key, data
            // byte 4 uses key byte 0 again.
            byte[] ToEncrypt = Encoding.Unicode.GetBytes(sourceData);
            byte[] left = Encoding.Unicode.GetBytes(password);
            byte[] outArr = new byte[ToEncrypt.Length];
            var num1 = 0;
            var length = left.Length;
            for (var index = 0; index < ToEncrypt.Length; ++index)
            {
                if (num1 >= length)
                    num1 = 0;
                // XOR undoes itself: 0x41 ^ 0x10 is 0x51, and 0x51 ^ 0x10 is 0x41 again, so
                // running this loop twice with one key restores the input bytes.
                outArr[index] = (byte)((uint)ToEncrypt[index] ^ (uint)left[num1]);
                ++num1;
            }
            // The XORed bytes are read back as UTF-16 text, so the byte count matches the input's.
            return Encoding.Unicode.GetString(outArr);
        }
        /// <summary>
        /// Decrypt 'Encrypted' string bytes (gleaned from the .NET encrypt function above) using specified key
        /// and return a string.
        /// </summary>
        /// <param name="encryptedData">Encrypted string</param>
        /// <param name="password">Private Key</param>

        private static string Decrypt(string encryptedData, string password)
        {
            // Decrypting is the same XOR with the same key, so the text only comes back if it was
            // encrypted with this key.
            return Encrypt(encryptedData, password);
        }

    }
}
