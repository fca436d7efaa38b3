/*
 * Holds one appointment row with its operator, room and profession details, and builds display
 * text from them in read-only properties that are computed again on each read. The date's culture
 * follows the global invoice language id rather than the thread culture. Afspraaktekst and
 * GemaakteAfspraken both pass the raw free text through GetAfspraaktekst, and GemaakteAfspraken
 * then splits the result into lines cut to 50 characters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text;
using System.Windows.Controls;

namespace SelviNo.Data
{
    public class Appointment
    {
        public int AppointmentId { get; set; }
        public int AppointmentPatientId { get; set; }
        public int AppointmentOperatorId { get; set; }
        public int AppointmentOperatorOperatorId { get; set; }
        public int AppointmentAssistentId { get; set; }
        public int AppointmentRoomId { get; set; }
        public int AppointmentCategory { get; set; }
        /// <summary>
        /// Bit set of AppointmentService.AppointmentFlags values; for example 66 is In (2) plus
        /// EMailSent (64).
        /// </summary>
        public int AppointmentProperties { get; set; }
        public DateTime AppointmentDate { get; set; }
        public int AppointmentLength { get; set; }
        public string AppointmentFreeText { get; set; } = "";
        public DateTime AppointmentLastDateChanged { get; set; }
        public string OperatorInitials { get; set; } = "";
        public string OperatorPrefix { get; set; } = "";
        public string OperatorLastName { get; set; } = "";
        public string OperatorProfession { get; set; } = "";
        public int OperatorProfession_ID { get; set; }
        public string OperatorPhotoEnfacePathAsString { get; set; } = "";
        public string Room_Description_Dutch { get; set; } = "";
        public string Room_Description_English { get; set; } = "";
        public string Room_Description
        {
            get 
            {
                // The label always starts with " - ": Dutch "Kamer 1" with English "Room 1" gives
                // " - Room 1 - Kamer 1", only the Dutch text gives " - Kamer 1", only the English
                // text gives " - Room 1 - ", and both blank give " - ".
                if (!string.IsNullOrWhiteSpace(Room_Description_Dutch.Trim() + Room_Description_English.Trim()))
                {
                    if (Room_Description_English.Trim() != "")
                    {
                        return " - " + Room_Description_English.Trim() + " - " + Room_Description_Dutch.Trim();
                    }
                    else
                    {
                        return " - " + Room_Description_Dutch.Trim();
                    }
                }
                else
                {
                    return " - ";
                }
            }
        }
        public string Behandelaar
        {
            get
            {
                // Initials and prefix each get a trailing space only when non-empty, while the
                // last name, ", " and the profession are always added, so a row with all four
                // fields empty yields ", ".
                StringBuilder builder = new();

                if (!string.IsNullOrEmpty(OperatorInitials))
                {
                    builder.Append(OperatorInitials);
                    builder.Append(' ');
                }

                if (!string.IsNullOrEmpty(OperatorPrefix))
                {
                    builder.Append(OperatorPrefix);
                    builder.Append(' ');
                }

                builder.Append(OperatorLastName);
                builder.Append(", ");
                builder.Append(OperatorProfession);

                return builder.ToString();
            }
        }
        public string BehandelDatum
        {
            get
            {
                DateTime timestamp = AppointmentDate;
                // The current culture is only a starting value; every branch below replaces it.
                CultureInfo ci = CultureInfo.CurrentCulture;

                // Dutch, neutral and any unknown id give Dutch; English gives British and 1
                // (SUBLANG_ENGLISH_US) US English.
                if (LanguageResourcesBase.Invoice_Language_ID == LanguageResourcesBase.LANG_DUTCH || LanguageResourcesBase.Invoice_Language_ID == LanguageResourcesBase.LANG_NEUTRAL)
                {
                    ci = new CultureInfo("nl-NL");
                }
                else if (LanguageResourcesBase.Invoice_Language_ID == LanguageResourcesBase.LANG_ENGLISH)
                {
                    ci = new CultureInfo("en-GB");
                }
                else if (LanguageResourcesBase.Invoice_Language_ID == LanguageResourcesBase.SUBLANG_ENGLISH_US)
                {
                    ci = new CultureInfo("en-US");
                }
                else
                {
                    ci = new CultureInfo("nl-NL");
                }
                // The culture is only used for this text; the thread culture is left as it is.
                return timestamp.ToString("D", ci);
            }
        }
        public string BehandelTijd
        {
            get
            {
                DateTime timestamp = AppointmentDate;
                // The pattern is fixed 24-hour time, so five past two in the afternoon shows as
                // 14:05 whatever the culture.
                CultureInfo ci = new(CultureInfo.CurrentCulture.Name);

                return timestamp.ToString("HH:mm", ci);
            }
        }
        public List<string> GemaakteAfspraken
        {
            get
            {
                string strToDo = AppointmentFreeText;

                strToDo = GetAfspraaktekst(strToDo);

                // Splitting on Environment.NewLine means only a full \r\n breaks a line on
                // Windows; empty text gives a list holding one empty string.
                List<string> actions = new(strToDo.Split(Environment.NewLine));

                for (int i = 0; i < actions.Count; i++)
                {
                    // A line longer than 50 characters keeps its first 50 and gets "...", so it
                    // grows to 53; a line of exactly 50 stays whole.
                    if (actions[i].Length > 50)
                    {
                        actions[i] = actions[i][..50] + "...";
                    }
                }

                return actions;
            }
        }
        public string Afspraaktekst
        {
            get
            {
                string strToDo = AppointmentFreeText;

                strToDo = GetAfspraaktekst(strToDo);

                return strToDo;
            }
        }

        private string GetAfspraaktekst(string strToDo)
        {
            strToDo = strToDo.Trim();
            // Keeps only the text after the last ¶: "Note¶Bring X-ray" becomes "Bring X-ray", a
            // trailing ¶ leaves an empty string, and a ¶ at index 0 is not acted on because the
            // test is greater than zero.
            int intPosition = strToDo.LastIndexOf("¶");
            if (intPosition > 0)
            {
                strToDo = (strToDo.Length > intPosition) ? strToDo[++intPosition..] : "";
            }
            // The search runs on a lowered copy, so "E-Mail" matches too; the cut also drops the
            // character before the match, so "Check teeth e-mail sent" (match at 12) becomes
            // "Check teeth".
            intPosition = strToDo.ToLower().IndexOf("e-mail");
            if (intPosition > 0)
            {
                strToDo = strToDo[..(intPosition - 1)];
            }
            return strToDo;
        }

        public string Error { get; set; } = "";
    }
}
