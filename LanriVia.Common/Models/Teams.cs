namespace LanriVia.Common.Models
{
    /// <summary>
    /// Local row for one group of one user. IdPrimay is the user name and the group name joined.
    /// </summary>
    public class Teams
    {
        [SQLite.PrimaryKey]
        public string IdPrimay { get; set; }
        public long Id { get; set; }
        public string UserValue { get; set; }
        public string Name { get; set; }
        public bool IsEnable { get; set; }
    }
}
