namespace LanriVia.UIForms.ViewModels
{
    using LanriVia.Common.Models;
    using System.ComponentModel;
    using System.Net;

    public class MainViewModel : INotifyPropertyChanged
    {
        #region Attributes
        private static MainViewModel instance;
        private LoginViewModel login;
        private RememberViewModel remember;
        private TrialsViewModel trials;
        #endregion

        #region Properties
        public CookieContainer cookies { get; set; }

        public TokenResponse Token { get; set; }

        public string Usarname { get; set; }

        public LoginViewModel Login
        {
            get { return login; }
            set
            {
                if (login != value)
                {
                    login = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Login)));
                }
            }
        }

        public RememberViewModel Remember
        {
            get { return remember; }
            set
            {
                if (remember != value)
                {
                    remember = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Remember)));
                }
            }
        }

        public TrialsViewModel Trials
        {
            get { return trials; }
            set
            {
                if (trials != value)
                {
                    trials = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Trials)));
                }
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Constructors
        public MainViewModel()
        {
            instance = this;
            this.cookies = new CookieContainer();
            this.Login = new LoginViewModel();
        }
        #endregion

        #region Singleton
        public static MainViewModel GetInstance()
        {
            if (instance == null)
            {
                return new MainViewModel();
            }
            return instance;
        }
        #endregion
    }
}
