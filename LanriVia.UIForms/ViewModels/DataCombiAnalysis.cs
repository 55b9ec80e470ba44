/*
 * Holds the descriptive fields of one analysis combination, two commands and a colour string, and
 * builds a slash-separated label from those fields. The label is computed on each read of
 * DisplayData, so it always reflects the current property values.
 */
using System.Windows.Input;

namespace LanriVia.UIForms.ViewModels
{
    public class DataCombiAnalysis : BaseViewModel
    {
        public long idAss { get; set; }

        public string Organism { get; set; }

        public string Variety { get; set; }

        public string RatingType { get; set; }

        public string Meethod { get; set; }

        public string Rated { get; set; }

        public string PhotoType { get; set; }

        public string Size { get; set; }

        public string Gs { get; set; }

        public long SampleSize { get; set; }

        public long IdOrganism { get; set; }

        public long Indication { get; set; }

        /// <summary>
        /// This class never assigns these commands.
        /// </summary>
        public ICommand SeeValuesData { get; set; }
        public ICommand SelectCode { get; set; }

        public string ValueComb { get; set; }

        public string ColorFondSel { get; set; }

        public long IdCombGr { get; set; }

        /// <summary>
        /// The label has Variety first if present, then Organism with Size after a space if
        /// present, then the fixed fields. Example: Organism "A", Size "L", RatingType "R", Meethod
        /// "M", PhotoType "P", Rated "X", empty Variety gives "A L/R/M/P/X".
        /// </summary>
        public string DisplayData
        {
            get
            {
                

                // Null and empty count as absent, but whitespace counts as present.
                if (Variety == null || Variety == "")
                {
                    if(Size == null || Size == "")
                    {
                        return Organism + "/" + RatingType + "/" + Meethod + "/" + PhotoType + "/" + Rated;
                    }
                    else
                    {
                        return Organism + " " + Size + "/" + RatingType + "/" + Meethod + "/" + PhotoType + "/" + Rated;
                    }
                   
                }
                else
                {
                    if (Size == null || Size == "")
                    {
                        return Variety + "/" + Organism + "/" + RatingType + "/" + Meethod + "/" + PhotoType + "/" + Rated;
                    }
                    else
                    {
                        return Variety + "/" + Organism + " " + Size + "/" + RatingType + "/" + Meethod + "/" + PhotoType + "/" + Rated;
                    }
                    
                }
            }
        }

    }
}
