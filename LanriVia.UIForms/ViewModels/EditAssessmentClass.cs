using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Header, notes, samples per plot and crop groups of the assessment shown on the page.
    /// </summary>
    public class EditAssessmentClass
    {
        public string CodeTrial { get; set; }

        public string Code { get; set; }

        public bool SaveSer { get; set; }

        public string Comment { get; set; }

        public bool VisibleNotas { get; set; }

        public string userAssess { get; set; }

        public string Date { get; set; }

        public DateTime EvDate { get; set; }

        public long NumPlots { get; set; }

        public List<GropsSamplePlot> GroupsSamplesPLot { get; set; }

        /// <summary>
        /// A tapped samples-per-plot row: the assessment page asks for its new number of samples per plot
        /// (a row of another page, e.g. the read-only analysis detail, changes nothing).
        /// </summary>
        public GropsSamplePlot SelectedItemSamplePlot
        {
            get { return null; }
            set
            {
                if (value != null && MainViewModel.GetInstance().EditAssessment?.DateAssessment == this)
                {
                    MainViewModel.GetInstance().EditAssessment?.goSamplePlot(value);
                }
            }
        }

        public int HeightList { get; set; }

        public List<GropsAssessment> gropsAssessments { get; set; }

        public bool EnabledDate { get; set; }

        public bool EnabledDateNote { get; set; }

        public bool NoteReadOnly { get; set; }

        public TextDecorations Uline { get; set; }

        public ICommand NotesCommand { get; set; }

        public ICommand SaveNotesCommand { get; set; }

        public ICommand SelectCode { get; set; }

        public ICommand ShowMessage { get; set; }
    }
}
