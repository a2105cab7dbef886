namespace QuasaLia.WADAL.Common
{
    /// <summary>Locations; the back page only creates this data access object and reads none.</summary>
    public class Location
    {
    }
}
