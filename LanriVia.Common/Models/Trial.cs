/*
 * Besides its header data, a trial carries its plots and organism codes; the camera and the
 * analysis table read the plots from here.
 */
using Newtonsoft.Json;
using System;

namespace LanriVia.Common.Models
{
    /// <summary>
    /// Server JSON form of a trial. TrialBD is its row form.
    /// </summary>
    public class Trial
    {
        /// <summary>
        /// Id goes into the sample keys and image names, e.g. "IMG_3_7_..." for trial 3 and
        /// assessment 7.
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("year")]
        public long Year { get; set; }
        [JsonProperty("use")]
        public string Use { get; set; }
        [JsonProperty("use_chat")]
        public string UseChat { get; set; }
        [JsonProperty("owner_group_id")]
        public long Owner_group_id { get; set; }
        [JsonProperty("crops")]
        public string[] Crops { get; set; }
        [JsonProperty("organisms")]
        public string[] Organisms { get; set; }
        [JsonProperty("string_crops")]
        public string StringCrops { get; set; }
        [JsonProperty("string_organisms")]
        public string StringOrganisms { get; set; }
        [JsonProperty("num_assessments")]
        public long NumAssessments { get; set; }
        [JsonProperty("num_images")]
        public long NumImages { get; set; }
        [JsonProperty("num_plots")]
        public long NumPlots { get; set; }
        /// <summary>
        /// A non-nullable DateTime: a missing key leaves DateTime.MinValue, and a JSON null makes
        /// Newtonsoft.Json throw on reading.
        /// </summary>
        [JsonProperty("latest_assessment_date")]
        public DateTime Latest_assessment_date { get; set; }
        [JsonProperty("organism_codes")]
        public OrganismCodes[] Organism_codes { get; set; }
        /// <summary>
        /// Plots may be null; GetAllGridPlotTrain then leaves the table empty.
        /// </summary>
        [JsonProperty("plots")]
        public Plot[] Plots { get; set; }
    }
}
