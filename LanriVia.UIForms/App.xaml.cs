/*
 * Forms application whose first page is the login page inside a NavigationPage, so further pages
 * can be pushed on top of it.
 */
namespace LanriVia.UIForms
{
    using LanriVia.UIForms.Views;
    using Xamarin.Forms;

    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            MainPage = new NavigationPage(new LoginPage());
        }
    }
}
