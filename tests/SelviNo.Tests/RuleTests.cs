using System.Globalization;
using System.Text;
using SelviNo.Data;
using Xunit;

namespace SelviNo.Tests;

/// <summary>The rules under the kiosk's texts, without a database.</summary>
public sealed class RuleTests : IDisposable
{
    /// <summary>
    /// The language id is static; setting it back to 0 keeps its culture and texts out of later
    /// tests.
    /// </summary>
    public void Dispose() => LanguageResourcesBase.Invoice_Language_ID = 0;

    /// <summary>
    /// A non-blank English name comes first, then the Dutch. With no English name the trimmed Dutch
    /// stands alone, and if both are blank only " - " remains.
    /// </summary>
    [Theory]
    [InlineData(" Kamer 1 ", " ", " - Kamer 1")]
    [InlineData("", "Room 1", " - Room 1 - ")]
    [InlineData(" ", "", " - ")]
    public void RoomDescription_EnglishFirst_DutchAlone_OrDash(string dutch, string english, string expected) =>
        Assert.Equal(expected, new Appointment { Room_Description_Dutch = dutch, Room_Description_English = english }.Room_Description);

    [Theory]
    [InlineData("", "", "Dijk", "Tandarts", "Dijk, Tandarts")]
    [InlineData("", "", "", "", ", ")]
    public void Behandelaar_SkipsEmptyInitialsAndPrefix(string initials, string prefix, string lastName, string profession, string expected) =>
        Assert.Equal(expected, new Appointment { OperatorInitials = initials, OperatorPrefix = prefix, OperatorLastName = lastName, OperatorProfession = profession }.Behandelaar);

    /// <summary>
    /// The text after the last pilcrow is kept unless the pilcrow comes first. The text is cut
    /// before "e-mail" in either case unless it opens the text, then trimmed.
    /// </summary>
    [Theory]
    [InlineData("  Controle  ", "Controle")]
    [InlineData("Oud¶Nieuw", "Nieuw")]
    [InlineData("Oud¶", "")]
    [InlineData("¶Alles", "¶Alles")]
    [InlineData("Bel via E-mail terug", "Bel via")]
    [InlineData("e-mail eerst", "e-mail eerst")]
    [InlineData("Oud¶Bel e-mail x", "Bel")]
    public void Afspraaktekst_AfterLastPilcrow_BeforeEmail(string freeText, string expected) =>
        Assert.Equal(expected, new Appointment { AppointmentFreeText = freeText }.Afspraaktekst);

    [Fact]
    public void GemaakteAfspraken_OneItemPerLine_CutPast50()
    {
        // "b51" is cut to 50 characters plus "..."; exactly 50 is kept whole.
        string nl = Environment.NewLine, a50 = new('a', 50), b51 = new('b', 51);
        var items = new Appointment { AppointmentFreeText = "kort" + nl + a50 + nl + b51 }.GemaakteAfspraken;
        Assert.Equal(["kort", a50, new string('b', 50) + "..."], items);
    }

    /// <summary>
    /// Ids 19, 0 and the unknown 12 all give Dutch; 9 gives en-GB here.
    /// </summary>
    [Theory]
    [InlineData(19, "nl-NL")]
    [InlineData(0, "nl-NL")]
    [InlineData(9, "en-GB")]
    [InlineData(1, "en-US")]
    [InlineData(12, "nl-NL")]
    public void BehandelDatum_LongDateInTheLanguagesCulture(int languageId, string culture)
    {
        LanguageResourcesBase.Invoice_Language_ID = languageId;
        var date = new DateTime(1985, 3, 7, 9, 30, 0);
        Assert.Equal(date.ToString("D", new CultureInfo(culture)), new Appointment { AppointmentDate = date }.BehandelDatum);
    }

    /// <summary>
    /// Id 12 keeps the nl-NL culture but gets the English text, and id 9 sets en-US even though
    /// dates for 9 use en-GB.
    /// </summary>
    [Theory]
    [InlineData(19, "nl-NL", "Er is geen geldige patiënt gevonden")]
    [InlineData(0, "nl-NL", "Er is geen geldige patiënt gevonden")]
    [InlineData(9, "en-US", "No valid patient found")]
    [InlineData(12, "nl-NL", "No valid patient found")]
    public void LanguageSwitch_SetsCultureAndTexts(int languageId, string culture, string text)
    {
        LanguageResourcesBase.Invoice_Language_ID = languageId;
        Assert.Equal((languageId, culture, text),
            (LanguageResourcesBase.Invoice_Language_ID, CultureInfo.CurrentCulture.Name, LanguageResourcesBase.Appointments_HasBeenChecked_NoValidPatient));
    }

