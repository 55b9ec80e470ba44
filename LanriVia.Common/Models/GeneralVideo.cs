namespace LanriVia.Common.Models
{
    public class GeneralVideo
    {
        /// <summary>
        /// The empty setter lets the table map Id as its key column; the value is always computed.
        /// </summary>
        [SQLite.PrimaryKey]
        public string Id { get { return TrialId.ToString() + "-" + AssessmentId.ToString() + "-" + VideoNumber.ToString(); } set { } }
        public long TrialId { get; set; }
        public long AssessmentId { get; set; }
        public long VideoNumber { get; set; }
        public string ImageLocal { get; set; }
        public string ImageLocalLow { get; set; }
        public string ImageUpload { get; set; }
        public bool forUpload { get; set; }
    }
}
