namespace LanriVia.Common.Models
{
    /// <summary>
    /// Element of the part rated code catalogue: the data of PartRatedCode.
    /// </summary>
    public class PartRatedCodes : PartRatedCode
    {
    }
}
