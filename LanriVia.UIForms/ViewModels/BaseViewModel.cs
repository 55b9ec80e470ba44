using System.ComponentModel;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Base of the list items that the pages bind.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
