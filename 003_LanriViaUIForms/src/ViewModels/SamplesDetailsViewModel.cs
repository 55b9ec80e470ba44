using System.Collections.Generic;
using System.ComponentModel;
using LanriVia.Common.Models;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Behind the samples details page: the samples of the assessment with their images and values.
    /// </summary>
    public class SamplesDetailsViewModel : INotifyPropertyChanged
    {
        #region Attributes
        private List<EditAssessmentViewModel.CarouselData> dataSource;
        private Assesment assesment;
        private List<CombinationsBD> listValueComb;
        private long numMaxSample;
        private List<long> nPlots;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        public SamplesDetailsViewModel(List<EditAssessmentViewModel.CarouselData> dataSource, Assesment assesment, List<CombinationsBD> listValueComb, long numMaxSample, List<long> nPlots)
        {
            this.dataSource = dataSource;
            this.assesment = assesment;
            this.listValueComb = listValueComb;
            this.numMaxSample = numMaxSample;
            this.nPlots = nPlots;
        }
    }
}