    /// <summary>
    /// A birth on 31 December makes the person one year younger than the year difference for most
    /// of the year. So the 20-year row only gets a title if age is taken from the year alone.
    /// </summary>
    [Theory]
    [InlineData(10, "Anna", "Anne", 2, 0, 0, "Anna Jansen")]
    [InlineData(10, " ", "Anne", 2, 0, 0, "Anne Jansen")]
    [InlineData(10, "", "", 2, 0, 0, "Jansen")]
    [InlineData(20, "Anna", "", 2, 0, 0, "mevrouw Jansen")]
    [InlineData(40, "", "", 1, 0, 9, "sir Jansen")]
    [InlineData(40, "", "", 0, 0, 0, "Jansen")]
    [InlineData(40, "", "", 2, 2, 0, "mevrouw van den Berg")]
    [InlineData(40, "", "", 2, 3, 0, "mevrouw van den Berg-Jansen")]
    [InlineData(40, "", "", 2, 4, 19, "mevrouw Jansen-van den Berg")]
    public void Aanspreektitel_NameWhenUnder20ByYear_ElseTitle_ThenSurnamesByOrder(
        int yearsAgo, string calling, string first, int gender, int order, int languageId, string expected)
    {
        LanguageResourcesBase.Invoice_Language_ID = languageId;
        var p = new Patient
        {
            BirthDate = new DateTime(DateTime.Now.Year - yearsAgo, 12, 31), CallingName = calling, FirstName = first,
            GenderId = gender, LastNameOrderID = order, LastName = "Jansen", LastNamePartner = "Berg, van den",
        };
        Assert.Equal(expected, p.Aanspreektitel);
    }

    [Theory]
    [InlineData(19, "15-03-1980")]
    [InlineData(9, "15-03-1980")]
    [InlineData(1, "03/15/1980")]
    [InlineData(12, "15-03-1980")]
    public void Geboortedatum_PerLanguage(int languageId, string expected)
    {
        // Only id 1 gives the month-first form.
        LanguageResourcesBase.Invoice_Language_ID = languageId;
        Assert.Equal(expected, new Patient { BirthDate = new DateTime(1980, 3, 15) }.Geboortedatum);
    }

    [Theory]
    [InlineData(9, "1980-03-15", "15-03-1980")]
    [InlineData(9, null, "(day-month-year)")]
    [InlineData(19, null, "(dag-maand-jaar)")]
    public void BirthDateAsString_AlwaysDutchForm_UnsetGivesHint_KeepsTheCulture(int languageId, string? birth, string expected)
    {
        LanguageResourcesBase.Invoice_Language_ID = languageId;
        // DateTime.MinValue stands for an unset birth date.
        var date = birth == null ? DateTime.MinValue : DateTime.Parse(birth, CultureInfo.InvariantCulture);
        // The culture is read before the property so the assert shows BirthDateAsString leaves it
        // unchanged.
        var culture = CultureInfo.CurrentCulture.Name;
        Assert.Equal((expected, culture), (new Patient { BirthDate = date }.BirthDateAsString, CultureInfo.CurrentCulture.Name));
    }

    [Fact]
    public void PasswordHashed_DecryptsThePartNamedByCharacters2And29()
    {
        const string key = "MadeUpTestKey", secret = "Geheim!42";
        // Key and secret are ASCII, so every high byte XORs to zero and each byte pair decodes
        // back to one character. The trailing "yy" lies past the encoded length.
        var xored = Encoding.Unicode.GetBytes(secret);
        var k = Encoding.Unicode.GetBytes(key);
        for (int i = 0; i < xored.Length; i++) xored[i] ^= k[i % k.Length];
        // Character 2 holds the length + 47; character 29 the 1-based start + 47 (start 31 = index 30).
        string stored = "xx" + (char)(47 + secret.Length) + new string('x', 26) + (char)(47 + 31)
            + Encoding.Unicode.GetString(xored) + "yy";
        Assert.Equal(secret, PatientService.GetPasswordHashed(stored, key));
    }

    /// <summary>
    /// "kort" ends before character 29. In the second value, '~' (126) puts the 1-based start at
    /// 79, past the 30 characters.
    /// </summary>
    [Theory]
    [InlineData("kort")]
    [InlineData("00000000000000000000000000000~")]
    public void PasswordHashed_TooShortOrOutOfRange_GivesEmpty(string stored) =>
        Assert.Equal("", PatientService.GetPasswordHashed(stored, "MadeUpTestKey"));
}
