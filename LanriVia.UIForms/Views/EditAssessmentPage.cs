/*
 * Code-behind for the assessment-editing page, sharing all state through the MainViewModel
 * singleton's EditAssessment. Hardware back is intercepted: with no popup open, or on an error, it
 * goes to goInit; otherwise it closes whichever popup flag is set. When the date picker loses
 * focus, a changed day is written to the assessment and saved. goInit leaves the page only when
 * EditAssessment is not enabled, asking for confirmation when the assessment date is today or
 * later.
 */
using LanriVia.UIForms.ViewModels;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditAssessmentPage : ContentPage
    {
        IList<ToolbarItem> toolbarItems;
        public EditAssessmentPage()
        {
            InitializeComponent();
            // Takes the current time at construction, so dates earlier than the day the page
            // opened cannot be picked.
            startDatePicker.MinimumDate = DateTime.Now;
            MainViewModel mainViewModel = MainViewModel.GetInstance();
            this.toolbarItems = this.ToolbarItems;
        }

        private void GoBAckCommand(object sender, EventArgs e)
        {
            goInit();
        }

        protected override bool OnBackButtonPressed()
        {
            try
            {
                var popupPageStack = PopupNavigation.Instance.PopupStack;
                // Every path returns true, so the platform's default back navigation never runs;
                // leaving the page happens only through goInit.
                if(popupPageStack.Count < 1)
                {
                    goInit();
                    return true;
                }
                MainViewModel mainViewModel = MainViewModel.GetInstance();
                // Flags are checked in order and the first true one wins; each of the next three
                // branches calls CancelPopupAddOrganism and then clears only its own flag.
                if (mainViewModel.EditAssessment.isPopupAddOrganism)
                {
                    mainViewModel.EditAssessment.CancelPopupAddOrganism();
                    mainViewModel.EditAssessment.isPopupAddOrganism = false;
                    return true;
                }else if(mainViewModel.EditAssessment.isPopupPrefEva)
                {
                    mainViewModel.EditAssessment.CancelPopupAddOrganism();
                    mainViewModel.EditAssessment.isPopupPrefEva = false;
                    return true;
                }else if(mainViewModel.EditAssessment.isPopupChangeGS)
                {
                    mainViewModel.EditAssessment.CancelPopupAddOrganism();
                    mainViewModel.EditAssessment.isPopupChangeGS = false;
                    return true;
                }else if(mainViewModel.EditAssessment.isPopopUploadDelete)
                {
                    return true;
                }
                else if (mainViewModel.EditAssessment.isPopupInfo)
                {
                    return true;
                }
                // si es la página de editar la combinación 
                if (mainViewModel.EditAssessment.isPopupEditCombination)
                {
                    // The combination is saved before GoButCancelCommand runs, so edits survive
                    // closing that popup.
                    mainViewModel.EditAssessment.SaveCombination();
                    mainViewModel.EditAssessment.GoButCancelCommand();
                }
                else
                {
                    goInit();
                }
            }catch(Exception e)
            {
                System.Console.WriteLine(e.ToString());
                Console.Write(e.StackTrace);
                goInit();
                return true;
            }
            
            return true;

        }
        private void DateUnfocused(object sender, FocusEventArgs e)
        {
            MainViewModel mainViewModel = MainViewModel.GetInstance();
            // Only year, month and day are compared, so a picker value on the same date as EvDate
            // but at a different time causes no save.
            if(startDatePicker.Date.Year != mainViewModel.EditAssessment.Assesment.EvDate.Year
                || startDatePicker.Date.Day != mainViewModel.EditAssessment.Assesment.EvDate.Day
                || startDatePicker.Date.Month != mainViewModel.EditAssessment.Assesment.EvDate.Month)
            {
                mainViewModel.EditAssessment.Assesment.EvDate = startDatePicker.Date;
                mainViewModel.EditAssessment.GoSaveNotesCommand();
            }
        }
        public async void goInit()
        {
            MainViewModel mainViewModel = MainViewModel.GetInstance();
            if(mainViewModel.EditAssessment != null)
            {
                if (!mainViewModel.EditAssessment.IsEnable)
                {

                    bool bBack = true;

                    // An assessment dated before today is left without a prompt; for example,
                    // yesterday's date skips ShowMessageBack and pops at once.
                    if (mainViewModel.EditAssessment.Assesment.EvDate.Date >= DateTime.Now.Date)
                    {
                        bBack = await mainViewModel.EditAssessment.ShowMessageBack();
                    }

                    if (bBack)
                    {
                        // Pops without animation before switching the main view model to the trial
                        // assessments list.
                        await Application.Current.MainPage.Navigation.PopAsync(false);
                        mainViewModel.GoTrialAssessmentsViewModel();
                    }
                }
            }
        }

        private void StartDatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
        }
    }
}
