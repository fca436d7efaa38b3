/*
 * Supplies the user-facing text of the program and a patient record whose display properties
 * depend on the chosen language. LanguageResourcesBase keeps one static language ID. Every text
 * property reads that ID on each call and returns either a Dutch or an English string, so changing
 * the ID affects every later read without any refresh step. The Invoice_Language_ID setter also
 * switches the current culture. Patient reads the same static ID to pick its birth-date format,
 * its gender letter and its salutation words, and it reorders name prefixes through one private
 * helper shared by FullName and Aanspreektitel.
 */
using System;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;

namespace SelviNo.Data
{
    /// <summary>
    /// Holds only static texts and a static language ID, except for the OnChange event and
    /// NotifyStateChanged, which belong to each instance; listeners registered on one instance are
    /// not told about changes made through another.
    /// </summary>
    public class LanguageResourcesBase
    {
        /// <summary>
        /// Subscribers are called with no arguments, so a listener has to re-read whatever static
        /// strings it shows.
        /// </summary>
        public event Action OnChange;

        /// <summary>
        /// The null-conditional call makes this a no-op when nobody has subscribed. The
        /// Invoice_Language_ID setter does not call it, so a language switch only reaches listeners
        /// if some code calls this method after setting the ID.
        /// </summary>
        public void NotifyStateChanged() => OnChange?.Invoke();

        /// <summary>
        /// Starts at 0, which equals LANG_NEUTRAL, so before the setter runs most properties return
        /// their Dutch text.
        /// </summary>
        private static int _invoice_Language_ID;
        /// <summary>
        /// Most getters treat this value the same as LANG_DUTCH, so neutral falls back to Dutch
        /// rather than English.
        /// </summary>
        public const int LANG_NEUTRAL = 0x00;
        public const int LANG_ENGLISH = 0x09;
        public const int LANG_FRENCH = 0x0c;
        public const int LANG_GERMAN = 0x07;
        public const int LANG_DUTCH = 0x13;
        public const int LANG_ITALIAN = 0x10;
        public const int LANG_SPANISH = 0x0a;

        /// <summary>
        /// Compared directly with the language ID in Patient.Geboortedatum, so an ID of 1 selects
        /// US date formatting there, while the Invoice_Language_ID setter maps the same value 1 to
        /// the nl-NL culture.
        /// </summary>
        public const int SUBLANG_ENGLISH_US = 0x01;

