using System.Collections.Generic;
using System.ComponentModel;
using LanriVia.Common.Models;
using LanriVia.UIForms.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Behind the camera page: opens it for the plot and part rated chosen on the assessment page.
    /// </summary>
    public class CameraViewModel : INotifyPropertyChanged
    {
        #region Attributes
        public bool isPopupVideo = false;
        public bool isPopupCombination = false;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Constructors
        public CameraViewModel()
        {
        }

        public CameraViewModel(Assesment assesment, List<Sample> samples, Trial trial, List<string> listNumPlots, int numPlot, string pr, bool isSampleImages)
        {
            GoCamera(assesment, samples, trial, listNumPlots, numPlot, pr, isSampleImages);
        }
        #endregion

        #region Methods
        private async void GoCamera(Assesment assesment, List<Sample> samples, Trial trial, List<string> listNumPlots, int numPlot, string pr, bool isSampleImages)
        {
            List<EditCombination> dataCombination = MainViewModel.GetInstance().EditAssessment?.DataCombination;
            await Application.Current.MainPage.Navigation.PushAsync(new CameraPage(assesment, samples, trial, listNumPlots, numPlot, pr, isSampleImages, dataCombination));
        }

        /// <summary>
        /// Stops the gyroscope that gives the rotation of the pictures.
        /// </summary>
        public void ToggleGyroscopeOFF()
        {
            if (Gyroscope.IsMonitoring)
            {
                Gyroscope.Stop();
            }
        }
        #endregion
    }
}
