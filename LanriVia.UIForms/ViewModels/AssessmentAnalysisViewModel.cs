/*
 * Drives the analysis page and its popups. getDataAssessment loads the trial's assessments
 * (limited by IdsAssessments), turns every combination into a DataCombiAnalysis entry and loads
 * the stored values; the popup grid marks entries as selected through their background color, and
 * GetAllGridPlotTrain draws the header, row-label and data grids from that selection, one row per
 * plot. The grids are kept from the first draw, so the sort, sum/average and edit commands can
 * redraw them. Typed cells collect in changedValues and show through CellValue; only StoreValues
 * writes them, and ExitValueGrid drops what is left.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using LanriVia.UIForms.Views;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    /// <summary>
    /// Analysis of a trial: the combinations of its assessments, chosen in a popup, and a table of
    /// their values per plot (mean of the samples).
    /// </summary>
    public class AssessmentAnalysisViewModel : INotifyPropertyChanged
    {
        #region Attributes
        /// <summary>
        /// ColorFondSel doubles as the selection flag: a combination counts as selected when it
        /// holds colorSel, and the code compares these hex strings.
        /// </summary>
        private const string colorSel = "#65AC1E";
        private const string colorNoSel = "#FFFFFF";
        private DataService dataService;
        private Trial trial;
        private bool fromUpload;
        /// <summary>
        /// Assessments in view, ordered by date then EvNumber; their index is the assessment order
        /// used for sorting.
        /// </summary>
        private List<Assesment> listAssessments = new List<Assesment>();
        /// <summary>
        /// One DataCombiAnalysis per combination of each loaded assessment, rebuilt by
        /// getDataAssessment.
        /// </summary>
        private List<DataCombiAnalysis> listCombinations = new List<DataCombiAnalysis>();
        /// <summary>
        /// Stored value rows of the loaded assessments only, set by LoadValues.
        /// </summary>
        private List<CombinationsBD> valuesComb = new List<CombinationsBD>();
        /// <summary>
        /// Cell texts typed but not saved, at most one per assessment, plot and combination.
        /// </summary>
        private List<CombinationsBD> changedValues = new List<CombinationsBD>();
        /// <summary>
        /// The three grids of the last draw; null until GetAllGridPlotTrain first runs, and the
        /// commands redraw only once they are set.
        /// </summary>
        private Grid dataGrid;
        private Grid headerGrid;
        private Grid rowGrid;
        /// <summary>
        /// "ic_save.png" here means edit mode; several methods test the icon string instead of a
        /// separate flag.
        /// </summary>
        private string iconEditVal;
        private string textPST;
        private bool isChangeValues;
        /// <summary>
        /// Combination by id across all loaded assessments, used by StoreValues to reach its part
        /// rated.
        /// </summary>
        private Dictionary<long, Combination> combinations = new Dictionary<long, Combination>();
        /// <summary>
        /// The popup grid last filled; comparing with it tells a redraw of the same popup from a
        /// newly opened one.
        /// </summary>
        private Grid popupGrid;
        /// <summary>
        /// Selection at the time the popup opened, put back by CancelCombinations.
        /// </summary>
        private List<DataCombiAnalysis> chosenBefore = new List<DataCombiAnalysis>();
        /// <summary>
        /// (IsOrderPlot, IsOrderAssess) before an order popup opened, put back by CancelOrder.
        /// </summary>
        private (bool, bool) orderBefore;
        private bool visibleTable;
        private bool visibleCalendar;
        private bool isRunning;
        private bool isWaiting2;
        private double widthTable;
        private string iconSumAve;
        private string iconOrdList;
        /// <summary>
        /// Whether the sum and average rows are drawn, flipped by SumAverage.
        /// </summary>
        private bool isSumAve;
        private bool isOrderPlot;
        private bool isOrderTreatment;
        private bool isOrderAssess;
        private bool isOrderCombi;
        private string titleUpload;
        private bool isEnable;
        private string penUpload;
        private bool isVisibleMenssage1;
        private bool isVisibleMenssage2;
        private bool isVisibleMenssage3;
        private bool isYesEdit;
        private DateTime? selectedDate;
        private Xamarin.Plugin.Calendar.Models.EventCollection events;
        private DateTime monthYear = DateTime.Today;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties
        public Trial Trial
        {
            get { return trial; }
            set
            {
                if (trial != value)
                {
                    trial = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Trial)));
                }
            }
        }

        public string IconEditVal
        {
            get { return iconEditVal; }
            set
            {
                if (iconEditVal != value)
                {
                    iconEditVal = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconEditVal)));
                }
            }
        }

        public string TextPST
        {
            get { return textPST; }
            set
            {
                if (textPST != value)
                {
                    textPST = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextPST)));
                }
            }
        }

        public bool IsChangeValues
        {
            get { return isChangeValues; }
            set
            {
                if (isChangeValues != value)
                {
                    isChangeValues = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChangeValues)));
                }
            }
        }

        public bool VisibleTable
        {
            get { return visibleTable; }
            set
            {
                if (visibleTable != value)
                {
                    visibleTable = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleTable)));
                }
            }
        }

        public bool VisibleCalendar
        {
            get { return visibleCalendar; }
            set
            {
                if (visibleCalendar != value)
                {
                    visibleCalendar = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleCalendar)));
                }
            }
        }

        public bool IsRunning
        {
            get { return isRunning; }
            set
            {
                if (isRunning != value)
                {
                    isRunning = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunning)));
                }
            }
        }

        public bool IsWaiting2
        {
            get { return isWaiting2; }
            set
            {
                if (isWaiting2 != value)
                {
                    isWaiting2 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsWaiting2)));
                }
            }
        }

        public double WidthTable
        {
            get { return widthTable; }
            set
            {
                if (widthTable != value)
                {
                    widthTable = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WidthTable)));
                }
            }
        }

        public string IconSumAve
        {
            get { return iconSumAve; }
            set
            {
                if (iconSumAve != value)
                {
                    iconSumAve = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconSumAve)));
                }
            }
        }

        public string IconOrdList
        {
            get { return iconOrdList; }
            set
            {
                if (iconOrdList != value)
                {
                    iconOrdList = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconOrdList)));
                }
            }
        }

        public string TitleUpload
        {
            get { return titleUpload; }
            set
            {
                if (titleUpload != value)
                {
                    titleUpload = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TitleUpload)));
                }
            }
        }

        public bool IsEnable
        {
            get { return isEnable; }
            set
            {
                if (isEnable != value)
                {
                    isEnable = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnable)));
                }
            }
        }

        public string PenUpload
        {
            get { return penUpload; }
            set
            {
                if (penUpload != value)
                {
                    penUpload = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PenUpload)));
                }
            }
        }

        public bool IsVisibleMenssage1
        {
            get { return isVisibleMenssage1; }
            set
            {
                if (isVisibleMenssage1 != value)
                {
                    isVisibleMenssage1 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleMenssage1)));
                }
            }
        }

        public bool IsVisibleMenssage2
        {
            get { return isVisibleMenssage2; }
            set
            {
                if (isVisibleMenssage2 != value)
                {
                    isVisibleMenssage2 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleMenssage2)));
                }
            }
        }

        public bool IsVisibleMenssage3
        {
            get { return isVisibleMenssage3; }
            set
            {
                if (isVisibleMenssage3 != value)
                {
                    isVisibleMenssage3 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleMenssage3)));
                }
            }
        }

        public bool IsYesEdit
        {
            get { return isYesEdit; }
            set
            {
                if (isYesEdit != value)
                {
                    isYesEdit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsYesEdit)));
                }
            }
        }

        public DateTime? SelectedDate
        {
            get { return selectedDate; }
            set
            {
                if (selectedDate != value)
                {
                    selectedDate = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDate)));
                }
            }
        }

        public Xamarin.Plugin.Calendar.Models.EventCollection Events
        {
            get { return events; }
            set
            {
                if (events != value)
                {
                    events = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Events)));
                }
            }
        }

        public DateTime MonthYear
        {
            get { return monthYear; }
            set
            {
                if (monthYear != value)
                {
                    monthYear = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MonthYear)));
                }
            }
        }

        /// <summary>
        /// Order by assessment and order by combination exclude each other.
        /// </summary>
        public bool IsOrderAssess
        {
            get { return isOrderAssess; }
            set
            {
                if (isOrderAssess != value)
                {
                    isOrderAssess = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOrderAssess)));
                    // Setting the partner to the opposite enters its setter once, which stops
                    // there because this value then already matches, so the pair never loops.
                    IsOrderCombi = !value;
                }
            }
        }

        public bool IsOrderCombi
        {
            get { return isOrderCombi; }
            set
            {
                if (isOrderCombi != value)
                {
                    isOrderCombi = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOrderCombi)));
                    IsOrderAssess = !value;
                }
            }
        }

        /// <summary>
        /// Plot and treatment order exclude each other.
        /// </summary>
        public bool IsOrderPlot
        {
            get { return isOrderPlot; }
            set
            {
                if (isOrderPlot != value)
                {
                    isOrderPlot = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOrderPlot)));
                    IsOrderTreatment = !value;
                }
            }
        }

        /// <summary>
        /// Plot and treatment order exclude each other.
        /// </summary>
        public bool IsOrderTreatment
        {
            get { return isOrderTreatment; }
            set
            {
                if (isOrderTreatment != value)
                {
                    isOrderTreatment = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOrderTreatment)));
                    IsOrderPlot = !value;
                }
            }
        }

        /// <summary>
        /// Each read of these command properties wraps the method in a new RelayCommand with no
        /// CanExecute check.
        /// </summary>
        public ICommand ViewMens
        {
            get { return new RelayCommand(ViewMensCom); }
        }

        public ICommand comEditVal
        {
            get { return new RelayCommand(EditValues); }
        }

        public ICommand comSumAve
        {
            get { return new RelayCommand(SumAverage); }
        }

        public ICommand commOrderList
        {
            get { return new RelayCommand(OrderList); }
        }

        public ICommand ButCommandOrder
        {
            get { return new RelayCommand(OrderRows); }
        }

        public ICommand ButCommandCancelOrder
        {
            get { return new RelayCommand(CancelOrder); }
        }

        public ICommand CommandOrderAssComb
        {
            get { return new RelayCommand(OrderAssComb); }
        }

        public ICommand ButCommandOrderComb
        {
            get { return new RelayCommand(OrderCombinations); }
        }

        public ICommand ButCommand
        {
            get { return new RelayCommand(AcceptCombinations); }
        }

        public ICommand ButCommandCancel
        {
            get { return new RelayCommand(CancelCombinations); }
        }

        public ICommand ButCommandYesUpload
        {
            get { return new RelayCommand(YesUpload); }
        }

        public ICommand ButCommandNoUpload
        {
            get { return new RelayCommand(NoUpload); }
        }

        public ICommand ButCancelUpload
        {
            get { return new RelayCommand(CancelUpload); }
        }

        /// <summary>
        /// The assessments the analysis is limited to (those chosen in the calendar); null = all of the trial.
        /// </summary>
        public List<long> IdsAssessments { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// fromUpload is true when the analysis follows an upload run; it keeps the assessments
        /// chosen for the analysis that started the upload.
        /// </summary>
        public AssessmentAnalysisViewModel(Trial trial, bool fromUpload)
        {
            this.dataService = new DataService();
            this.Trial = trial;
            this.fromUpload = fromUpload;
            // Copies IdsAssessments from the instance MainViewModel.AssessmentAnalysis holds at
            // construction; when that is null, or for a fresh analysis, all assessments of the
            // trial are used.
            IdsAssessments = fromUpload ? MainViewModel.GetInstance().AssessmentAnalysis?.IdsAssessments : null;
            // Starts out of edit mode, with plot order and assessment order set, whose paired
            // setters turn treatment and combination order off.
            IconEditVal = "ic_fullscreen.png";
            TextPST = "P-T";
            IconSumAve = "ic_sum.png";
            IconOrdList = "ic_sort.png";
            VisibleTable = true;
            VisibleCalendar = false;
            IsOrderPlot = true;
            IsOrderAssess = true;
            IsYesEdit = true;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Loads the trial's assessments (those of IdsAssessments when set) with their combinations
        /// and stored values; orderCombi sorts the combinations by their text instead of by assessment.
        /// </summary>
        public async Task getDataAssessment(long trialId, bool orderCombi)
        {
            try
            {
                // Ordered by EvDate then EvNumber; this order fixes the assessment index used by
                // SortCombinations and the table.
                listAssessments = (await dataService.GetAssessmentsBD(trialId)).OrderBy(a => a.EvDate).ThenBy(a => a.EvNumber).ToList();
                if (IdsAssessments != null)
                {
                    listAssessments = listAssessments.Where(a => IdsAssessments.Contains(a.Id)).ToList();
                }
                // Values are loaded after the filter, so only the chosen assessments' values are
                // kept.
                await LoadValues();
                // Rebuilt from scratch on each call, so every combination starts unselected.
                listCombinations = new List<DataCombiAnalysis>();
                foreach (Assesment ass in listAssessments)
                {
                    // An assessment with no crops adds no combinations; organisms and combinations
                    // go in id order.
                    foreach (Crop crop in ass.Crops ?? new Crop[0])
                    {
                        foreach (Organism organism in crop.Organisms.OrderBy(o => o.Id))
                        {
                            foreach (Combination comb in organism.Combinations.OrderBy(c => c.Id))
                            {
                                // Kept by id for StoreValues; a repeated id keeps the last
                                // combination seen.
                                combinations[comb.Id] = comb;
                                DataCombiAnalysis data = new DataCombiAnalysis
                                {
                                    idAss = ass.Id,
                                    IdCombGr = comb.Id,
                                    Organism = organism.OrganismType.Name,
                                    Variety = crop.Variety,
                                    RatingType = comb.RatingType.Code,
                                    Meethod = comb.EvalMethodType.Name,
                                    Rated = comb.PartRated.PartRatedCode.Code,
                                    PhotoType = comb.PartRated.PhotoType.Code,
                                    SampleSize = comb.Sample_size,
                                    IdOrganism = organism.Id,
                                    Indication = organism.OrganismType.Indication,
                                    ColorFondSel = colorNoSel
                                };
                                listCombinations.Add(data);
                            }
                        }
                    }
                }
                // The sort mode is set, with the paired setter flipping IsOrderAssess, before
                // sorting.
                IsOrderCombi = orderCombi;
                SortCombinations();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
            }
        }

        private async Task LoadValues()
        {
            // A null result becomes an empty list, then rows are narrowed to the loaded
            // assessments.
            List<CombinationsBD> all = await dataService.GetAllValuesCombination() ?? new List<CombinationsBD>();
            valuesComb = all.Where(v => listAssessments.Any(a => a.Id == v.AssessmentId)).ToList();
        }

        /// <summary>
        /// By combination: text, then assessment; by assessment: assessment order, then organism and combination.
        /// </summary>
        private void SortCombinations()
        {
            if (IsOrderCombi)
            {
                // LINQ ordering is stable, so ties keep the order the list was built in; e.g. two
                // combinations with the same text come out in assessment order.
                listCombinations = listCombinations.OrderBy(c => c.DisplayData).ThenBy(c => listAssessments.FindIndex(a => a.Id == c.idAss)).ToList();
            }
            else
            {
                // By assessment index, then organism id, then combination id.
                listCombinations = listCombinations.OrderBy(c => listAssessments.FindIndex(a => a.Id == c.idAss)).ThenBy(c => c.IdOrganism).ThenBy(c => c.IdCombGr).ToList();
            }
        }

        /// <summary>
        /// Opens the analysis of the assessments chosen: when some of their samples or values are not
        /// uploaded yet, it first offers to upload them (PopupUploadMessageAnalysisView), else the
        /// combinations to analyse are offered (PopupAssCombination).
        /// </summary>
        public async Task OpenAnalysis(List<Assesment> chosen)
        {
            // The chosen assessments limit everything that follows, including the values and the
            // table.
            IdsAssessments = chosen.Select(a => a.Id).ToList();
            // false: the popup list starts ordered by assessment.
            await getDataAssessment(Trial.Id, false);
            bool pendingValues = false;
            bool pendingImages = false;
            foreach (Assesment ass in listAssessments)
            {
                // Pending values are rows not uploaded, not tied to an image, and longer than 3
                // characters, so an empty "[]" does not count.
                pendingValues |= (await dataService.GetCombinationBD(ass.Id)).Any(x => !x.IsUpload && !x.IsImage && x.Combination != null && x.Combination.Length > 3);
                // Pending images are samples still marked forUpload that hold a real picture.
                pendingImages |= (await dataService.GetSamplesBD(Trial.Id, ass.Id)).Any(x => x.forUpload && x.ImageLocal != "NoImages.png");
            }
            if (pendingValues || pendingImages)
            {
                TitleUpload = "There are Samples of these assessments not uploaded yet; upload them before the analysis:";
                // The popup shows a line for images and one for values, each only when that kind
                // is pending.
                IsVisibleMenssage1 = pendingImages;
                IsVisibleMenssage2 = pendingValues;
                IsVisibleMenssage3 = false;
                IsEnable = false;
                IsYesEdit = true;
                await PopupNavigation.Instance.PushAsync(new PopupUploadMessageAnalysisView(), true);
            }
            else
            {
                await PopupNavigation.Instance.PushAsync(new PopupAssCombination(), true);
            }
        }

        /// <summary>
        /// YES: the samples of the assessments are uploaded; at the end of the run the upload opens
        /// the analysis (EditAssessmentViewModel.SeeUploadMen with isUploadAnalysis).
        /// </summary>
        private async void YesUpload()
        {
            await ClosePopup();
            MainViewModel mainViewModel = MainViewModel.GetInstance();
            // Built on the first loaded assessment; the list has entries here because pending
            // items were found among them.
            mainViewModel.EditAssessment = new EditAssessmentViewModel(listAssessments[0], Trial);
            mainViewModel.EditAssessment.isUploadAnalysis = true;
            // ToList hands the upload a copy of the assessment list.
            await mainViewModel.EditAssessment.UploadAllSamples("TRIAL", Trial.Id, 0, listAssessments.ToList());
        }

        /// <summary>
        /// NO: the analysis opens with the values on the device, nothing is uploaded.
        /// </summary>
        private async void NoUpload()
        {
            await ClosePopup();
            await PopupNavigation.Instance.PushAsync(new PopupAssCombination(), true);
        }

        private async void CancelUpload()
        {
            await ClosePopup();
        }

        private async Task ClosePopup()
        {
            // Pops only when a popup is open, so a close with none open does nothing.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync(true);
            }
        }

        /// <summary>
        /// One row per combination in the popup; a tap selects it for the table or leaves it out
        /// (CANCEL puts back the choice the popup opened with).
        /// </summary>
        public void GetGridPopup(Grid assessCombiGrid)
        {
            // The choice is remembered only when a different grid comes in, i.e. the popup was
            // opened anew; redrawing the same grid after a sort keeps the first remembered choice,
            // so CANCEL still goes back to it.
            chosenBefore = assessCombiGrid == popupGrid ? chosenBefore : listCombinations.Where(c => c.ColorFondSel == colorSel).ToList();
            popupGrid = assessCombiGrid;
            assessCombiGrid.Children.Clear();
            assessCombiGrid.RowDefinitions.Clear();
            int row = 0;
            foreach (DataCombiAnalysis data in listCombinations)
            {
                Label label = new Label
                {
                    Text = EvNumber(data) + " " + data.DisplayData,
                    FontSize = 14,
                    Padding = 5,
                    BackgroundColor = Color.FromHex(data.ColorFondSel)
                };
                TapGestureRecognizer tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) =>
                {
                    // A tap flips ColorFondSel and recolors only this label, with no redraw.
                    data.ColorFondSel = data.ColorFondSel == colorSel ? colorNoSel : colorSel;
                    label.BackgroundColor = Color.FromHex(data.ColorFondSel);
                };
                label.GestureRecognizers.Add(tap);
                assessCombiGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // One column, one auto-height row per combination, in listCombinations order.
                assessCombiGrid.Children.Add(label, 0, row);
                row++;
            }
        }

        private async void OrderAssComb()
        {
            // The current orders are saved so cancelling the popup can restore them.
            orderBefore = (IsOrderPlot, IsOrderAssess);
            await PopupNavigation.Instance.PushAsync(new PopupOrderCombinations(), true);
        }

        /// <summary>
        /// Sorts the combinations of the popup as chosen in PopupOrderCombinations.
        /// </summary>
        private async void OrderCombinations()
        {
            await ClosePopup();
            // Sorts by the IsOrderCombi chosen in the popup, then redraws the popup list if one
            // was drawn.
            SortCombinations();
            if (popupGrid != null)
            {
                GetGridPopup(popupGrid);
            }
        }

        /// <summary>
        /// Restores both orders saved when the popup opened; the paired setters reset
        /// IsOrderTreatment and IsOrderCombi with them.
        /// </summary>
        private async void CancelOrder()
        {
            (IsOrderPlot, IsOrderAssess) = orderBefore;
            await ClosePopup();
        }

        /// <summary>
        /// ACCEPT in PopupAssCombination: the table of the chosen combinations, on the analysis page
        /// (opened when it is not shown yet).
        /// </summary>
        private async void AcceptCombinations()
        {
            await ClosePopup();
            IReadOnlyList<Page> stack = Application.Current.MainPage.Navigation.NavigationStack;
            // With the analysis page on top and a table drawn, the table is redrawn in place;
            // otherwise a new analysis page is pushed.
            if (stack.Count > 0 && stack[stack.Count - 1] is AssessmentAnalysisPage && dataGrid != null)
            {
                GetAllGridPlotTrain(dataGrid, headerGrid, rowGrid);
            }
            else
            {
                await Application.Current.MainPage.Navigation.PushAsync(new AssessmentAnalysisPage());
            }
        }

        private async void CancelCombinations()
        {
            // chosenBefore holds the same objects as listCombinations, so each combination gets
            // back the selection it had when the popup opened.
            listCombinations.ForEach(c => c.ColorFondSel = chosenBefore.Contains(c) ? colorSel : colorNoSel);
            await ClosePopup();
        }

        /// <summary>
        /// The corner of the table: choose the combinations again (not while values are edited).
        /// </summary>
        private async void ViewMensCom()
        {
            if (IconEditVal == "ic_save.png")
            {
                return;
            }
            await PopupNavigation.Instance.PushAsync(new PopupAssCombination(), true);
        }

        private async void OrderList()
        {
            // Same save as in OrderAssComb, for the plot and treatment order popup.
            orderBefore = (IsOrderPlot, IsOrderAssess);
            await PopupNavigation.Instance.PushAsync(new PopupOrderPlotTream(), true);
        }

        /// <summary>
        /// Rows in the order chosen in PopupOrderPlotTream.
        /// </summary>
        private async void OrderRows()
        {
            await ClosePopup();
            if (dataGrid != null)
            {
                GetAllGridPlotTrain(dataGrid, headerGrid, rowGrid);
            }
        }

        /// <summary>
        /// Shows or hides the sum and average rows of each treatment.
        /// </summary>
        private void SumAverage()
        {
            isSumAve = !isSumAve;
            IconSumAve = isSumAve ? "ic_list_alt.png" : "ic_sum.png";
            // Without a drawn table the flag only affects the next draw.
            if (dataGrid != null)
            {
                GetAllGridPlotTrain(dataGrid, headerGrid, rowGrid);
            }
        }

        /// <summary>
        /// The edit icon turns the cells into entries; the save icon stores what was changed.
        /// </summary>
        private async void EditValues()
        {
            if (IconEditVal == "ic_save.png")
            {
                // Saving: values are stored, then edit mode ends, which clears the changes and
                // redraws.
                await StoreValues();
                TextPST = "P-T";
                ExitValueGrid();
            }
            else
            {
                // The icon itself turns on edit mode; the redraw then shows entries instead of
                // labels.
                IconEditVal = "ic_save.png";
                TextPST = "Edit";
                if (dataGrid != null)
                {
                    GetAllGridPlotTrain(dataGrid, headerGrid, rowGrid);
                }
            }
        }

        /// <summary>
        /// One assessment of the table in detail (EditAssessmentAnalysisPage).
        /// </summary>
        private async void OpenAssessment(long idAss)
        {
            Assesment ass = listAssessments.FirstOrDefault(a => a.Id == idAss);
            // Nothing opens while editing, or for an assessment that is no longer loaded.
            if (ass == null || IconEditVal == "ic_save.png")
            {
                return;
            }
            MainViewModel.GetInstance().EditAssessmentAnalysis = new EditAssessmentAnalysisViewModel(ass, Trial);
            await Application.Current.MainPage.Navigation.PushAsync(new EditAssessmentAnalysisPage());
        }

        /// <summary>
        /// Fills the table: a column per selected combination (all when none is selected), a row
        /// per plot ("plot-treatment") in the order chosen, and in each cell the mean value of the
        /// plot's samples (an entry while editing); with sum/average on, two rows per treatment follow.
        /// A tap on a column header opens that assessment.
        /// </summary>
        public void GetAllGridPlotTrain(Grid allPlotTrainGrid, Grid allCabeceraGrid, Grid allRowGrid)
        {
            // The grids are kept so commands can redraw later without the page.
            dataGrid = allPlotTrainGrid;
            headerGrid = allCabeceraGrid;
            rowGrid = allRowGrid;
            // Children and row and column definitions of all three grids are cleared, so each call
            // draws from empty.
            foreach (Grid grid in new[] { dataGrid, headerGrid, rowGrid })
            {
                grid.Children.Clear();
                grid.RowDefinitions.Clear();
                grid.ColumnDefinitions.Clear();
            }
            if (Trial == null || Trial.Plots == null)
            {
                return;
            }
            // The selection comes from ColorFondSel; with nothing selected every combination gets
            // a column.
            List<DataCombiAnalysis> columns = listCombinations.Where(c => c.ColorFondSel == colorSel).ToList();
            if (columns.Count == 0)
            {
                columns = listCombinations;
            }
            bool editing = IconEditVal == "ic_save.png";
            // Treatment order sorts by TreatNumber then plot number, e.g. plots 101 (T2), 102
            // (T1), 103 (T1) give 102, 103, 101; otherwise by plot number only.
            List<Plot> plots = IsOrderTreatment ? Trial.Plots.OrderBy(p => p.TreatNumber).ThenBy(p => p.Number).ToList() : Trial.Plots.OrderBy(p => p.Number).ToList();
            // 120 per column, the same as each cell's WidthRequest.
            WidthTable = 120 * columns.Count;
            for (int c = 0; c < columns.Count; c++)
            {
                // Declared inside the loop, so each header's tap handler opens its own column's
                // assessment.
                long idAss = columns[c].idAss;
                Label header = new Label { Text = EvNumber(columns[c]) + Environment.NewLine + columns[c].DisplayData, FontSize = 12, WidthRequest = 120 };
                TapGestureRecognizer tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) => OpenAssessment(idAss);
                header.GestureRecognizers.Add(tap);
                headerGrid.Children.Add(header, c, 0);
            }
            int r = 0;
            foreach (Plot plot in plots)
            {
                // The row label is plot number and treatment, e.g. "101-2".
                rowGrid.Children.Add(new Label { Text = plot.Number + "-" + plot.TreatNumber, FontSize = 12 }, 0, r);
                for (int c = 0; c < columns.Count; c++)
                {
                    string value = CellValue(columns[c], plot.Number);
                    if (editing)
                    {
                        // The placeholder is plot/column, e.g. "101/3" for the third column; Text
                        // is set before the handler is attached, so filling the cell records no
                        // change.
                        Entry entry = new Entry { Text = value, Placeholder = plot.Number + "/" + (c + 1), Keyboard = Keyboard.Numeric, FontSize = 12, WidthRequest = 120 };
                        // Locals captured by the handler, so each entry reports its own column and
                        // plot.
                        DataCombiAnalysis column = columns[c];
                        Plot cellPlot = plot;
                        // TextChanged fires on every keystroke; ChangeValue keeps only the latest
                        // text per cell.
                        entry.TextChanged += (s, e) => ChangeValue(column, cellPlot, e.NewTextValue);
                        dataGrid.Children.Add(entry, c, r);
                    }
                    else
                    {
                        dataGrid.Children.Add(new Label { Text = value, FontSize = 12, WidthRequest = 120 }, c, r);
                    }
                }
                r++;
            }
            if (isSumAve)
            {
                // After all plot rows, one Sum and one Ave row per treatment, in treatment-number
                // order.
                foreach (IGrouping<long, Plot> treatment in plots.GroupBy(p => p.TreatNumber).OrderBy(g => g.Key))
                {
                    rowGrid.Children.Add(new Label { Text = "T" + treatment.Key + " Sum", FontSize = 12, FontAttributes = FontAttributes.Bold }, 0, r);
                    rowGrid.Children.Add(new Label { Text = "T" + treatment.Key + " Ave", FontSize = 12, FontAttributes = FontAttributes.Bold }, 0, r + 1);
                    for (int line = 0; line < 2; line++)
                    {
                        for (int c = 0; c < columns.Count; c++)
                        {
                            List<decimal> values = new List<decimal>();
                            foreach (Plot plot in treatment)
                            {
                                // Only cells that parse as numbers in the current culture count,
                                // e.g. 2, 4 and an empty cell give Sum 6 and Ave 3.
                                if (decimal.TryParse(CellValue(columns[c], plot.Number), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal v))
                                {
                                    values.Add(v);
                                }
                            }
                            // Up to two decimals; a treatment with no numbers gets an empty cell.
                            string text = values.Count == 0 ? "" : (line == 0 ? values.Sum() : values.Average()).ToString("0.##", CultureInfo.CurrentCulture);
                            dataGrid.Children.Add(new Label { Text = text, FontSize = 12, FontAttributes = FontAttributes.Bold, WidthRequest = 120 }, c, r);
                        }
                        r++;
                    }
                }
            }
        }

        /// <summary>
        /// The value shown in a cell: the one typed while editing, else the mean of the stored samples.
        /// </summary>
        private string CellValue(DataCombiAnalysis column, long numPlot)
        {
            // A typed text, even an empty one, replaces the stored mean while it is in
            // changedValues.
            CombinationsBD changed = changedValues.FirstOrDefault(v => v.AssessmentId == column.idAss && v.NumPlot == numPlot && v.Id == column.IdCombGr);
            return changed != null ? changed.Combination : MeanValue(valuesComb, column.idAss, column.IdCombGr, numPlot);
        }

        /// <summary>
        /// Keeps a value typed in the table (Id = combination, Combination = the text) until it is saved.
        /// </summary>
        private void ChangeValue(DataCombiAnalysis column, Plot plot, string text)
        {
            // Any earlier text for the same cell is replaced, keeping one entry per cell.
            changedValues.RemoveAll(v => v.AssessmentId == column.idAss && v.NumPlot == plot.Number && v.Id == column.IdCombGr);
            changedValues.Add(new CombinationsBD { Id = column.IdCombGr, AssessmentId = column.idAss, NumPlot = plot.Number, PlotId = plot.Id, NumTreatment = plot.TreatNumber, Combination = text ?? "" });
            // Marks the page as having unsaved changes.
            IsChangeValues = true;
        }

        /// <summary>
        /// Stores the values typed: each sample of the plot holding the combination gets the value
        /// (sample 1 when the plot has none), as a value pending upload.
        /// </summary>
        private async Task StoreValues()
        {
            foreach (CombinationsBD change in changedValues)
            {
                // The id must have been loaded by getDataAssessment; the dictionary indexer throws
                // otherwise.
                Combination comb = combinations[change.Id];
                decimal? value = null;
                // A number is stored, a blank text removes the value, and any other text is
                // skipped, leaving the cell as it was; e.g. "abc" changes nothing.
                if (decimal.TryParse(change.Combination, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal v))
                {
                    value = v;
                }
                else if (change.Combination.Trim() != "")
                {
                    continue;
                }
                // Every sample row of that plot and part rated gets the same value.
                List<CombinationsBD> rows = valuesComb.Where(x => x.AssessmentId == change.AssessmentId && x.NumPlot == change.NumPlot && x.PartRateId == comb.PartRated.Id).ToList();
                if (rows.Count == 0)
                {
                    // With no row yet, a new sample 1 row starts from an empty list.
                    rows.Add(new CombinationsBD { AssessmentId = change.AssessmentId, NumPlot = change.NumPlot, NumSample = 1, PlotId = change.PlotId, NumTreatment = change.NumTreatment, PartRateId = comb.PartRated.Id, PartRated = comb.PartRated.Name, Combination = "[]" });
                }
                foreach (CombinationsBD row in rows)
                {
                    // Values of other combinations in the row are kept; only this combination's
                    // entry is replaced or removed.
                    List<CombinationValue> combVal = string.IsNullOrEmpty(row.Combination) ? new List<CombinationValue>() : JsonConvert.DeserializeObject<List<CombinationValue>>(row.Combination);
                    combVal.RemoveAll(x => x.Id == change.Id);
                    if (value != null)
                    {
                        combVal.Add(new CombinationValue { Id = change.Id, Value = value });
                    }
                    row.Combination = JsonConvert.SerializeObject(combVal);
                    // Marked not uploaded, so the row counts as pending again.
                    row.IsUpload = false;
                    // The row goes to both data service calls, the first keyed by assessment,
                    // plot, sample and part rated.
                    await dataService.InserOrReplaceCombinationWithSample(row, row.AssessmentId, row.NumPlot, row.NumSample, row.PartRateId);
                    await dataService.InserOrReplaceCombination(row);
                }
            }
            // Changes are cleared and values reloaded, so the table shows the stored means.
            changedValues.Clear();
            await LoadValues();
        }

        /// <summary>
        /// Leaving the page while editing: asks whether the values typed are stored, then leaves
        /// the edit mode.
        /// </summary>
        public async void SaveValueGrid()
        {
            // Asks only when something was typed; "No" drops the changes.
            if (changedValues.Count > 0 && await Application.Current.MainPage.DisplayAlert("Assessment Analysis", "Do you want to save the changed values?", "Yes", "No"))
            {
                await StoreValues();
            }
            ExitValueGrid();
        }

        /// <summary>
        /// Leaves the edit mode, dropping the changes not saved.
        /// </summary>
        public void ExitValueGrid()
        {
            changedValues.Clear();
            IsChangeValues = false;
            IconEditVal = "ic_fullscreen.png";
            if (dataGrid != null)
            {
                GetAllGridPlotTrain(dataGrid, headerGrid, rowGrid);
            }
        }

        private string EvNumber(DataCombiAnalysis data)
        {
            // Null when the assessment is not loaded, which shows as nothing in the joined text.
            return listAssessments.FirstOrDefault(a => a.Id == data.idAss)?.EvNumber;
        }

        /// <summary>
        /// Mean of the values stored for combination idComb in the samples of one plot, "" if none.
        /// </summary>
        public static string MeanValue(List<CombinationsBD> valuesComb, long idAss, long idComb, long numPlot)
        {
            List<decimal> values = new List<decimal>();
            // Rows of that assessment and plot with more than 3 characters are read as arrays of
            // CombinationValue, whatever their part rated or sample.
            foreach (CombinationsBD comb in valuesComb.Where(v => v.AssessmentId == idAss && v.NumPlot == numPlot && v.Combination != null && v.Combination.Length > 3))
            {
                CombinationValue[] combVal = JsonConvert.DeserializeObject<CombinationValue[]>(comb.Combination);
                values.AddRange(combVal.Where(v => v.Id == idComb && v.Value != null).Select(v => v.Value.Value));
            }
            // Average with up to two decimals in the current culture, e.g. 2, 3 and 3 give "2.67".
            return values.Count == 0 ? "" : values.Average().ToString("0.##", CultureInfo.CurrentCulture);
        }
        #endregion
    }
}
