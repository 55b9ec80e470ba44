/*
 * Popup page whose code-behind keeps an Entry's text ending in a decimal digit. On each text
 * change it checks only the final character and strips it when it is not 0–9. Any exception in the
 * handler is written to the console instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanriVia.UIForms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupAddOrganismPage : PopupPage
    {
        public PopupAddOrganismPage()
        {
            InitializeComponent();
        }

        private void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // If sender is not an Entry, s is null and the resulting NullReferenceException
                // lands in the catch below.
                var s = sender as Entry;

                string txt = s.Text;
                if (txt != null)
                {
                    if (txt.Length > 0)
                    {
                        // Example: "12a" ends in 'a' and becomes "12"; "1a2" ends in '2' and is
                        // left as is.
                        if (txt.Last() != '0' && txt.Last() != '1' && txt.Last() != '2'
                            && txt.Last() != '3' && txt.Last() != '4' && txt.Last() != '5'
                            && txt.Last() != '6' && txt.Last() != '7' && txt.Last() != '8' && txt.Last() != '9')
                        {
                            //remove the last char

                            var removelastchar = s.Text;
                            removelastchar = removelastchar.Remove(removelastchar.Length - 1);
                            // Assigning Text raises TextChanged again, so the handler reruns on
                            // the shortened text.
                            s.Text = removelastchar;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
            }
        }
    }
}
