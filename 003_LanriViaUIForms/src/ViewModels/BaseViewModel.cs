using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Base of the list items that the pages bind.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
