namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Samples per plot of one part rated (SSU/PR) of an assessment.
    /// </summary>
    public class GropsSamplePlot
    {
        public string PartRates { get; set; }

        public long SamplesPlot { get; set; }

        public long IdAssessment { get; set; }

        public long IdPartRated { get; set; }

        public string InfoGSamplePlot
        {
            get { return PartRates + " - Samples/plot: " + SamplesPlot; }
        }
    }
}
