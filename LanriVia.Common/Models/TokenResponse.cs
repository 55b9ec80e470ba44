namespace LanriVia.Common.Models
{
    /// <summary>
    /// The login answer: the user with the groups that the Teams table mirrors.
    /// </summary>
    public class TokenResponse : User
    {
    }
}
