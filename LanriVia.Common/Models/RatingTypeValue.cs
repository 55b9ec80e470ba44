namespace LanriVia.Common.Models
{
    /// <summary>
    /// Element of the rating type catalogue: the data of RatingType.
    /// </summary>
    public class RatingTypeValue : RatingType
    {
    }
}
