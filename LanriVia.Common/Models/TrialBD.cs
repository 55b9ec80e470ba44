using System;

namespace LanriVia.Common.Models
{
    /// <summary>
    /// SQLite-net row form of Trial. Crops and Organisms are joined with ',', Plots and
    /// Organism_codes are JSON text.
    /// </summary>
    public class TrialBD
    {
        [SQLite.PrimaryKey]
        public long Id { get; set; }
        public string Code { get; set; }
        public string Title { get; set; }
        public long Year { get; set; }
        public string Use { get; set; }
        public long Owner_group_id { get; set; }
        public string Crops { get; set; }
        public string Organisms { get; set; }
        public string StringCrops { get; set; }
        public string StringOrganisms { get; set; }
        public long NumAssessments { get; set; }
        public long NumImages { get; set; }
        public long NumPlots { get; set; }
        public DateTime Latest_assessment_date { get; set; }
        public string Organism_codes { get; set; }
        public string Plots { get; set; }
    }
}
