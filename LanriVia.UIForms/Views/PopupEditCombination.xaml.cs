/*
 * Code-behind for a popup page that edits numeric values. Its text-changed handler cleans an
 * entry's text after each change: it drops a trailing character that is not a digit or separator,
 * maps both separators to the current culture's decimal separator, drops a second separator, puts
 * a zero before a leading separator and keeps two decimals. Entries whose placeholder contains a
 * percent sign are also held to the range 0 to 100. The hardware back button is routed to the exit
 * command of the main view model's EditAssessment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rg.Plugins.Popup.Pages;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class PopupEditCombination : PopupPage
    {        
        
         public PopupEditCombination()
        {
            InitializeComponent();
           
        }

        
        private void Handle_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            try
            {

                #region
                // The cast assumes the sender is an Entry; any other sender throws, and the catch
                // below absorbs it.
                Entry editor = (Entry)sender;
                if (editor.Text != null)
                {
                    if (editor.Text.Length > 0)
                    {
                        // Only the last character, the one just typed, is tested, so each
                        // keystroke is checked on its own.
                        if (editor.Text.Last() != '0' && editor.Text.Last() != '1' && editor.Text.Last() != '2'
                            && editor.Text.Last() != '3' && editor.Text.Last() != '4'
                            && editor.Text.Last() != '5' && editor.Text.Last() != '6'
                            && editor.Text.Last() != '7' && editor.Text.Last() != '8'
                            && editor.Text.Last() != '9' && editor.Text.Last() != '.' && editor.Text.Last() != ',')
                        {
                            string trimmed = editor.Text;
                            trimmed = trimmed.Remove(trimmed.Length - 1); // Remove Last character
                            // Setting Text raises TextChanged again, so the handler runs once more
                            // on the shortened text.
                            editor.Text = trimmed; //Set the Old value
                        }
                        else
                        {
                            // Passing false for useUserOverride gives the culture's stock
                            // separator, not one the user customized in their settings.
                            string defaultDecimalSeparator = new System.Globalization.CultureInfo(
                                       System.Globalization.CultureInfo.CurrentCulture.Name,
                                       false).NumberFormat.NumberDecimalSeparator;
                            string normalized;
                            // Either separator becomes the culture's own, e.g. "12,5" becomes
                            // "12.5" under a culture that uses '.'.
                            if (defaultDecimalSeparator == ".")
                            {
                                normalized = editor.Text.Replace(",", ".");
                            }
                            else
                            {
                                normalized = editor.Text.Replace(".", ",");
                            }

                            // A separator typed when one already exists is dropped: "1.2." counts
                            // two separators and becomes "1.2". A first trailing separator, as in
                            // "1.", is kept so typing can go on.
                            if (normalized.Substring(normalized.Length - 1) == "." || normalized.Substring(normalized.Length - 1) == ",")
                            {
                                if (normalized.Count(f => f == ',') + normalized.Count(f => f == '.') > 1)
                                {
                                    normalized = normalized.Substring(0, normalized.Length - 1);
                                }
                            }


                            // An empty integer part is written as 0, so ".5" becomes "0.5": the
                            // value is stored as a JSON number, which cannot start with the separator.
                            if (normalized.StartsWith(defaultDecimalSeparator))
                            {
                                normalized = "0" + normalized;
                            }

                            // At most two decimals are kept, e.g. "12.345" has index 2 and
                            // length 6, so it becomes "12.34".
                            int separatorIndex =  normalized.IndexOf(defaultDecimalSeparator);
                            if (separatorIndex > 0 && normalized.Length- separatorIndex > 3)
                            {
                                normalized = normalized.Substring(0, separatorIndex + 3);

                            }

                            // A placeholder containing "%" marks a percentage field, whose integer
                            // part must be 0 to 100, with no decimals allowed at 100.
                            if (editor.Placeholder.Contains("%"))
                            {
                                long integerPart = 0;
                                // integerPart is taken from the digits before the separator, e.g.
                                // "45.75" gives 45.
                                if (normalized.Contains(defaultDecimalSeparator))
                                {
                                    integerPart = long.Parse(normalized.Substring(0, normalized.IndexOf(defaultDecimalSeparator)));
                                }
                                else 
                                {
                                    integerPart = long.Parse(normalized);
                                }
                                // For example, "150" fails because integerPart is 150, and "100.5"
                                // fails because it is 100 with a separator.
                                if ((integerPart < 0 || (integerPart == 100 && normalized.Contains(defaultDecimalSeparator))) || integerPart > 100)
                                {
                                    Application.Current.MainPage.DisplayAlert("Wrong value", "You can only enter integers between 0 and 100", "Accept");
                                    // A value with a separator clears the field. Otherwise the
                                    // last digit is dropped, so "150" becomes "15". The return
                                    // skips writing normalized back.
                                    if (normalized.Contains(defaultDecimalSeparator))
                                    {
                                        editor.Text = "";
                                    }
                                    else
                                    {
                                        string v = integerPart.ToString();
                                       editor.Text = v.Substring(0, v.Length - 1);
                                    }
                                    return;
                                }
                                
                            }
                            // The cleaned text replaces what was typed, e.g. ".5" is shown as
                            // "0.5" under a '.' culture.
                            editor.Text = normalized;
                        }

                    }
                }
                #endregion
            }
            catch (Exception ex)
            {

                // Any failure, such as a wrong sender type or a parse error, is only logged to the
                // console, and the entry keeps the text it had when the exception was thrown.
                Console.WriteLine(ex.ToString());
                Console.Write(ex.StackTrace);
            }
        }

        /// <summary>
        /// The hardware back button reaches the top popup first: it leaves the editor as its exit button does,
        /// keeping the values on screen.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            ViewModels.MainViewModel.GetInstance().EditAssessment?.CommandExitEditComb();
            // Returning true marks the press as handled, so the platform does not run its own back
            // navigation.
            return true;
        }

        private void GoBAckCommand(object sender, EventArgs e)
        {

            

        }


    }
}
