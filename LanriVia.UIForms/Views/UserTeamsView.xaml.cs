using LanriVia.UIForms.ViewModels;
using Xamarin.Forms;

namespace LanriVia.UIForms.Views
{
    public partial class UserTeamsView : ContentPage
    {
        public UserTeamsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Invocado cuando se pulsa el boton Atras del telefono
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            goInit();
            // Returning true stops the default back handling, so only goInit navigates.
            return true;
        }
        //Me devuelva a la ventana del inicio
        /// <summary>
        /// Metodo que me devuelve a la pagina anterior
        /// </summary>
        public async void goInit()
        {
           // Pops this page without animation before the main view model switches to the trial
           // view.
           await Application.Current.MainPage.Navigation.PopAsync(false);
           MainViewModel mainViewModel = MainViewModel.GetInstance();
           mainViewModel.GoTrialViewModel();
        }
    }
}
