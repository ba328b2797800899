/*
 * Holds a catalog of countries, each with an ISO code, a name and a dial code, and uses it to turn
 * phone digits into international form. All is built once, when the type is first used, by
 * splitting the packed Table into rows and fields and sorting them by name. Find, FromLabel,
 * International and IsComplete each scan that list in name order. International and IsComplete
 * clean the digits in the same way, so a number both methods accept prints with the dial code of
 * the country Find resolves.
 */
using System.Globalization;

namespace GalnoRel.Core.Models;

/// <summary>
/// A positional record, so two entries with the same code, name and dial compare equal by value.
/// </summary>
public sealed record Country(string Iso, string Name, int Dial)
{
    /// <summary>
    /// Renders as, for example, "Canada (+1)"; FromLabel matches this exact format, so any change
    /// here changes which strings FromLabel accepts.
    /// </summary>
    public string Label => $"{Name} (+{Dial})";
}

/// <summary>
/// ISO code, name and international dial code for every selectable country.
/// </summary>
public static class CountryCodes
{
    /// <summary>
    /// Must match the Iso of some row in Table: Find's final First would throw
    /// InvalidOperationException if no entry had this code.
    /// </summary>
    public const string DefaultIso = "US";

    /// <summary>The dial code shared by the North American Numbering Plan.</summary>
    private const int NanpDial = 1;
    /// <summary>
    /// Applies only to countries whose dial is NanpDial; IsComplete compares the cleaned digit
    /// count to this.
    /// </summary>
    private const int NanpNationalNumberDigits = 10;

    // iso|name|dial;...
    private const string Table =
        "AF|Afghanistan|93;AL|Albania|355;DZ|Algeria|213;AS|American Samoa|1;AD|Andorra|376;" +
        "AO|Angola|244;AI|Anguilla|1;AG|Antigua and Barbuda|1;AR|Argentina|54;AM|Armenia|374;" +
        "AW|Aruba|297;AU|Australia|61;AT|Austria|43;AZ|Azerbaijan|994;BS|Bahamas|1;BH|Bahrain|973;" +
        "BD|Bangladesh|880;BB|Barbados|1;BY|Belarus|375;BE|Belgium|32;BZ|Belize|501;BJ|Benin|229;" +
        "BM|Bermuda|1;BT|Bhutan|975;BO|Bolivia|591;BA|Bosnia and Herzegovina|387;BW|Botswana|267;" +
        "BR|Brazil|55;VG|British Virgin Islands|1;BN|Brunei|673;BG|Bulgaria|359;" +
        "BF|Burkina Faso|226;BI|Burundi|257;KH|Cambodia|855;CM|Cameroon|237;CA|Canada|1;" +
        "CV|Cape Verde|238;KY|Cayman Islands|1;CF|Central African Republic|236;TD|Chad|235;" +
        "CL|Chile|56;CN|China|86;CO|Colombia|57;KM|Comoros|269;CG|Congo|242;" +
        "CD|Congo (DRC)|243;CK|Cook Islands|682;CR|Costa Rica|506;CI|Côte d'Ivoire|225;" +
        "HR|Croatia|385;CU|Cuba|53;CW|Curaçao|599;CY|Cyprus|357;CZ|Czechia|420;" +
        "DK|Denmark|45;DJ|Djibouti|253;DM|Dominica|1;DO|Dominican Republic|1;EC|Ecuador|593;" +
        "EG|Egypt|20;SV|El Salvador|503;GQ|Equatorial Guinea|240;ER|Eritrea|291;EE|Estonia|372;" +
        "SZ|Eswatini|268;ET|Ethiopia|251;FO|Faroe Islands|298;FJ|Fiji|679;FI|Finland|358;" +
        "FR|France|33;GF|French Guiana|594;PF|French Polynesia|689;GA|Gabon|241;GM|Gambia|220;" +
        "GE|Georgia|995;DE|Germany|49;GH|Ghana|233;GI|Gibraltar|350;GR|Greece|30;GL|Greenland|299;" +
        "GD|Grenada|1;GP|Guadeloupe|590;GU|Guam|1;GT|Guatemala|502;GG|Guernsey|44;GN|Guinea|224;" +
        "GW|Guinea-Bissau|245;GY|Guyana|592;HT|Haiti|509;HN|Honduras|504;HK|Hong Kong|852;" +
        "HU|Hungary|36;IS|Iceland|354;IN|India|91;ID|Indonesia|62;IR|Iran|98;IQ|Iraq|964;" +
        "IE|Ireland|353;IM|Isle of Man|44;IL|Israel|972;IT|Italy|39;JM|Jamaica|1;JP|Japan|81;" +
        "JE|Jersey|44;JO|Jordan|962;KZ|Kazakhstan|7;KE|Kenya|254;KI|Kiribati|686;" +
        "XK|Kosovo|383;KW|Kuwait|965;KG|Kyrgyzstan|996;LA|Laos|856;LV|Latvia|371;" +
        "LB|Lebanon|961;LS|Lesotho|266;LR|Liberia|231;LY|Libya|218;LI|Liechtenstein|423;" +
        "LT|Lithuania|370;LU|Luxembourg|352;MO|Macao|853;MG|Madagascar|261;MW|Malawi|265;" +
        "MY|Malaysia|60;MV|Maldives|960;ML|Mali|223;MT|Malta|356;MH|Marshall Islands|692;" +
        "MQ|Martinique|596;MR|Mauritania|222;MU|Mauritius|230;MX|Mexico|52;FM|Micronesia|691;" +
        "MD|Moldova|373;MC|Monaco|377;MN|Mongolia|976;ME|Montenegro|382;MS|Montserrat|1;" +
        "MA|Morocco|212;MZ|Mozambique|258;MM|Myanmar|95;NA|Namibia|264;NR|Nauru|674;" +
        "NP|Nepal|977;NL|Netherlands|31;NC|New Caledonia|687;NZ|New Zealand|64;NI|Nicaragua|505;" +
        "NE|Niger|227;NG|Nigeria|234;NU|Niue|683;KP|North Korea|850;MK|North Macedonia|389;" +
        "MP|Northern Mariana Islands|1;NO|Norway|47;OM|Oman|968;PK|Pakistan|92;PW|Palau|680;" +
        "PS|Palestine|970;PA|Panama|507;PG|Papua New Guinea|675;PY|Paraguay|595;PE|Peru|51;" +
        "PH|Philippines|63;PL|Poland|48;PT|Portugal|351;PR|Puerto Rico|1;QA|Qatar|974;" +
        "RE|Réunion|262;RO|Romania|40;RU|Russia|7;RW|Rwanda|250;KN|Saint Kitts and Nevis|1;" +
        "LC|Saint Lucia|1;VC|Saint Vincent and the Grenadines|1;WS|Samoa|685;SM|San Marino|378;" +
        "ST|São Tomé and Príncipe|239;SA|Saudi Arabia|966;SN|Senegal|221;RS|Serbia|381;" +
        "SC|Seychelles|248;SL|Sierra Leone|232;SG|Singapore|65;SX|Sint Maarten|1;SK|Slovakia|421;" +
        "SI|Slovenia|386;SB|Solomon Islands|677;SO|Somalia|252;ZA|South Africa|27;" +
        "KR|South Korea|82;SS|South Sudan|211;ES|Spain|34;LK|Sri Lanka|94;SD|Sudan|249;" +
        "SR|Suriname|597;SE|Sweden|46;CH|Switzerland|41;SY|Syria|963;TW|Taiwan|886;" +
        "TJ|Tajikistan|992;TZ|Tanzania|255;TH|Thailand|66;TL|Timor-Leste|670;TG|Togo|228;" +
        "TO|Tonga|676;TT|Trinidad and Tobago|1;TN|Tunisia|216;TR|Türkiye|90;TM|Turkmenistan|993;" +
        "TC|Turks and Caicos Islands|1;TV|Tuvalu|688;UG|Uganda|256;UA|Ukraine|380;" +
        "AE|United Arab Emirates|971;GB|United Kingdom|44;US|United States|1;UY|Uruguay|598;" +
        "UZ|Uzbekistan|998;VU|Vanuatu|678;VA|Vatican City|39;VE|Venezuela|58;VN|Vietnam|84;" +
        "VI|U.S. Virgin Islands|1;YE|Yemen|967;ZM|Zambia|260;ZW|Zimbabwe|263";

