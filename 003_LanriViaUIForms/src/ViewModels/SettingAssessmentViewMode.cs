using System.ComponentModel;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Behind the assessment settings page.
    /// </summary>
    public class SettingAssessmentViewMode : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
