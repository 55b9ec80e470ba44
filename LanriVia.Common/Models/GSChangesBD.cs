/*
 * Stores the Gs_from and Gs_to values and a Type for one assessment, crop and organism.
 */
using System;

namespace LanriVia.Common.Models
{
    public class GSChangesBD
    {
        /// <summary>
        /// Derived from the three ids, for example "5-12-3", and the empty setter discards any
        /// write.
        /// </summary>
        public string Id { get { return AssessmentId.ToString()+"-"+CropId.ToString()+"-"+OrganismId.ToString(); } set { } }
        public long CropId { get; set; }
        public long OrganismId { get; set; }
        public long AssessmentId { get; set; }
        public string Type { get; set; }
        public string Gs_from { get; set; }
        public string Gs_to { get; set; }
    }
}
