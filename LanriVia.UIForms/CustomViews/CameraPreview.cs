using System.Collections.Generic;
using LanriVia.Common.Models;
using Xamarin.Forms;

namespace LanriVia.UIForms.CustomViews
{
    public enum CameraOptions
    {
        Rear,
        Front
    }

    /// <summary>
    /// The camera preview of the camera page. The platform renderer takes the pictures for the
    /// assessment, plot and part rated set here by the page.
    /// </summary>
    public class CameraPreview : View
    {
        public static readonly BindableProperty CameraProperty = BindableProperty.Create(
            nameof(Camera), typeof(CameraOptions), typeof(CameraPreview), CameraOptions.Rear);

        public CameraOptions Camera
        {
            get { return (CameraOptions)GetValue(CameraProperty); }
            set { SetValue(CameraProperty, value); }
        }

        public static Assesment _assessment;
        public static List<Sample> _samples;
        public static List<string> _listNumPlots;
        public static Trial _trial;
        public static int _numPlot;
        public static string _PR;
        public static bool _isSampleImages;
        public static List<EditCombination> _DataCombination;
    }
}
