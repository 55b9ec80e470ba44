/*
 * Code-behind for a popup page with two text-change handlers. One updates the shared MainViewModel
 * instance by setting EditAssessment.EnabledBut to one of two color strings, based on whether text
 * is present and, when VisibleAddOrganism is set, whether an organism has been chosen. The other
 * strips a non-digit from the end of an Entry's text.
 */
using LanriVia.UIForms.ViewModels;
using Rg.Plugins.Popup.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupAddPredefinedEvaluations : PopupPage
    {
        public PopupAddPredefinedEvaluations()
        {
            InitializeComponent();           
        }
        /// <summary>
        /// For example, text "5" with VisibleAddOrganism false gives "#65AC1E", while null or empty
        /// text always gives "#6E6E6E".
        /// </summary>
        private void SampleSize_TextChanged(object sender, TextChangedEventArgs e)
        {
            var mainViewModel = MainViewModel.GetInstance();
            if ( e.NewTextValue != null && e.NewTextValue.Length > 0)
            {
                if (mainViewModel.EditAssessment.VisibleAddOrganism)
                {
                    // With the organism picker visible, both a value and a NameOrganismo other
                    // than the "Select Organism:" literal are needed.
                    if (mainViewModel.EditAssessment.NameOrganismo != "Select Organism:")
                    {
                        mainViewModel.EditAssessment.EnabledBut = "#65AC1E";
                    }
                    else
                    {
                        mainViewModel.EditAssessment.EnabledBut = "#6E6E6E";
                    }
                }
                else
                {
                    mainViewModel.EditAssessment.EnabledBut = "#65AC1E";
                }
            }
            else
            {
                mainViewModel.EditAssessment.EnabledBut = "#6E6E6E";
            }
        }
        private void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Senders that are not an Entry are ignored.
                if (sender is Entry entry)
                {
                    if (entry.Text != null && entry.Text.Length > 0)
                    {
                        //Verifica si el ultimo caracter ingresado es un numero o no.
                        if (entry.Text.Last() != '0' &&
                            entry.Text.Last() != '1' &&
                            entry.Text.Last() != '2' &&
                            entry.Text.Last() != '3' &&
                            entry.Text.Last() != '4' &&
                            entry.Text.Last() != '5' &&
                            entry.Text.Last() != '6' &&
                            entry.Text.Last() != '7' &&
                            entry.Text.Last() != '8' &&
                            entry.Text.Last() != '9')
                        {

                            // Assigning the shortened text raises TextChanged again, so the new
                            // last character is checked too. A non-digit earlier in pasted text is
                            // kept.
                            var removetext = entry.Text;
                            removetext = removetext.Remove(removetext.Length - 1);
                            entry.Text = removetext;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // The exception is logged to the console and swallowed.
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
            }
        }
    }
}
