using System.Windows.Input;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// One organism/combination row of a crop group on the assessment page: an analysis row
    /// (same fields and DisplayData) with its class and the command that changes its growth stage.
    /// </summary>
    public class DataGrop : DataCombiAnalysis
    {
        public string Class { get; set; }

        public ICommand ChangeGsOrganism { get; set; }
    }
}
