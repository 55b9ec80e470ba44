namespace LanriVia.UIForms.Infrastructure
{
    using LanriVia.UIForms.ViewModels;

    /// <summary>
    /// The "Locator" resource of App.xaml: every page binds to its Main.
    /// </summary>
    public class InstanceLocator
    {
        public MainViewModel Main { get; set; }

        public InstanceLocator()
        {
            this.Main = MainViewModel.GetInstance();
        }
    }
}
