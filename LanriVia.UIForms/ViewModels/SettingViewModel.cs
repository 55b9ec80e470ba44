/*
 * Loads the three upload settings from the saved app properties and the current user's teams from
 * the local DataService, and exposes them for binding. IsWifiConnection and IsAllEnabled stay
 * opposites by each setting the other. SaveSetting stores the three flags in
 * Application.Current.Properties and persists them. SaveTeams writes each team's IsEnable back.
 * Both save commands and the cancel command end in goInit, which leaves the page and reopens the
 * trial list.
 */
namespace LanriVia.UIForms.ViewModels
{
    using LanriVia.Common.Models;
    using LanriVia.Common.Services;
    using GalaSoft.MvvmLight.Command;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Input;
    using Xamarin.Forms;

    /// <summary>
    /// Behind Main.Setting: the app settings (SettingView) and the user's teams (UserTeamsView).
    /// </summary>
    public class SettingViewModel : INotifyPropertyChanged
    {
        #region Attributes
        private DataService dataService;
        private bool isWifiConnection;
        private bool isAllEnabled;
        private bool isCheckedDelete;
        private bool isCheckedSound;
        private List<Teams> listValueTeams;
        private int heightList;
        #endregion

        #region Properties
        /// <summary>
        /// Upload only with Wi-Fi; the opposite of IsAllEnabled.
        /// </summary>
        public bool IsWifiConnection
        {
            get { return isWifiConnection; }
            set
            {
                if (isWifiConnection != value)
                {
                    isWifiConnection = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsWifiConnection)));
                    // Setting the partner to the opposite re-enters this setter with the same
                    // value, where the inequality check stops it. For example, true here sets
                    // IsAllEnabled to false, which sets IsWifiConnection to true again and returns
                    // at once.
                    IsAllEnabled = !value;
                }
            }
        }

        public bool IsAllEnabled
        {
            get { return isAllEnabled; }
            set
            {
                if (isAllEnabled != value)
                {
                    isAllEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAllEnabled)));
                    // Mirror of IsWifiConnection: whichever side the view changes, the pair always
                    // ends up opposite.
                    IsWifiConnection = !value;
                }
            }
        }

        public bool IsCheckedDelete
        {
            get { return isCheckedDelete; }
            set
            {
                if (isCheckedDelete != value)
                {
                    isCheckedDelete = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCheckedDelete)));
                }
            }
        }

        public bool IsCheckedSound
        {
            get { return isCheckedSound; }
            set
            {
                if (isCheckedSound != value)
                {
                    isCheckedSound = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCheckedSound)));
                }
            }
        }

        public string UserName { get; set; }

        public List<Teams> ListValueTeams
        {
            get { return listValueTeams; }
            set
            {
                if (listValueTeams != value)
                {
                    listValueTeams = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ListValueTeams)));
                }
            }
        }

        /// <summary>
        /// Pixel height for the teams list, set by LoadTeams as 50 per team.
        /// </summary>
        public int HeightList
        {
            get { return heightList; }
            set
            {
                if (heightList != value)
                {
                    heightList = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HeightList)));
                }
            }
        }

        public ICommand ButCommand
        {
            // Each read builds a new RelayCommand; all three commands end by leaving the page
            // through goInit.
            get { return new RelayCommand(SaveSetting); }
        }

        public ICommand ButCommandCancel
        {
            get { return new RelayCommand(goInit); }
        }

        public ICommand ButCommandUserTeams
        {
            get { return new RelayCommand(SaveTeams); }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Constructors
        public SettingViewModel()
        {
            this.dataService = new DataService();
            // A key not yet saved reads as its readers take it: upload only with Wi-Fi, delete after upload.
            this.isWifiConnection = SettingAssessmentViewMode.Read("WifiConnection", "True") == "TRUE";
            // The backing fields are set directly, so the opposite pair starts consistent without
            // going through the linked setters.
            this.isAllEnabled = !this.isWifiConnection;
            this.IsCheckedDelete = SettingAssessmentViewMode.Read("CheckedDelete", "True") == "TRUE";
            this.IsCheckedSound = SettingAssessmentViewMode.Read("CheckedSound", "True") == "TRUE";
            // Must be set before LoadTeams, which queries the teams by this name.
            this.UserName = MainViewModel.GetInstance().Usarname;
            // LoadTeams is async void and not awaited, so the constructor returns before the teams
            // arrive and the list fills later through the change events.
            LoadTeams();
        }
        #endregion

        #region Methods
        private async void LoadTeams()
        {
            try
            {
                // A null result counts as no teams; for example, 3 teams give HeightList 150 and
                // none give 0.
                List<Teams> teams = await dataService.GetAllTeamsUser(UserName) ?? new List<Teams>();
                this.HeightList = teams.Count * 50;
                this.ListValueTeams = teams;
            }
            catch (Exception ex)
            {
                // Failures are only reported, and the list stays as it was (null at first).
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }

        private async void SaveSetting()
        {
            try
            {
                // bool.ToString() stores "True" or "False"; SavePropertiesAsync then persists the
                // whole dictionary.
                Application.Current.Properties["WifiConnection"] = IsWifiConnection.ToString();
                Application.Current.Properties["CheckedDelete"] = IsCheckedDelete.ToString();
                Application.Current.Properties["CheckedSound"] = IsCheckedSound.ToString();
                await Application.Current.SavePropertiesAsync();
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
            // Outside the try, so the page closes even when saving failed.
            goInit();
        }

        private async void SaveTeams()
        {
            try
            {
                // Teams are updated one at a time in list order; an exception ends the loop with
                // the remaining teams unwritten, and goInit still runs.
                foreach (Teams team in ListValueTeams ?? new List<Teams>())
                {
                    await dataService.UpdateTeam(team.IdPrimay, team.IsEnable);
                }
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
            goInit();
        }

        /// <summary>
        /// Back to the trials, whose list is read again (the enabled teams may have changed).
        /// </summary>
        private async void goInit()
        {
            // Pops without animation first, so the trial list is opened from the page below the
            // settings.
            await Application.Current.MainPage.Navigation.PopAsync(false);
            MainViewModel.GetInstance().GoTrialViewModel();
        }
        #endregion
    }
}