        /// <summary>
        /// Composite-format template: {0} is filled with the provider text, and the surrounding
        /// "\n\n" pairs put that value on its own line between blank lines.
        /// </summary>
        public static string Error_Connection_Not_Valid
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "De database met provider\n\n{0}\n\nis niet beschikbaar";
                }
                else
                {
                    return "The database with provider\n\n{0}\n\nis not available";
                }
            }
        }
        /// <summary>
        /// Both branches build the same text, so this message shows Dutch followed by English
        /// whatever the language ID is; the same holds for Error_QRCodeCrashed,
        /// Error_CameraNotAvailable, Welcome_Loading and the three ScanTheCQRCode properties.
        /// </summary>
        public static string Error_QRCodeCancelled
        {
            get
            {
                if (_invoice_Language_ID == LANG_DUTCH)
                {
                    // Environment.NewLine gives "\r\n" on Windows and "\n" elsewhere, unlike the
                    // literal "\n" used in the single-language strings, so line endings in these
                    // texts depend on the platform.
                    return
                        "Het lezen van de QR-code is geannuleerd" + Environment.NewLine +
                        "Controleer de manier van tonen van de QR-code en probeer het scannen opnieuw" + Environment.NewLine + Environment.NewLine +
                        "Reading the QR-code has been cancelled" + Environment.NewLine +
                        "Please check the QR code and try again";
                }
                else
                {
                    return
                        "Het lezen van de QR-code is geannuleerd" + Environment.NewLine +
                        "Controleer de manier van tonen van de QR-code en probeer het scannen opnieuw" + Environment.NewLine + Environment.NewLine +
                        "Reading the QR-code has been cancelled" + Environment.NewLine +
                        "Please check the QR code and try again";
                }
            }
        }
        public static string Error_QRCodeCrashed
        {
            get
            {
                if (_invoice_Language_ID == LANG_DUTCH)
                {
                    return
                        "Bij het beoordelen van het beeldscherm is een fout gemaakt" + Environment.NewLine +
                        "Controleer de manier van tonen van de QR-code en probeer het scannen opnieuw" + Environment.NewLine + Environment.NewLine +
                        "Analysing the screen an error has occurred" + Environment.NewLine +
                        "Please check the QR code and try again";
                }
                else
                {
                    return
                        "Bij het beoordelen van het beeldscherm is een fout gemaakt" + Environment.NewLine +
                        "Controleer de manier van tonen van de QR-code en probeer het scannen opnieuw" + Environment.NewLine + Environment.NewLine +
                        "Analysing the screen an error has occurred" + Environment.NewLine +
                        "Please check the QR code and try again";
                }
            }
        }
        public static string Error_CameraNotAvailable
        {
            get
            {
                if (_invoice_Language_ID == LANG_DUTCH)
                {
                    return
                        "De camera is niet beschikbaar" + Environment.NewLine +
                        "Sluit de QR-code lezer en test een andere camera" + Environment.NewLine + Environment.NewLine +
                        "The camera is not available" + Environment.NewLine +
                        "Close the QR=code reader and test another camera";
                }
                else
                {
                    return
                        "De camera is niet beschikbaar" + Environment.NewLine +
                        "Sluit de QR-code lezer en test een andere camera" + Environment.NewLine + Environment.NewLine +
                        "The camera is not available" + Environment.NewLine +
                        "Close the QR=code reader and test another camera";
                }
            }
        }
        /// <summary>
        /// Like most of the properties below, this checks for LANG_NEUTRAL or LANG_DUTCH, so every
        /// other ID, including LANG_FRENCH and LANG_GERMAN, gets the English text.
        /// </summary>
        public static string Appointment_Saved_Error_Other
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Uw aanwezigheid is NIET gemeld aan de receptie vanwege een storing";
                }
                else
                {
                    return "Your presence has NOT been announced to the receptionist due to an error";
                }
            }
        }
        /// <summary>
        /// Two placeholders: {0} comes before {1} in both languages, so callers pass the arguments
        /// in the same order either way.
        /// </summary>
        public static string Welcome
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Welkom {0} bij {1}";
                }
                else
                {
                    return "Welcome {0} at {1}";
                }
            }
        }
        public static string Welcome_In
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Welkom in {0}";
                }
                else
                {
                    return "Welcome at {0}";
                }
            }
        }
        /// <summary>
        /// Lower-case phrase with no placeholder, written so that it can be inserted into the {0}
        /// of Welcome_In.
        /// </summary>
        public static string Welcome_In_Practice
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "de praktijk";
                }
                else
                {
                    return "the practice";
                }
            }
        }
        /// <summary>
        /// Only LANG_DUTCH is checked here, but both branches are identical; {0} follows the text
        /// directly with no space, so whatever fills it is appended to the last word.
        /// </summary>
        public static string Welcome_Loading
        {
            get
            {
                if (_invoice_Language_ID == LANG_DUTCH)
                {
                    return "Welkom bij de MeldaVik QR-code lezer\n\nBezig met laden van de camera instellingen{0}";
                }
                else
                {
                    return "Welkom bij de MeldaVik QR-code lezer\n\nBezig met laden van de camera instellingen{0}";
                }
            }
        }
        public static string Appointment_Saving_Single
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Uw aanwezigheid wordt gemeld aan de receptie...";
                }
                else
                {
                    return "Your presence is being announced to the receptionist...";
                }
            }
        }
        public static string Appointment_Saving_Single_Ready
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Uw aanwezigheid is gemeld aan de receptie... gereed";
                }
                else
                {
                    return "Your presence has been announced to the receptionist... ready";
                }
            }
        }
        /// <summary>
        /// The trailing space lets the caller append more text directly after it; the Location and
        /// Operator templates below end the same way.
        /// </summary>
        public static string Appointments_At
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "{0} om {1} ";
                }
                else
                {
                    return "{0} at {1} ";
                }
            }
        }
        public static string Appointments_HasBeenChecked_NotOK
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Er is geen geldige afspraak gevonden";
                }
                else
                {
                    return "No valid appointment found";
                }
            }
        }
        public static string Appointments_HasBeenChecked_NoValidPatient
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Er is geen geldige patiënt gevonden";
                }
                else
                {
                    return "No valid patient found";
                }
            }
        }
        public static string Appointments_HasBeenChecked_OK
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "De afspaak is gecontroleerd, u kunt plaatsnemen in de wachtkamer";
                }
                else
                {
                    return "The appointment has been checked, you can take a seat in the waiting room";
                }
            }
        }
        /// <summary>
        /// {0} and {1} are two numbers, such as 2 and 3, which give "Appointment 2 of 3 has been
        /// checked".
        /// </summary>
        public static string Appointments_HasBeenChecked_OK_OneOfMultiple
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Afspaak {0} van {1} is gecontroleerd";
                }
                else
                {
                    return "Appointment {0} of {1} has been checked";
                }
            }
        }
        public static string Appointments_HasBeenChecked_OK_AlreadyCheckedIn
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "De afspaak was al gecontroleerd";
                }
                else
                {
                    return "The appointment has already been checked";
                }
            }
        }
        public static string Appointments_HasBeenChecked_OK_Multiple
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "De {0} afspraken zijn gecontroleerd, u kunt plaatsnemen in de wachtkamer";
                }
                else
                {
                    return "The {0} appointments have been checked, you can take a seat in the waiting room";
                }
            }
        }
        /// <summary>
        /// The single "\n" puts the room sentence and the advice to consult reception on separate
        /// lines.
        /// </summary>
        public static string Appointments_InValidLocation
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "De behandelkamer {0} is niet op deze locatie\nRaadpleeg de receptie voor nader onderzoek";
                }
                else
                {
                    return "The treatment room {0} is not at this location\nPlease consult the reception for further investigation";
                }
            }
        }
        /// <summary>
        /// {0} stands between blank lines, so a multi-line appointment description stays set apart
        /// from the surrounding sentences.
        /// </summary>
        public static string Appointments_InValidUpdate
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "De afspraak\n\n{0}\n\nis niet gemeld\nRaadpleeg de receptie voor nader onderzoek";
                }
                else
                {
                    return "The appointment\n\n{0}\n\nhas not been announced\nPlease consult the reception for further investigation";
                }
            }
        }
        public static string Appointments_Location
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Locatie: {0} ";
                }
                else
                {
                    return "Location: {0} ";
                }
            }
        }
        public static string Appointments_NoAppointment
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Er is vandaag geen afspraaktijd bekend\n\nRaadpleeg de receptie voor nader onderzoek";
                }
                else
                {
                    return "No appointment time is known today\n\nPlease consult the reception for further investigation";
                }
            }
        }
        public static string Appointments_Operator
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Behandelaar: {0} ";
                }
                else
                {
                    return "Practitioner: {0} ";
                }
            }
        }
        public static string Appointments_Plural
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "De afspraken zijn op:";
                }
                else
                {
                    return "The appointments are on:";
                }
            }
        }
        public static string Appointments_Single
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "De afspraak is op:";
                }
                else
                {
                    return "The appointment is on:";
                }
            }
        }
        public static string AdjustBrightness
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Helderheid camera {0}";
                }
                else
                {
                    return "Brightness camera {0}";
                }
            }
        }
        public static string ElapseTime
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Verstreken tijd {0} seconden";
                }
                else
                {
                    return "Elapsed time {0} seconds";
                }
            }
        }
        public static string Error_Database_Patient_NotFound
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Patiënt niet gevonden";
                }
                else
                {
                    return "Patient not found";
                }
            }
        }
        public static string Error_Database_Patient_NotSet
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Patiënt niet ingevuld";
                }
                else
                {
                    return "Patient not provided";
                }
            }
        }
        /// <summary>
        /// Ends with a space because Patient.Aanspreektitel appends the last name straight after
        /// this word; Gender_Male does the same.
        /// </summary>
        public static string Gender_Female
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "mevrouw ";
                }
                else
                {
                    return "lady ";
                }
            }
        }
        public static string Gender_Male
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "mijnheer ";
                }
                else
                {
                    return "sir ";
                }
            }
        }
        /// <summary>
        /// {0} is the number of seconds; for 30 the English text reads "This information will be
        /// removed after 30 seconds".
        /// </summary>
        public static string InformationWillBeRemovedWithin
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Deze informatie wordt na {0} seconden verwijderd";
                }
                else
                {
                    return "This information will be removed after {0} seconds";
                }
            }
        }
        /// <summary>
        /// Has no placeholder; the nine line breaks between "wordt na"/"removed after" and
        /// "seconden"/"seconds" leave a block of empty lines between the two parts.
        /// </summary>
        public static string InformationWillBeRemovedWithin_ShortHand
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Deze informatie\nwordt na\n\n\n\n\n\n\n\n\nseconden verwijderd";
                }
                else
                {
                    return "This information\nwill be removed after\n\n\n\n\n\n\n\n\nseconds";
                }
            }
        }
        public static string InhoudsOpgave_Welcome
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Welkom {0}";
                }
                else
                {
                    return "Welcome {0}";
                }
            }
        }
        /// <summary>
        /// Reads and writes the one static ID that every text property and the Patient display
        /// properties depend on.
        /// </summary>
        public static int Invoice_Language_ID
        {
            get => _invoice_Language_ID;
            // Order matters: the culture is switched first and the ID is stored afterwards, so a
            // failing CultureInfo constructor leaves the old ID unchanged.
            set
            {
                CultureInfo _culture;
                // Only LANG_DUTCH and LANG_ENGLISH get their own culture; LANG_NEUTRAL,
                // LANG_FRENCH, SUBLANG_ENGLISH_US (1) and any other value fall through to nl-NL.
                if (value == LANG_DUTCH)
                {
                    _culture = new CultureInfo("nl-NL");
                }
                else if (value == LANG_ENGLISH)
                {
                    // CultureInfo names are case-insensitive, so "en-us" selects the same culture
                    // as "en-US".
                    _culture = new CultureInfo("en-us");
                }
                else
                {
                    _culture = new CultureInfo("nl-NL");
                }
                // This affects the culture of the current thread (and of the async flow it is in),
                // not other threads, while the stored ID is static and shared by all threads.
                CultureInfo.CurrentCulture = _culture;
                _invoice_Language_ID = value;
            }
        }
        /// <summary>
        /// Hint text for the day-month-year order; Patient.BirthDateAsString returns it in place of
        /// a date when the birth date is missing.
        /// </summary>
        public static string Patient_BirthDate_ValidSupplierValue
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "(dag-maand-jaar)";
                }
                else
                {
                    return "(day-month-year)";
                }
            }
        }
        /// <summary>
        /// Both sentences use the upper-case NOT as emphasis; the English one ends with a line
        /// break and the Dutch one does not.
        /// </summary>
        public static string Practice_NoLocation
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "De controle op een locatie kan NIET worden gedaan indien er niet minstens 1 locatie geselecteerd is";
                }
                else
                {
                    return "The check on location can NOT be done if there is no one selected\n";
                }
            }
        }
        public static string Practice_NotSelected
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Er is geen praktijk geselecteerd\n\n";
                }
                else
                {
                    return "No practice has been selected\n\n";
                }
            }
        }
        /// <summary>
        /// {0} is appended directly after the verb, and the two trailing Environment.NewLine values
        /// leave a blank line before any text that follows.
        /// </summary>
        public static string ScanStarted
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Scannen wordt gestart{0}" + Environment.NewLine + Environment.NewLine;
                }
                else
                {
                    return "Scan will be started{0}" + Environment.NewLine + Environment.NewLine;
                }
            }
        }
        /// <summary>
        /// Three paragraphs separated by double line breaks: the resize notice, the condition, and
        /// the ALT + TAB instruction.
        /// </summary>
        public static string IsResizing
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Het venster wordt in grootte aangepast, dat kost enige tijd" + Environment.NewLine + Environment.NewLine
                         + "Indien het venster daarna niet meer reageert:" + Environment.NewLine + Environment.NewLine
                         + "Klik op ALT + TAB om het venster te activeren";
                }
                else
                {
                    return "The window is being resized, that takes some time" + Environment.NewLine + Environment.NewLine
                         + "If the window is no longer reacting:" + Environment.NewLine + Environment.NewLine
                         + "Click ALT + TAB to reactivate the window";
                }
            }
        }
        /// <summary>
        /// Follow-up to IsResizing; it ends in two line breaks, so appended text starts after a
        /// blank line.
        /// </summary>
        public static string IsResizing_Ready
        {
            get
            {
                if (_invoice_Language_ID == LANG_NEUTRAL || _invoice_Language_ID == LANG_DUTCH)
                {
                    return "Het venster wordt in grootte aangepast..." + Environment.NewLine + Environment.NewLine + "Gereed" + Environment.NewLine + Environment.NewLine;
                }
                else
                {
                    return "The window is being resized..." + Environment.NewLine + Environment.NewLine + "Ready" + Environment.NewLine + Environment.NewLine;
                }
            }
        }
        public static string ScanTheCQRCode
        {
            get
            {
                if (_invoice_Language_ID == LANG_DUTCH)
                {
                    return "Er is nog geen leesbare QR-code gevonden" + Environment.NewLine + "Beweeg de telefoon met de QR-code geheel in beeld" + Environment.NewLine + Environment.NewLine +
                        "No readable QR code has been found yet" + Environment.NewLine + "Move the phone with the QR code fully into view";
                }
                else
                {
                    return "Er is nog geen leesbare QR-code gevonden" + Environment.NewLine + "Beweeg de telefoon met de QR-code geheel in beeld" + Environment.NewLine + Environment.NewLine +
                        "No readable QR code has been found yet" + Environment.NewLine + "Move the phone with the QR code fully into view";
                }
            }
        }
        public static string ScanTheCQRCode_Wrong
        {
            get
            {
                if (_invoice_Language_ID == LANG_DUTCH)
                {
                    return "Bij het beoordelen van het beeldscherm is een fout gemaakt" + Environment.NewLine + "Beweeg de telefoon met de QR-code geheel in beeld" + Environment.NewLine + Environment.NewLine +
                        "Analysing the screen an error has occurred" + Environment.NewLine + "Move the phone with the QR code fully into view";
                }
                else
                {
                    return "Bij het beoordelen van het beeldscherm is een fout gemaakt" + Environment.NewLine + "Beweeg de telefoon met de QR-code geheel in beeld" + Environment.NewLine + Environment.NewLine +
                        "Analysing the screen an error has occurred" + Environment.NewLine + "Move the phone with the QR code fully into view";
                }
            }
        }
        /// <summary>
        /// Both language branches return the same Dutch and English text, each followed by a blank
        /// line.
        /// </summary>
        public static string ScanTheCQRCode_Found
        {
            get
            {
                if (_invoice_Language_ID == LANG_DUTCH)
                {
                    return "De QR-code is gevonden" + Environment.NewLine + Environment.NewLine + "QR-code has been found" + Environment.NewLine + Environment.NewLine;
                }
                else
                {
                    return "De QR-code is gevonden" + Environment.NewLine + Environment.NewLine + "QR-code has been found" + Environment.NewLine + Environment.NewLine;
                }
            }
        }
    }
    /// <summary>
    /// Plain data holder for one patient; every string property starts as "" rather than null, so
    /// the computed properties can call Trim on them unless a caller assigns null.
    /// </summary>
    public class Patient
    {
        public string Address { get; set; } = "";
        public string AppointmentGuid { get; set; } = "";
        public string BirthDate_AsString { get; set; } = "";
        public string CallingName { get; set; } = "";
        public string City { get; set; } = "";
        public string CurrentLogin { get; set; } = "";
        public string EMail { get; set; } = "";
        public string Error { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string Initials { get; set; } = "";
        public string InvoiceSofiNumber { get; set; } = "";
        public string LastName { get; set; } = "";
        public string LastNamePartner { get; set; } = "";
        public string PasswordHash { get; set; } = "";
        public string PatientID_AsString { get; set; } = "";
        public string PhotoEnFace { get; set; } = "";
        public string PhotoEnFacePath { get; set; } = "";
        public string PostalCode { get; set; } = "";
        public string Token { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Unique_ID { get; set; } = "";
        /// <summary>
        /// Value-type members start at 0 or false, and DateTime members start at DateTime.MinValue,
        /// which BirthDateAsString treats as "no birth date".
        /// </summary>
        public int CardNumber { get; set; }
        public bool IsInitialized { get; set; }
        /// <summary>
        /// DisplayFormat "{0:d}" asks the UI for the culture's short date pattern, in edit mode
        /// too, and Display gives the field the Dutch label used by data-annotation-aware views.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:d}", ApplyFormatInEditMode = true)]
        [Display(Name = "Geboortedatum")]
        public DateTime BirthDate { get; set; }
        public bool IsCheckedAsFamilyMember { get; set; }
        public int PatientID { get; set; }
        public int PatientID_XRay { get; set; }
        public int PatientID_Photo { get; set; }
        public int PatientID_History { get; set; }
        public int PatientID_Appointment { get; set; }
        public int PatientID_PatientID { get; set; }
        public int PatientID_Letters { get; set; }
        public int Default_Dentist_ID { get; set; }
        public int Default_Hygienist_ID { get; set; }
        public int RecallDefaultTime_ID { get; set; }
        /// <summary>
        /// Picks the surname order in Aanspreektitel: 2, 3 and 4 are handled there, and every other
        /// value, including the default 0, uses LastName alone.
        /// </summary>
        public int LastNameOrderID { get; set; }
        /// <summary>
        /// Read by Geslacht and Aanspreektitel, where 1 is treated as male, 2 as female and
        /// anything else as other.
        /// </summary>
        public int GenderId { get; set; }
        public DateTime RecallDate { get; set; }
        public int RecallMonth_ID { get; set; }
        public int RecallFrequency_ID { get; set; }
        public int RecallMonth_Hygienist_ID { get; set; }
        public int RecallFrequency_Hygienist_ID { get; set; }
        /// <summary>
        /// A per-patient value that no shown member of Patient reads; Geboortedatum, Geslacht and
        /// Aanspreektitel all use the static LanguageResourcesBase.Invoice_Language_ID instead.
        /// </summary>
        public int Invoice_Language_ID { get; set; }

        /// <summary>
        /// Always uses the day-month-year format with the nl-NL culture, whatever the language ID
        /// is, and returns the hint text when there is no usable date.
        /// </summary>
        public string BirthDateAsString
        {
            get
            {
                DateTime _Date = BirthDate;
                // This equality only holds when BirthDate has exactly the tick value of the
                // current time, so in practice the MinValue check below is what detects an unset
                // date.
                if (BirthDate == DateTime.Now)
                {
                    return LanguageResourcesBase.Patient_BirthDate_ValidSupplierValue;
                }
                CultureInfo _CurrentCultureInfo = CultureInfo.CurrentCulture;
                CultureInfo _culture;
                // Reuses the current culture object when it is already nl-NL, which it will be
                // after the Invoice_Language_ID setter has stored Dutch, neutral or an unknown ID;
                // otherwise a new nl-NL instance is made.
                if (_CurrentCultureInfo.Name.Equals("nl-NL"))
                {
                    _culture = _CurrentCultureInfo;
                }
                else
                {
                    _culture = new CultureInfo("nl-NL");
                }
                // The culture is only passed to ToString; the thread culture stays as the
                // Invoice_Language_ID setter chose it.
                if (_Date == DateTime.MinValue) { return LanguageResourcesBase.Patient_BirthDate_ValidSupplierValue; }
                // "-" in the format is a literal, so day 5, month 3 gives "05-03-" followed by the
                // four-digit year.
                return _Date.ToString("dd-MM-yyyy", _culture);
            }
        }
        /// <summary>
        /// Unlike BirthDateAsString, this has no case for a missing date, so an unset BirthDate
        /// formats DateTime.MinValue as an ordinary date.
        /// </summary>
        public string Geboortedatum
        {
            get
            {
                DateTime _DateTime = BirthDate;
                CultureInfo _CurrentCultureInfo = CultureInfo.CurrentCulture;
                string _Format;
                // Chooses the culture and pattern from the static language ID: 0 or 0x13 gives
                // nl-NL, 0x09 gives en-GB, and both use dd-MM-yyyy.
                if (LanguageResourcesBase.Invoice_Language_ID == LanguageResourcesBase.LANG_DUTCH || LanguageResourcesBase.Invoice_Language_ID == LanguageResourcesBase.LANG_NEUTRAL)
                {
                    _CurrentCultureInfo = new CultureInfo("nl-NL");
                    _Format = "dd-MM-yyyy";
                }
                else if (LanguageResourcesBase.Invoice_Language_ID == LanguageResourcesBase.LANG_ENGLISH)
                {
                    _CurrentCultureInfo = new CultureInfo("en-GB");
                    _Format = "dd-MM-yyyy";
                }
                else if (LanguageResourcesBase.Invoice_Language_ID == LanguageResourcesBase.SUBLANG_ENGLISH_US)
                {
                    // Reached only when the ID is 1; "/" in a custom format is the culture's date
                    // separator, so en-US turns day 5, month 3 into "03/05/" and the year.
                    _CurrentCultureInfo = new CultureInfo("en-US");
                    _Format = "MM/dd/yyyy";
                }
                else
                {
                    // Covers French, German, Italian, Spanish and any other ID with the Dutch
                    // day-month-year layout.
                    _CurrentCultureInfo = new CultureInfo("nl-NL");
                    _Format = "dd-MM-yyyy";
                }
                // Like BirthDateAsString, this getter leaves the thread culture as it is.
                return _DateTime.ToString(_Format, _CurrentCultureInfo);
            }
        }
        /// <summary>
        /// Returns a single letter. Only the ID LANG_DUTCH gets "V" for female, so LANG_NEUTRAL (0)
        /// gives "F" here even though most texts treat 0 as Dutch.
        /// </summary>
        public string Geslacht
        {
            get
            {
                if (GenderId == 2) /* Female */
                {
                    if (LanguageResourcesBase.Invoice_Language_ID == LanguageResourcesBase.LANG_DUTCH) { _Geslacht = "V"; }
                    else { _Geslacht = "F"; }                       // Only 2 alternatives: M or F
                }
                else if (GenderId == 1) /* Male */
                {
                    // Both branches give "M", since the male letter is the same in Dutch and
                    // English.
                    if (LanguageResourcesBase.Invoice_Language_ID == LanguageResourcesBase.LANG_DUTCH) { _Geslacht = "M"; }
                    else { _Geslacht = "M"; }                       // Only 2 alternatives: M or F
                }
                else
                {
                    _Geslacht = "-";                                // Other
                }
                // The value is recomputed on every read and stored in _Geslacht before it is
                // returned.
                return _Geslacht;
            }
        }
        /// <summary>
        /// Overwritten by each read of Geslacht; it keeps only the last result and holds no state
        /// between calls.
        /// </summary>
        private string _Geslacht { get; set; } = "";
        /// <summary>
        /// Initials followed by the last name with any prefix moved to the front; for Initials "J."
        /// and LastName "Berg, van den" the result is "J. van den Berg".
        /// </summary>
        public string FullName
        {
            get
            {
                // The outer Trim drops the joining space when one side is empty, so empty initials
                // and LastName "Jansen" give "Jansen". A null LastName makes the helper return
                // "N.V.T.", so that literal appears in the name.
                _FullName = (Initials.Trim() + " " + PlacePreFixInFront(LastName)).Trim();
                return _FullName;
            }
        }
        /// <summary>
        /// Overwritten by each FullName read, like _Geslacht.
        /// </summary>
        private string _FullName { get; set; } = "";
        /// <summary>
        /// Builds the salutation used in messages: a first name for young patients or a gendered
        /// word for others, followed by one or two surnames in the order set by LastNameOrderID.
        /// </summary>
        public string Aanspreektitel
        {
            get
            {
                // Compares calendar years only, so the birthday within the year is ignored: a
                // patient born 19 calendar years before the current year counts as young for the
                // whole year. An unset BirthDate (year 1) always counts as adult.
                if (DateTime.Now.Year - BirthDate.Year < 20)
                {
                    // CallingName is preferred over FirstName, and the added trailing space
                    // separates it from the surname appended below.
                    if (!string.IsNullOrWhiteSpace(CallingName))
                    {
                        _Aanspreektitel = CallingName.Trim() + " ";
                    }
                    else if (!string.IsNullOrWhiteSpace(FirstName))
                    {
                        _Aanspreektitel = FirstName.Trim() + " ";
                    }
                    else
                    {
                        _Aanspreektitel = "";
                    }
                }
                else if (GenderId == 2) /* Female */
                {
                    // Gender_Female and Gender_Male already end in a space, so no separator is
                    // added here; with any other GenderId the salutation starts directly with the
                    // surname.
                    _Aanspreektitel = LanguageResourcesBase.Gender_Female;
                }
                else if (GenderId == 1) /* Male */
                {
                    _Aanspreektitel = LanguageResourcesBase.Gender_Male;
                }
                else
                {
                    _Aanspreektitel = "";
                }
                // LastNamePartner starts as "", so this branch is taken unless a caller has
                // assigned null; an empty partner name then passes through PlacePreFixInFront as
                // an empty string.
                if ((LastNamePartner != null))
                {
                    if (LastNameOrderID == 2) // user
                    {
                        _Aanspreektitel = _Aanspreektitel + PlacePreFixInFront(LastNamePartner);
                    }
                    else if (LastNameOrderID == 3) // user-partner
                    {
                        // With LastName "Berg, van den" and LastNamePartner "Jong, de", a female
                        // adult gets "mevrouw de Jong-van den Berg"; order 4 below swaps the two
                        // sides.
                        _Aanspreektitel = _Aanspreektitel + PlacePreFixInFront(LastNamePartner) + "-" + PlacePreFixInFront(LastName);
                    }
                    else if (LastNameOrderID == 4) // partner-user
                    {
                        _Aanspreektitel = _Aanspreektitel + PlacePreFixInFront(LastName) + "-" + PlacePreFixInFront(LastNamePartner);
                    }
                    else
                    {
                        _Aanspreektitel = _Aanspreektitel + PlacePreFixInFront(LastName); // user partner = default
                    }
                }
                else
                {
                    // Taken only when LastNamePartner is null, and then it matches the default
                    // order above.
                    _Aanspreektitel = _Aanspreektitel + PlacePreFixInFront(LastName);
                }
                return _Aanspreektitel;
            }
        }
        /// <summary>
        /// Overwritten on every Aanspreektitel read, like the other private backing properties.
        /// </summary>
        private string _Aanspreektitel { get; set; } = "";

        /// <summary>
        /// Turns a surname stored as "name, prefix" into "prefix name" by moving the part after the
        /// first comma to the front. A name without a comma is only trimmed, and null gives the
        /// literal "N.V.T.".
        /// </summary>
        private string PlacePreFixInFront(string strToDo)
        {
            int intPos; string strResult;
            
            strResult = "N.V.T.";

            // Returns before Trim so that a null argument cannot cause a NullReferenceException.
            if (strToDo == null) { return strResult; }                  // geen wijziging
            strResult = strToDo.Trim();                                 // verwijder spaties vooraan en achteraan

            if (strResult == null) { strResult = "N.V.T."; return strResult; }
            if (strResult.Contains(","))
            {
                // IndexOf finds the first comma, so in "A, b, c" everything after it, "b, c", is
                // moved to the front, giving "b, c A".
                intPos = strResult.IndexOf(",");
                // The part before the comma is not trimmed, but the Trim above has
                // already removed surrounding spaces, and the split leaves none before the comma
                // in the usual "Berg, van den" form.
                strResult =
                    strResult[(intPos + 1)..].Trim() + " "
                    + strResult.Substring(0, intPos);
            }

            // For "Berg, van den" the slice after the comma is " van den", trimmed to "van den",
            // then a space and "Berg" are appended, giving "van den Berg".
            return strResult;
        }
    }
    /// <summary>
    /// Wrapper that holds a list of patients as one object.
    /// </summary>
    public class Patienten
    {
        /// <summary>
        /// Has no initializer, so it is null until a list is assigned; code that adds to it
        /// directly must create the list first.
        /// </summary>
        public List<Patient> Patients { get; set; }
    }
}
