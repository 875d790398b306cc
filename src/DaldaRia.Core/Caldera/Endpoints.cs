namespace DaldaRia.Core.Caldera;

/// <summary>Pagine di CALDERA, relative a base_url. Le griglie ricevono il filtro
/// in coda al percorso.</summary>
public static class Endpoints
{
    /// <summary>
    /// Paths have no leading slash because they are joined to base_url.
    /// </summary>
    public const string Upload = "Pages/Upload.aspx";
    public const string Response = "Pages/Response.aspx";

    /// <summary>
    /// Each grid path ends in "filter=", so the caller appends the filter value directly. These are
    /// compile-time constants, e.g. Book is "Grid/Book.ashx?filter=".
    /// </summary>
    public const string Book = CalderaApi.Grid + "/Book.ashx?filter=";
    public const string Matches = CalderaApi.Grid + "/Matches.ashx?filter=";
    public const string GasDays = CalderaApi.Grid + "/GasDays.ashx?filter=";
    public const string Products = CalderaApi.Grid + "/Products.ashx?filter=";
    public const string WarrantyVectors = CalderaApi.Grid + "/WarrantyVectors.ashx?filter=";
    public const string OpenOrders = CalderaApi.Grid + "/OpenOrders.ashx?filter=";
    public const string Activity = CalderaApi.Grid + "/Activity.ashx?filter=";
    public const string Guarantee = CalderaApi.Grid + "/Guarantee.ashx?filter=";
    public const string Messages = CalderaApi.Grid + "/Messages.ashx?filter=";
    public const string AuthRows = CalderaApi.Grid + "/AuthRows.ashx?filter=";
}

public static partial class CalderaApi
{
    public const string Settings = "Pages/Settings.aspx";
    public const string OtherCardSelect = "Pages/OtherCardSelect.aspx";
    /// <summary>
    /// Endpoints builds its grid paths from this constant, so changing it moves all of them.
    /// </summary>
    public const string Grid = "Grid";
    public const string UserAgent = "DaldaRia-CalderaAgent/1.0";
}
