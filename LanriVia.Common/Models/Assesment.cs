/*
 * Assessment data in two shapes. Assesment is the JSON form, with nested part-rated, crop and
 * sample-type arrays plus local flags and four command slots. AssesmentBD is the SQLite row:
 * wherever Assesment holds an array (PartsRated, SampleTypes, Crops, PartRatesPen), it holds a
 * single string instead. It has no sample_class, ChangePEval, BoolCopy, BoolDel or command
 * members. PartRatePen links one assessment id and one part-rated id to an integer result.
 */
using Newtonsoft.Json;
using System;

namespace LanriVia.Common.Models
{
    public class Assesment
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("ev_number")]
        public string EvNumber { get; set; }
        /// <summary>
        /// EvDate is a non-nullable DateTime, so JSON that lacks ev_date leaves it at
        /// DateTime.MinValue rather than null.
        /// </summary>
        [JsonProperty("ev_date")]
        public DateTime EvDate { get; set; }
        [JsonProperty("use")]

        public string Use { get; set; }
        [JsonProperty("user")]
        public string User { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("comment")]
        public string Comment { get; set; }
        [JsonProperty("trial_id")]
        public long TrialId { get; set; }
        [JsonProperty("num_images")]
        public long NumImages { get; set; }
        [JsonProperty("num_plots_with_images")]
        public long NumPlotsWithImages { get; set; }
        [JsonProperty("num_plots_with_assessments")]
        public long NumPlotsWithAssessments { get; set; }
        [JsonProperty("parts_rated")]
        public PartRated[] PartsRated { get; set; }
        /// <summary>
        /// The property is named Class but is read from the "sample_class" key, and AssesmentBD has
        /// no column for it.
        /// </summary>
        [JsonProperty("sample_class")]
        public string[] Class { get; set; }

        [JsonProperty("sample_types")]
        public string[] SampleTypes { get; set; }

        [JsonProperty("crops")]
        public Crop[] Crops { get; set; }


        /// <summary>
        /// The properties from here on carry no JsonProperty attribute, so Newtonsoft matches them
        /// by their own names.
        /// </summary>
        public string CodeTrial { get; set; }
        public long NumPlots { get; set; }
        public bool SaveSer { get; set; }
        public bool ChangePEval { get; set; }
        public bool SavePR { get; set; }
        public bool BoolCopy { get; set; }
        public bool BoolDel { get; set; }
        public long CopyId { get; set; }
        public bool CancelAssessment { get; set; }
        /// <summary>
        /// Here this is an array of PartRatePen, but in AssesmentBD the property of the same name
        /// is a plain string.
        /// </summary>
        public PartRatePen[] PartRatesPen { get; set; }
        /// <summary>
        /// None of these four command properties exists in AssesmentBD, so they are never stored in
        /// the table.
        /// </summary>
        public System.Windows.Input.ICommand ShowMessage { get; set; }
        public System.Windows.Input.ICommand ShowMessageCancel { get; set; }
        public System.Windows.Input.ICommand CopyAssessment { get; set; }
        public System.Windows.Input.ICommand DeleteAssessment { get; set; }

    }

    /// <summary>
    /// Id is the SQLite primary key, so the table holds at most one row per assessment id, and a
    /// second row with the same Id violates the key.
    /// </summary>
    public class AssesmentBD
    {
        [SQLite.PrimaryKey]
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("ev_number")]
        public string EvNumber { get; set; }
        [JsonProperty("ev_date")]
        public DateTime EvDate { get; set; }
        [JsonProperty("use")]

        public string Use { get; set; }
        [JsonProperty("user")]
        public string User { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("comment")]
        public string Comment { get; set; }
        [JsonProperty("trial_id")]
        public long TrialId { get; set; }
        [JsonProperty("num_images")]
        public long NumImages { get; set; }
        [JsonProperty("num_plots_with_images")]
        public long NumPlotsWithImages { get; set; }
        [JsonProperty("num_plots_with_assessments")]
        public long NumPlotsWithAssessments { get; set; }
        /// <summary>
        /// These three JSON-mapped members are strings here, while Assesment types the same keys as
        /// arrays.
        /// </summary>
        [JsonProperty("parts_rated")]
        public string PartsRated { get; set; }
        [JsonProperty("sample_types")]
        public string SampleTypes { get; set; }
        [JsonProperty("crops")]
        public string Crops { get; set; }

        public string CodeTrial { get; set; }
        public long NumPlots { get; set; }
        public bool SaveSer { get; set; }
        public bool SavePR { get; set; }
        public string PartRatesPen { get; set; }
        public long CopyId { get; set; }
        public bool CancelAssessment { get; set; }
    }
    /// <summary>
    /// Has no key attribute, and the pair of ids is what ties a result to one part of one
    /// assessment.
    /// </summary>
    public class PartRatePen
    {
        public long IdAssessment { get; set; }
        public long IdPartRated { get; set; }
        public int Resul { get; set; }
    }
}