    /// <param name="iso">Empty, unknown or whitespace falls back to
    /// <see cref="DefaultIso"/>.</param>
    public static Country Find(string? iso)
    {
        // A null becomes empty, and neither empty nor whitespace matches any code, so both reach
        // the fallback below.
        var wanted = (iso ?? "").Trim();
        // The match ignores case, so " gb " trimmed to "gb" finds United Kingdom; an unknown code
        // such as "ZZ" returns the United States entry instead.
        return All.FirstOrDefault(c => c.Iso.Equals(wanted, StringComparison.OrdinalIgnoreCase))
               ?? All.First(c => c.Iso == DefaultIso);
    }

    /// <summary>Finds the entry whose <see cref="Country.Label"/> is
    /// <paramref name="label"/>, or null when none matches.</summary>
    public static Country? FromLabel(string? label) =>
        All.FirstOrDefault(c => c.Label.Equals((label ?? "").Trim(),
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The international form of <paramref name="digits"/>, leading zeros
    /// dropped and the dial code of <paramref name="iso"/> prepended — an
    /// empty string when there are no digits.
    /// </summary>
    public static string International(string? iso, string? digits)
    {
        // Drops every character that is not an ASCII digit, then the leading zeros: "0123-456"
        // becomes "123456".
        var national = new string((digits ?? "").Where(char.IsAsciiDigit).ToArray()).TrimStart('0');
        // With iso "GB" the example gives "+44123456"; input such as "000" or "()" leaves no
        // digits and returns "" rather than a bare "+44".
        return national.Length == 0 ? "" : $"+{Find(iso).Dial}{national}";
    }

    /// <summary>
    /// Whether <paramref name="digits"/> is acceptable for <paramref name="iso"/>
    /// — always yes when empty, since the phone is optional. A NANP number
    /// needs all ten digits; any other one is accepted as it is.
    /// </summary>
    public static bool IsComplete(string? iso, string? digits)
    {
        // Cleans the digits exactly as International does, so this check judges the same digits
        // that International would print.
        var national = new string((digits ?? "").Where(char.IsAsciiDigit).ToArray()).TrimStart('0');
        // Empty digits pass, and any dial other than 1 passes whatever its length. For "US",
        // "(555) 010-0199" cleans to ten digits and passes, while "555 0100" has seven and fails.
        // "1 555 010 0199" has eleven and fails too, because only leading zeros are trimmed, not a
        // leading 1. An unknown iso resolves to the US entry through Find, so it also gets the
        // ten-digit rule.
        return national.Length == 0 || Find(iso).Dial != NanpDial
            || national.Length == NanpNationalNumberDigits;
    }

    /// <summary>
    /// Every country, ordered by name.
    /// </summary>
    public static readonly IReadOnlyList<Country> All =
        // Sorted below with an ordinal, case-insensitive comparison.
        Table
        .Split(';')
        .Select(row => row.Split('|'))
        .Select(f => new Country(f[0], f[1], int.Parse(f[2], CultureInfo.InvariantCulture)))
        .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();
}
