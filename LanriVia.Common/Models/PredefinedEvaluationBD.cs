/*
 * A SQLite row for one predefined evaluation, holding the ids chosen for it side by side with
 * their display texts.
 */
namespace LanriVia.Common.Models
{
    /// <summary>
    /// Local row for a predefined evaluation added offline, kept until it is sent to the server.
    /// </summary>
    public class PredefinedEvaluationBD
    {
        /// <summary>
        /// Id is the table's primary key, so two rows cannot share it.
        /// </summary>
        [SQLite.PrimaryKey]
        public long Id { get; set; }
        public long AssessmentId { get; set; }
        public long TrailId { get; set; }
        public long CropId { get; set; }
        public string NameCrop { get; set; }
        public long OrganismId { get; set; }
        public long OrganisCode { get; set; }
        public long Organism_type { get; set; }
        public long EvalMethodId { get; set; }
        public long RatinTypeId { get; set; }
        public long PartRatedId { get; set; }
        public long PartRatedCodeId { get; set; }
        public long PhotoTypeId { get; set; }
        public long SampleSize { get; set; }
        public long SubsampleNumber { get; set; }
        public string Organism { get; set; }
        public string RatingType { get; set; }
        public string Class { get; set; }
        public string Meethod { get; set; }
        public string Rated { get; set; }
        public string PhotoType { get; set; }
        public string Size { get; set; }
        public string Entrytext { get; set; }
        public string GsFrom { get; set; }
        public string GsTo { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// DisplayData is computed on each read from the text fields and is never set directly.
        /// </summary>
        public string DisplayData
        {
            get
            {
                // Size joins Organism with no separator and the rest are split by "/", e.g.
                // Organism "A", Size "5", RatingType "R", Meethod "M", Class "C", Rated "P" give
                // "A5/R/M/C/P"; a null text adds nothing.
                return Organism + Size + "/" + RatingType + "/" + Meethod + "/" + Class + "/" + Rated;
            }
        }
    }
}
