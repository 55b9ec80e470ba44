using System.ComponentModel;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Behind the image page: the picture file shown, turned by the degrees it was taken with.
    /// </summary>
    public class SeeImageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string ImageSource { get; private set; }

        public double Rotation { get; private set; }

        public SeeImageViewModel(string imagePath, bool forUpload, string degreesImage)
        {
            this.ImageSource = imagePath;
            double.TryParse(degreesImage, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double degrees);
            this.Rotation = degrees;
        }
    }
}
