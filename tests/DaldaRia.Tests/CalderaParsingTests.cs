/*
 * Unit tests of the text parsers: Italian numbers, XML server responses, upload result pages and
 * the login page's user and operator list. Each feeds a literal string and compares the result
 * with a value or record, so no network or files are involved.
 */
using DaldaRia.Core.Caldera;

namespace DaldaRia.Tests;

public class CalderaParsingTests
{
    // ---- ItNumber ----

    [Theory]
    [InlineData("1.234,5", 1234.5)]  // thousands dot, decimal comma
    [InlineData(" 25,75 ", 25.75)]
    [InlineData("-0,5", -0.5)]
    [InlineData("7", 7.0)]
    [InlineData("25.5", 25.5)]      // no comma: the dot is the decimal point
    [InlineData("&nbsp;", null)]    // empty grid cell
    [InlineData("", null)]
    [InlineData(null, null)]
    [InlineData("n.d.", null)]
    public void ItNumber_parses_italian_numbers_and_empty_cells(string? text, double? expected)
    {
        // InlineData cannot hold decimals, so the expected value is a double cast to decimal?;
        // values such as 1234.5 and -0.5 are exact in both types.
        Assert.Equal((decimal?)expected, ItNumber.Parse(text));
    }

    [Theory]
    [InlineData(1234.5, "1234,5")]
    [InlineData(30.0, "30")]
    [InlineData(0.125, "0,125")]
    public void ItNumber_formats_with_comma_and_no_trailing_zeros(double value, string text)
    {
        // Format writes 30 with no decimal part; parsing each text back must give the original
        // value, so the two methods round-trip.
        Assert.Equal(text, ItNumber.Format((decimal)value));
        Assert.Equal((decimal)value, ItNumber.Parse(text));
    }

    // ---- CalderaApi.ParseResponse ----

    [Theory]
    [InlineData("<Response ResponseMessageStatus=\"0\" RefId=\"123\"><Reason>OK</Reason><ReasonText>\n Offerta &amp; accettata \n</ReasonText></Response>",
        "0", "123", "OK", "Offerta & accettata", true)]
    [InlineData("<Response ResponseMessageStatus=\"1\" RefId=\"77\"><Reason>X</Reason><Error Code=\"ORD088_WASH_TRADE\" Description=\"Wash &amp; trade\" /></Response>",
        "1", "77", "ORD088_WASH_TRADE", "Wash & trade", false)]
    public void ParseResponse_reads_status_reference_and_reason(string xml, string status, string refId,
        string reason, string text, bool accepted)
    {
        var r = CalderaApi.ParseResponse(xml);
        // ReasonText comes back trimmed and with entities decoded; in the error case the Error
        // element's Code and Description take the place of the reason and its text.
        Assert.Equal(new CalderaResponse(status, refId, reason, text), r);
        // Status 0 counts as accepted; status 1 does not.
        Assert.Equal(accepted, r.Accepted);
    }

    // ---- CalderaApi.ParseUploadResponse ----

    [Theory]
    [InlineData("<label>Esito upload : positivo </label><input name=\"IdMessage\" type=\"hidden\" value=\"4567\" />",
        "4567", true, "positivo")]
    [InlineData("<html><body>sessione scaduta</body></html>", "", false, "")] // no outcome: not confirmed
    public void ParseUploadResponse_reads_outcome_and_message_id(string html, string id, bool confirmed, string outcome)
    {
        // The file name passes through unchanged, a page without IdMessage gives an empty id and
        // no confirmation, and the outcome is trimmed to positivo.
        Assert.Equal(new UploadResult("o.p7m", id, confirmed, outcome, false),
            CalderaApi.ParseUploadResponse(html, "o.p7m"));
    }

    [Fact]
    public void ParseUploadResponse_throws_on_a_negative_outcome()
    {
        var ex = Assert.Throws<CalderaException>(() => CalderaApi.ParseUploadResponse(
            "<label>Esito upload : negativo - firma non valida</label>", "o.p7m"));
        // The exception message keeps the reason written after negativo.
        Assert.Contains("firma non valida", ex.Message);
    }

    // ---- CalderaSession.ParseLogin ----

    const string Options =
        "<option value='OP1'>ACME S.p.A.</option>" +
        "<option value='OP2'{0}>Beta &amp; C </option>" +
        "<option value='OP1'>ACME again</option>";

    [Theory]
    [InlineData("selected=\"selected\"", "OP2")]
    [InlineData("", null)]
    public void ParseLogin_reads_user_operators_and_selection(string selected, string? current)
    {
        // The user name is trimmed and decoded; the repeated OP1 option is dropped and the first
        // name kept, and the trailing space of Beta & C is trimmed.
        var info = CalderaSession.ParseLogin(
            "<span class=\"userContent\"> Mario &amp; Rossi </span><select>" + string.Format(Options, selected) + "</select>");
        Assert.Equal("Mario & Rossi", info.User);
        Assert.Equal([new Operator("ACME S.p.A.", "OP1"), new Operator("Beta & C", "OP2")], info.Operators);
        // An operator counts as selected only through the selected attribute; without it there is
        // no current operator.
        Assert.Equal(current, info.SelectedOperator);
    }

    [Theory]
    [InlineData("<html>login</html>")]
    [InlineData("<span class=\"userContent\">  </span>")]
    public void ParseLogin_throws_when_nobody_is_signed_in(string html)
    {
        // A page with no userContent span, or one holding only blanks, throws instead of returning
        // an empty user.
        Assert.Throws<CalderaException>(() => CalderaSession.ParseLogin(html));
    }
}
