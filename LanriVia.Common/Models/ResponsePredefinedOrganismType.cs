namespace LanriVia.Common.Models
{
    /// <summary>
    /// The organism types of an indication. The app keeps the answer but reads none of its
    /// members.
    /// </summary>
    public class ResponsePredefinedOrganismType
    {
    }
}
