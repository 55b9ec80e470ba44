/*
 * One editable rating entry for the UI. Descriptive strings describe the combination, and
 * Entrytext filters typed input and raises PropertyChanged. TypeKeyboard picks the keyboard from
 * the "KeyNumeric" application property. DisplayData and DisplayDataCrop join the descriptive
 * fields with slashes for display.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace LanriVia.Common.Models
{
    public class EditCombination
    {
        public long Id { get; set; }
        public string Crop { get; set; }
        public string Variety { get; set; }
        public string Name { get; set; }
        public string Organism { get; set; }
        public string RatingType { get; set; }
        public string Class { get; set; }
        public string Meethod { get; set; }
        public string Rated { get; set; }
        public string PhotoType { get; set; }
        public string Size { get; set; }
        public string PrevValue { get; set; }

        private string entrytext;
        public string Entrytext
        {
            get { return entrytext; }
            set
            {
                // A null value is ignored: entrytext keeps its old value, but PropertyChanged
                // still fires below.
                if (value != null)
                {
                    if (value != "")
                    {
                        // Text ending in "." or "," is kept only if it holds one separator in
                        // total. "1," is accepted, but "1.5." has two separators and is rejected,
                        // which keeps the previous text. Text not ending in a separator is always
                        // kept, so "1.2.3" passes.
                        if (value.Substring(value.Length - 1) == "." || value.Substring(value.Length - 1) == ",")
                        {
                            if (value.Count(f => f == ',') + value.Count(f => f == '.') <= 1)
                            {
                                entrytext = value;
                            }
                        }
                        else
                        {
                            entrytext = value;
                        }
                    }
                    else
                    {
                        entrytext = value;
                    }
                }
                // Raised even when the value was rejected, so listeners reread Entrytext and get
                // the kept value.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Entrytext"));
            }

        }
        public event PropertyChangedEventHandler PropertyChanged;
        public bool IsEnab { get; set; }
        public string Use { get; set; }

        public Keyboard TypeKeyboard
        {
            get
            {
                // A missing key gives Numeric. A value of "true" in any letter case also gives
                // Numeric, and any other value gives Default. Application.Current must be non-null
                // here.
                if (Application.Current.Properties.ContainsKey("KeyNumeric")) {
                    if (Application.Current.Properties["KeyNumeric"].ToString().ToUpper() == "TRUE")
                    {
                        return Keyboard.Numeric;
                    }
                    else
                    {
                        return Keyboard.Default;
                    }
                }else
                {
                    return Keyboard.Numeric;
                }
            }
        }

        public string DisplayData
        {
            get
            {
                // Organism and Size are joined without a separator, so Organism "X" with Size "10"
                // gives "X10/…". Null members concatenate as empty text.
                return Organism + Size + "/" + RatingType + "/" + Meethod + "/" + Class + "/" + Rated;
            }
        }

        public string DisplayDataCrop
        {
            get
            {
                // A null or empty Variety drops the leading segment, so the display starts with
                // Crop.
                if(Variety == null || Variety == "")
                {
                    return Crop + "/" + RatingType + "/" + Meethod + "/" + Class + "/" + Rated;
                }
                else
                {
                    return Variety + "/" + Crop + "/" + RatingType + "/" + Meethod + "/" + Class + "/" + Rated;
                }
               
            }
        }
    }
}
