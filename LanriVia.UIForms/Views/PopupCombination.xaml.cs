/*
 * Filters what the user types into a numeric entry on a popup page. The text-changed handler drops
 * a last character that is neither a digit nor a separator and rewrites both '.' and ',' as the
 * current culture's decimal separator. It then removes a second separator, puts 0 before a leading
 * separator and cuts the text to two decimals. For entries whose placeholder contains "%", it also
 * checks that the value lies from 0 to 100.
 */
using LanriVia.Common.Models;
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Globalization;
using System.Collections.Generic;
using LanriVia.Common.Services;
using Newtonsoft.Json;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupCombinationPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        public PopupCombinationPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only the last character is examined throughout, so the handler expects digits to be
        /// appended at the end of the text.
        /// </summary>
        private void Handle_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            try
            {
                MyEntry entry = (MyEntry)sender;
                // Null or empty text is left untouched.
                if (entry.Text != null && entry.Text.Length > 0)
                {

                    if (entry.Text.Last() != '0' && entry.Text.Last() != '1' && entry.Text.Last() != '2' && entry.Text.Last() != '3'
                    && entry.Text.Last() != '4' && entry.Text.Last() != '5' && entry.Text.Last() != '6' && entry.Text.Last() != '7' &&
                    entry.Text.Last() != '8' && entry.Text.Last() != '9' && entry.Text.Last() != '.' && entry.Text.Last() != ','

                    )
                    {
                        var text = entry.Text;
                        // A rejected character is removed and the text is written back, for
                        // example "12a" becomes "12".
                        text = text.Remove(text.Length - 1);
                        entry.Text = text;
                        return;
                    }
                    else
                    {
                        // Passing false for useUserOverride takes the culture's default separator
                        // and ignores any separator the user has customised.
                        var seperator = new CultureInfo(CultureInfo.CurrentCulture.Name, false).NumberFormat
                        .NumberDecimalSeparator;
                        string result;
                        // On a comma culture, "1.5" becomes "1,5"; on a dot culture, "1,5" becomes
                        // "1.5".
                        if (seperator == ".")
                        {
                            result = entry.Text.Replace(",", ".");
                        }
                        else
                        {
                            result = entry.Text.Replace(".", ",");
                        }


                        if (result.Substring(result.Length - 1) == "." || result.Substring(result.Length - 1) == ",")
                        {
                            // Typing a second separator undoes it, so "1,5," becomes "1,5".
                            if (result.Count(f => f == ',') + result.Count(f => f == '.') > 1)
                            {
                                result = result.Substring(0, result.Length - 1);
                            }
                        }
                        // An empty integer part is written as 0, so ",5" becomes "0,5": the value
                        // is stored as a JSON number, which cannot start with the separator.
                        if (result.StartsWith(seperator))
                        {
                            result = "0" + result;
                        }
                        // Keeps at most two decimals: for "3,456" the offset is 1 and the length
                        // 5, so it becomes "3,45".
                        int offset = result.IndexOf(seperator);
                        if (offset > 0 && (result.Length - offset) > 3)
                        {
                            result = result.Substring(0, (offset + 3));
                        }

                        // Percentage fields are recognised only by a "%" in their placeholder.
                        if (entry.Placeholder.Contains("%"))
                        {
                            long res = 0;
                            if (result.Contains(seperator))
                            {
                                // Only the integer part is range-checked, so "55,5" gives 55.
                                res = long.Parse(result.Substring(0, result.IndexOf(seperator)));
                            }
                            else
                            {
                                res = long.Parse(result);
                            }

                            // Values from 0 to 100 pass, but 100 only without a separator, so
                            // "100,5" and "101" are both rejected.
                            if (!(res >= 0 && (res != 100 || !result.Contains(seperator)) && res <= 100))
                            {
                                Application.Current.MainPage.DisplayAlert("Wrong value", "You can only enter integers between 0 and 100", "Accept");
                                if (result.Contains(seperator))
                                {
                                    // A rejected decimal value is cleared entirely.
                                    entry.Text = "";
                                }
                                else
                                {
                                    // A rejected integer loses its last digit, for example "101"
                                    // becomes "10".
                                    var numero = res.ToString();
                                    entry.Text = numero.Substring(0, numero.Length - 1);
                                }

                                return;
                            }
                        }

                        // Accepted text is written back in its normalised form.
                        entry.Text = result;
                    }
                }
            }
            catch (Exception ex)
            {
                // If parsing fails, the text stays as typed.
                System.Console.WriteLine(ex.ToString());
                // long.Parse throws on a digit string too long for a long, and the exception is
                // only logged.
                System.Console.Write(ex.StackTrace);
            }
        }
    }
}
