/*
 * The key is derived from the sample's place in the trial, so a row is found again from trial,
 * assessment, plot, sample and part rated alone.
 */
namespace LanriVia.Common.Models
{
    /// <summary>
    /// Local row for one plot, sample and part rated: its values and its photo.
    /// </summary>
    public class Sample
    {
        /// <summary>
        /// Id joins trial, assessment, plot number, sample number and part rated id with "-", e.g.
        /// 3, 7, 101, 2 and 5 give "3-7-101-2-5"; two samples with the same five values share one
        /// key.
        /// </summary>
        [SQLite.PrimaryKey]
        public string Id { get { return TrialId.ToString() + "-" + AssessmentId.ToString() + "-" + PlotNumber.ToString() + "-" + SampleNumber.ToString() + "-" + PartRatedId.ToString(); } }
        public long TrialId { get; set; }
        public long AssessmentId { get; set; }
        public long PlotId { get; set; }
        public long PlotNumber { get; set; }
        public long SampleNumber { get; set; }
        public long TreatNumber { get; set; }
        public long Block { get; set; }
        public long ColumnNumber { get; set; }
        public int PartRatedId { get; set; }
        public string PartRated { get; set; }
        public int NumSamplePr { get; set; }
        public string Combinations { get; set; }
        /// <summary>
        /// "NoImages.png" here marks a sample without a real picture; the camera and the analysis
        /// skip such rows.
        /// </summary>
        public string ImageLocal { get; set; }
        public string ImageLocalLow { get; set; }
        public string ImageUpload { get; set; }
        public string DegreesImage { get; set; }
        public double Latitud { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }
        public bool forUpload { get; set; }
    }
}
