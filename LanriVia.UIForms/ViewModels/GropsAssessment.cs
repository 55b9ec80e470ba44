using System.Collections.Generic;
using System.Windows.Input;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// A crop group of the assessment page: the rows of the crop, with its header values.
    /// </summary>
    public class GropsAssessment : List<DataGrop>
    {
        public string name { get; set; }

        public string GsFrom { get; set; }

        public string GsTo { get; set; }

        public bool IsSample { get; set; }

        public bool ChangeComb { get; set; }

        public string IconAddOrgPre { get; set; }

        public ICommand GoAddOrg { get; set; }

        public ICommand ChangeGsCrop { get; set; }

        public List<DataGrop> dataGrop
        {
            get { return this; }
        }
    }
}
