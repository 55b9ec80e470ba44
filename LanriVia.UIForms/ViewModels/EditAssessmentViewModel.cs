/*
 * Backs the page that edits one assessment of a trial. Its bound properties raise PropertyChanged
 * only when a value changes. The methods step through plots, samples and parts rated (SSU/PR),
 * storing the entered values per plot, sample and part rated through dataService, and they count
 * stored records to decide when a plot or the whole assessment is complete. The upload chain walks
 * ListAssessment with IndListAss, first through samples and then through general views, and in an
 * "ALL" run it continues into later trials of AllListAssessment. The chain moves on only when a
 * popup is open on PopupNavigation's stack.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using LanriVia.UIForms.Services;
using LanriVia.UIForms.Views;
using GalaSoft.MvvmLight.Command;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Point = System.Drawing.Point;


namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel: INotifyPropertyChanged {

        #region Attributes

        private ApiService apiService;
        /// <summary>
        /// Backs every device read and write shown here: stored combinations, samples of an
        /// assessment, and the assessment list of a trial.
        /// </summary>
        private DataService dataService;
        private CameraService cameraService;
        /// <summary>
        /// The trial being edited. Plots.Length multiplied by each group's SamplesPlot gives the
        /// expected sample total. FirstIncompletePlot walks Plots in number order. SeeUploadMen
        /// passes the trial to the analysis view model.
        /// </summary>
        private Trial trial;
        /// <summary>
        /// Samples of the assessment as last loaded. SaveCombintationSample finds the current plot
        /// and sample in it, and the completion checks count its entries that have no values.
        /// SeeCompletedPlot returns early when it is null, and the parameterless
        /// SeeMensajeNoImageNoValue returns true.
        /// </summary>
        private List<Sample> _samples;
        /// <summary>
        /// Compared with "ALL" at every end of a trial's list. Only in an "ALL" run, and only while
        /// AllListAssessment is set, does the chain go on to the next trial or to the trial's
        /// general views.
        /// </summary>
        private string typeUploadIV;
        private long idTrialIV;
        private long idAssessmentIV;
        /// <summary>
        /// buttonON and buttonSel hold the same colour string; buttonOFF holds a different one.
        /// </summary>
        private string buttonON = "#65AC1E";
        private string buttonSel = "#65AC1E";
        private string buttonOFF = "#6E6E6E";
        private string _iconAddOrgPre;
        private string _nameOrgaSel;
        private string _typeSel;
        private string _CalSel;
        private string ssuSelect;
        /// <summary>
        /// Backs CodePopup, the trial code passed with IdTrial and IdAssessment when a sample chain
        /// in "ALL" mode moves to general views, and to UploadGeneralImage.
        /// </summary>
        private string codePopup;
        private string descriptionEvalution;
        /// <summary>
        /// The Enabled* fields hold strings rather than bools. Each one backs the bound property of
        /// the same name below.
        /// </summary>
        private string enabledBut;
        private string enabledCalc;
        private string enabledCrop;
        private string enabledEvalName;
        private string enabledInd;
        private string enabledOrg;
        private string enabledOrgPred;
        private string enabledOrgType;
        private string enabledPart;
        private string enabledType;
        private string enableSampleSizeUnit;
        /// <summary>
        /// entryGSFrom and entryGSTo hold the growth-stage range typed into the change popup.
        /// CommandChangeGS sends them to the server and then copies them onto the matching crop or
        /// organism.
        /// </summary>
        private string entryGSFrom;
        private string entryGSTo;
        private string evalName;
        private string evNumberPopup;
        private string iconCamara;
        private string iconCombination;
        private string iconUpload;
        private string imageFullScreen;
        private string imageUpload;
        private string nameCalc;
        private string nameCrop;
        private string nameIndication;
        private string nameOrganismo;
        private string nameOrganismoType;
        private string namePart;
        private string nameType;
        private string numImageGen;
        private string penUpload;
        private string plotCarrusel;
        private string prCarrusel;
        private string rowCarrusel;
        private string rowSpanCarrusel;
        private string sampleCarrusel;
        private string sampleSizeUnit;
        private string subTitleChangeGs;
        private string textUpdateGeneral;
        private string titleChangeGs;
        private string titleSelect;
        private string titleUpload;
        private string treatCarrusel;
        private string txtTitle;
        private string valueGsFrom;
        private string valueGsto;
        private string valueSampleSize;
        private string valueSubSampleSize;
        private string variety;
        /// <summary>
        /// Backs IndicatorMessageEdit. It is true while an upload from a popup runs and is cleared
        /// when the chain moves on or ends.
        /// </summary>
        private bool indicatorMessageEdit;
        private bool isEnable;
        private bool isRunning;
        private bool isVisibleVariety;
        private bool isWaiting;
        private bool visibleAddOrganism;
        private bool visibleAddValueSample;
        private bool visibleGsAddOrganism;
        private bool visibleOrganismType;
        private int sizePhoto;
        private int valueClass;
        private Assesment assesment;
        private List<EditCombination> dataCombination;
        /// <summary>
        /// Holds GroupsSamplesPLot. Each group gives a part rated name (PartRates), its id
        /// (IdPartRated) and its samples per plot (SamplesPlot). The SSU/PR switches and every
        /// completion total read these groups.
        /// </summary>
        private EditAssessmentClass dateAssessment;
        private List<string> listElements;
        /// <summary>
        /// Entries and the current index of the carousel. The MyPosition setter refreshes the
        /// header labels when the index changes.
        /// </summary>
        private List<CarouselData> myDataSource;
        private int myPosition;

        #endregion

        #region Properties

        /// <summary>
        /// The setters below compare with the backing field first, so assigning an equal value
        /// raises nothing. MyPosition is the only exception.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each property here compares with its field, assigns, then raises PropertyChanged with
        /// its own name. Methods that assign the field directly, as several do with numPlotCom or
        /// numSampCom, raise no notification.
        /// </summary>
        public string CodePopup
        {
            get { return codePopup; }
            set
            {
                if (codePopup != value)
                {
                    codePopup = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CodePopup)));
                }
            }
        }

        public string DescriptionEvalution
        {
            get { return descriptionEvalution; }
            set
            {
                if (descriptionEvalution != value)
                {
                    descriptionEvalution = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DescriptionEvalution)));
                }
            }
        }

        public string EnabledBut
        {
            get { return enabledBut; }
            set
            {
                if (enabledBut != value)
                {
                    enabledBut = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledBut)));
                }
            }
        }

        public string EnabledCalc
        {
            get { return enabledCalc; }
            set
            {
                if (enabledCalc != value)
                {
                    enabledCalc = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledCalc)));
                }
            }
        }

        public string EnabledCrop
        {
            get { return enabledCrop; }
            set
            {
                if (enabledCrop != value)
                {
                    enabledCrop = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledCrop)));
                }
            }
        }

        public string EnabledEvalName
        {
            get { return enabledEvalName; }
            set
            {
                if (enabledEvalName != value)
                {
                    enabledEvalName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledEvalName)));
                }
            }
        }

        public string EnabledInd
        {
            get { return enabledInd; }
            set
            {
                if (enabledInd != value)
                {
                    enabledInd = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledInd)));
                }
            }
        }

        public string EnabledOrg
        {
            get { return enabledOrg; }
            set
            {
                if (enabledOrg != value)
                {
                    enabledOrg = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledOrg)));
                }
            }
        }

        public string EnabledOrgPred
        {
            get { return enabledOrgPred; }
            set
            {
                if (enabledOrgPred != value)
                {
                    enabledOrgPred = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledOrgPred)));
                }
            }
        }

        public string EnabledOrgType
        {
            get { return enabledOrgType; }
            set
            {
                if (enabledOrgType != value)
                {
                    enabledOrgType = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledOrgType)));
                }
            }
        }

        public string EnabledPart
        {
            get { return enabledPart; }
            set
            {
                if (enabledPart != value)
                {
                    enabledPart = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledPart)));
                }
            }
        }

        public string EnabledType
        {
            get { return enabledType; }
            set
            {
                if (enabledType != value)
                {
                    enabledType = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledType)));
                }
            }
        }

        /// <summary>
        /// Like the other Enable* and Enabled* properties, this is a string that the view binds to,
        /// not a bool.
        /// </summary>
        public string EnableSampleSizeUnit
        {
            get { return enableSampleSizeUnit; }
            set
            {
                if (enableSampleSizeUnit != value)
                {
                    enableSampleSizeUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnableSampleSizeUnit)));
                }
            }
        }

        public string EntryGSFrom
        {
            get { return entryGSFrom; }
            set
            {
                if (entryGSFrom != value)
                {
                    entryGSFrom = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EntryGSFrom)));
                }
            }
        }

        public string EntryGSTo
        {
            get { return entryGSTo; }
            set
            {
                if (entryGSTo != value)
                {
                    entryGSTo = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EntryGSTo)));
                }
            }
        }

        public string EvalName
        {
            get { return evalName; }
            set
            {
                if (evalName != value)
                {
                    evalName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EvalName)));
                }
            }
        }

        /// <summary>
        /// Evaluation number shown in the upload popups. It is passed with CodePopup when a sample
        /// chain moves to the trial's general views.
        /// </summary>
        public string EvNumberPopup
        {
            get { return evNumberPopup; }
            set
            {
                if (evNumberPopup != value)
                {
                    evNumberPopup = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EvNumberPopup)));
                }
            }
        }

        public string IconCamara
        {
            get { return iconCamara; }
            set
            {
                if (iconCamara != value)
                {
                    iconCamara = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconCamara)));
                }
            }
        }

        public string IconCombination
        {
            get { return iconCombination; }
            set
            {
                if (iconCombination != value)
                {
                    iconCombination = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconCombination)));
                }
            }
        }

        public string IconUpload
        {
            get { return iconUpload; }
            set
            {
                if (iconUpload != value)
                {
                    iconUpload = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconUpload)));
                }
            }
        }

        public string ImageFullScreen
        {
            get { return imageFullScreen; }
            set
            {
                if (imageFullScreen != value)
                {
                    imageFullScreen = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageFullScreen)));
                }
            }
        }

        public string ImageUpload
        {
            get { return imageUpload; }
            set
            {
                if (imageUpload != value)
                {
                    imageUpload = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageUpload)));
                }
            }
        }

        public string NameCalc
        {
            get { return nameCalc; }
            set
            {
                if (nameCalc != value)
                {
                    nameCalc = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameCalc)));
                }
            }
        }

        public string NameCrop
        {
            get { return nameCrop; }
            set
            {
                if (nameCrop != value)
                {
                    nameCrop = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameCrop)));
                }
            }
        }

        public string NameIndication
        {
            get { return nameIndication; }
            set
            {
                if (nameIndication != value)
                {
                    nameIndication = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameIndication)));
                }
            }
        }

        public string NameOrganismo
        {
            get { return nameOrganismo; }
            set
            {
                if (nameOrganismo != value)
                {
                    nameOrganismo = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameOrganismo)));
                }
            }
        }

        public string NameOrganismoType
        {
            get { return nameOrganismoType; }
            set
            {
                if (nameOrganismoType != value)
                {
                    nameOrganismoType = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameOrganismoType)));
                }
            }
        }

        public string NamePart
        {
            get { return namePart; }
            set
            {
                if (namePart != value)
                {
                    namePart = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NamePart)));
                }
            }
        }

        public string NameType
        {
            get { return nameType; }
            set
            {
                if (nameType != value)
                {
                    nameType = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameType)));
                }
            }
        }

        public string NumImageGen
        {
            get { return numImageGen; }
            set
            {
                if (numImageGen != value)
                {
                    numImageGen = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumImageGen)));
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

        public string PlotCarrusel
        {
            get { return plotCarrusel; }
            set
            {
                if (plotCarrusel != value)
                {
                    plotCarrusel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlotCarrusel)));
                }
            }
        }

        public string PRCarrusel
        {
            get { return prCarrusel; }
            set
            {
                if (prCarrusel != value)
                {
                    prCarrusel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PRCarrusel)));
                }
            }
        }

        public string RowCarrusel
        {
            get { return rowCarrusel; }
            set
            {
                if (rowCarrusel != value)
                {
                    rowCarrusel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowCarrusel)));
                }
            }
        }

        public string RowSpanCarrusel
        {
            get { return rowSpanCarrusel; }
            set
            {
                if (rowSpanCarrusel != value)
                {
                    rowSpanCarrusel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowSpanCarrusel)));
                }
            }
        }

        public string SampleCarrusel
        {
            get { return sampleCarrusel; }
            set
            {
                if (sampleCarrusel != value)
                {
                    sampleCarrusel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SampleCarrusel)));
                }
            }
        }

        public string SampleSizeUnit
        {
            get { return sampleSizeUnit; }
            set
            {
                if (sampleSizeUnit != value)
                {
                    sampleSizeUnit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SampleSizeUnit)));
                }
            }
        }

        public string SubTitleChangeGs
        {
            get { return subTitleChangeGs; }
            set
            {
                if (subTitleChangeGs != value)
                {
                    subTitleChangeGs = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SubTitleChangeGs)));
                }
            }
        }

        /// <summary>
        /// Name of the part rated shown in the edit-combination popup. GoChangeSuuPr and
        /// ChangeSuuPrIncomp set it together with numMaxSample and partRatesId, and the three must
        /// change together, because SaveCombination keys the record by partRatesId but stores this
        /// name.
        /// </summary>
        public string SuuPR
        {
            get { return ssuPR; }
            set
            {
                if (ssuPR != value)
                {
                    ssuPR = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SuuPR)));
                }
            }
        }

        public string TextUpdateGeneral
        {
            get { return textUpdateGeneral; }
            set
            {
                if (textUpdateGeneral != value)
                {
                    textUpdateGeneral = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextUpdateGeneral)));
                }
            }
        }

        public string TitleChangeGs
        {
            get { return titleChangeGs; }
            set
            {
                if (titleChangeGs != value)
                {
                    titleChangeGs = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TitleChangeGs)));
                }
            }
        }

        public string TitleSelect
        {
            get { return titleSelect; }
            set
            {
                if (titleSelect != value)
                {
                    titleSelect = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TitleSelect)));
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

        public string TreatCarrusel
        {
            get { return treatCarrusel; }
            set
            {
                if (treatCarrusel != value)
                {
                    treatCarrusel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TreatCarrusel)));
                }
            }
        }

        /// <summary>
        /// This text is also the first option of the secondary menu. MenuSecundary compares the
        /// chosen option with it, so whatever it holds selects goChangeSampleGeneral.
        /// </summary>
        public string TxtChangeSamGen
        {
            get { return _txtChangeSamGen; }
            set
            {
                if (_txtChangeSamGen != value)
                {
                    _txtChangeSamGen = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TxtChangeSamGen)));
                }
            }
        }

        public string TxtTitle
        {
            get { return txtTitle; }
            set
            {
                if (txtTitle != value)
                {
                    txtTitle = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TxtTitle)));
                }
            }
        }

        public string ValueGsFrom
        {
            get { return valueGsFrom; }
            set
            {
                if (valueGsFrom != value)
                {
                    valueGsFrom = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueGsFrom)));
                }
            }
        }

        public string ValueGsto
        {
            get { return valueGsto; }
            set
            {
                if (valueGsto != value)
                {
                    valueGsto = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueGsto)));
                }
            }
        }

        public string ValueSampleSize
        {
            get { return valueSampleSize; }
            set
            {
                if (valueSampleSize != value)
                {
                    valueSampleSize = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueSampleSize)));
                }
            }
        }

        public string ValueSubSampleSize
        {
            get { return valueSubSampleSize; }
            set
            {
                if (valueSubSampleSize != value)
                {
                    valueSubSampleSize = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueSubSampleSize)));
                }
            }
        }

        public string Variety
        {
            get { return variety; }
            set
            {
                if (variety != value)
                {
                    variety = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Variety)));
                }
            }
        }

        /// <summary>
        /// True while CommandYesUploadEdit or CommandYesUploadGeneralEdit is uploading. The NO
        /// paths and the end of the chain set it back to false.
        /// </summary>
        public bool IndicatorMessageEdit
        {
            get { return indicatorMessageEdit; }
            set
            {
                if (indicatorMessageEdit != value)
                {
                    indicatorMessageEdit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IndicatorMessageEdit)));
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

        public bool IsGeneralImage
        {
            get { return isGeneralImage; }
            set
            {
                if (isGeneralImage != value)
                {
                    isGeneralImage = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsGeneralImage)));
                }
            }
        }

        public bool IsImage
        {
            get { return isImage; }
            set
            {
                if (isImage != value)
                {
                    isImage = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsImage)));
                }
            }
        }

        /// <summary>
        /// CommandOkDialog and CommandSeeValues set this to false when the information popup
        /// closes.
        /// </summary>
        public bool IsOkEdit
        {
            get { return _isOkEdit; }
            set
            {
                if (_isOkEdit != value)
                {
                    _isOkEdit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOkEdit)));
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

        public bool IsSampleImages
        {
            get { return isSampleImages; }
            set
            {
                if (isSampleImages != value)
                {
                    isSampleImages = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSampleImages)));
                }
            }
        }

        /// <summary>
        /// When true, SaveCombination and CommandNextSample store nothing for the sample on screen.
        /// SaveCombintationSample sets it to the inverse of the found sample's forUpload flag.
        /// </summary>
        public bool IsUpload
        {
            get { return isUpload; }
            set
            {
                if (isUpload != value)
                {
                    isUpload = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUpload)));
                }
            }
        }

        public bool IsVisibleCarrusel
        {
            get { return isVisibleCarrusel; }
            set
            {
                if (isVisibleCarrusel != value)
                {
                    isVisibleCarrusel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleCarrusel)));
                }
            }
        }

        public bool IsVisibleMenssage1
        {
            get { return _isVisibleMenssage1; }
            set
            {
                if (_isVisibleMenssage1 != value)
                {
                    _isVisibleMenssage1 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleMenssage1)));
                }
            }
        }

        public bool IsVisibleMenssage2
        {
            get { return _isVisibleMenssage2; }
            set
            {
                if (_isVisibleMenssage2 != value)
                {
                    _isVisibleMenssage2 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleMenssage2)));
                }
            }
        }

        public bool IsVisibleMenssage3
        {
            get { return _isVisibleMenssage3; }
            set
            {
                if (_isVisibleMenssage3 != value)
                {
                    _isVisibleMenssage3 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleMenssage3)));
                }
            }
        }

        public bool IsVisibleVariety
        {
            get { return isVisibleVariety; }
            set
            {
                if (isVisibleVariety != value)
                {
                    isVisibleVariety = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisibleVariety)));
                }
            }
        }

        public bool IsWaiting
        {
            get { return isWaiting; }
            set
            {
                if (isWaiting != value)
                {
                    isWaiting = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsWaiting)));
                }
            }
        }

        /// <summary>
        /// False while CommandYesUploadEdit uploads, and true again once the popup has closed. The
        /// two dialog commands also set it back to true.
        /// </summary>
        public bool IsYesEdit
        {
            get { return _isYesEdit; }
            set
            {
                if (_isYesEdit != value)
                {
                    _isYesEdit = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsYesEdit)));
                }
            }
        }

        /// <summary>
        /// When true, NO in the upload question only closes the popup, and the chain stays on the
        /// same assessment (see CommandNoUploadEditCompRep).
        /// </summary>
        public bool RepeatMessage
        {
            get { return _repeatMessage; }
            set
            {
                if (_repeatMessage != value)
                {
                    _repeatMessage = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RepeatMessage)));
                }
            }
        }

        public bool VisibleAddOrganism
        {
            get { return visibleAddOrganism; }
            set
            {
                if (visibleAddOrganism != value)
                {
                    visibleAddOrganism = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleAddOrganism)));
                }
            }
        }

        public bool VisibleAddValueSample
        {
            get { return visibleAddValueSample; }
            set
            {
                if (visibleAddValueSample != value)
                {
                    visibleAddValueSample = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleAddValueSample)));
                }
            }
        }

        public bool VisibleChecImg
        {
            get { return _visibleChecImg; }
            set
            {
                if (_visibleChecImg != value)
                {
                    _visibleChecImg = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleChecImg)));
                }
            }
        }

        public bool VisibleGsAddOrganism
        {
            get { return visibleGsAddOrganism; }
            set
            {
                if (visibleGsAddOrganism != value)
                {
                    visibleGsAddOrganism = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleGsAddOrganism)));
                }
            }
        }

        public bool VisibleOrganismType
        {
            get { return visibleOrganismType; }
            set
            {
                if (visibleOrganismType != value)
                {
                    visibleOrganismType = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleOrganismType)));
                }
            }
        }

        /// <summary>
        /// Plot, sample and treatment numbers of the combination on screen. Together with
        /// partRatesId they key the stored record. CommandNextSample increments NumSampCom before
        /// ChangePlot receives the plot and sample.
        /// </summary>
        public long NumPlotCom
        {
            get { return numPlotCom; }
            set
            {
                if (numPlotCom != value)
                {
                    numPlotCom = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumPlotCom)));
                }
            }
        }

        public long NumSampCom
        {
            get { return numSampCom; }
            set
            {
                if (numSampCom != value)
                {
                    numSampCom = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumSampCom)));
                }
            }
        }

        public long TreatmentCom
        {
            get { return treatmentCom; }
            set
            {
                if (treatmentCom != value)
                {
                    treatmentCom = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TreatmentCom)));
                }
            }
        }

        public int SizePhoto
        {
            get { return sizePhoto; }
            set
            {
                if (sizePhoto != value)
                {
                    sizePhoto = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SizePhoto)));
                }
            }
        }

        public int ValueClass
        {
            get { return valueClass; }
            set
            {
                if (valueClass != value)
                {
                    valueClass = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueClass)));
                }
            }
        }

        /// <summary>
        /// The assessment being edited. Its Id keys every combination read and write.
        /// CommandChangeGS reads its User and EvDate to decide whether the data stays editable.
        /// </summary>
        public Assesment Assesment
        {
            get { return assesment; }
            set
            {
                if (assesment != value)
                {
                    assesment = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Assesment)));
                }
            }
        }

        public List<EditCombination> DataCombination
        {
            get { return dataCombination; }
            set
            {
                if (dataCombination != value)
                {
                    dataCombination = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DataCombination)));
                }
            }
        }

        /// <summary>
        /// Holds the groups of samples per plot that drive SSU/PR selection and completion
        /// counting. IsComplentsSamplesPlots treats a null value, or null groups, as not complete.
        /// </summary>
        public EditAssessmentClass DateAssessment
        {
            get { return dateAssessment; }
            set
            {
                if (dateAssessment != value)
                {
                    dateAssessment = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DateAssessment)));
                }
            }
        }

        public List<string> ListElements
        {
            get { return listElements; }
            set
            {
                if (listElements != value)
                {
                    listElements = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ListElements)));
                }
            }
        }

        public string ColorCarrusel
        {
            get { return _colorCarrusel; }
            set
            {
                if (_colorCarrusel != value)
                {
                    _colorCarrusel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColorCarrusel)));
                }
            }
        }

        /// <summary>
        /// Items bound to the carousel. Replacing the list raises a change, but changing the items
        /// inside it does not.
        /// </summary>
        public List<CarouselData> MyDataSource
        {
            get { return myDataSource; }
            set
            {
                if (myDataSource != value)
                {
                    myDataSource = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MyDataSource)));
                }
            }
        }

        public int MyPosition
        {
            get { return myPosition; }
            set
            {
                // changed is read before the assignment, because the comparison must use the old
                // position.
                bool changed = myPosition != value;
                myPosition = value;
                // Raised also for the same value: addDataCarosuel re-assigns the position after
                // replacing MyDataSource so the carousel goes back to it.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MyPosition)));
                if (changed)
                {
                    // The header labels (plot, treatment, sample, SSU/PR) follow the new entry.
                    addDataCarosuel();
                }
            }
        }

        /// <summary>
        /// The trial the upload chain stands on. NextTrialUpload and NextTrialUploadGeneralViews
        /// look in AllListAssessment for the entries that follow this trial's run, then move the
        /// value forward.
        /// </summary>
        public long ActualTrialId { get; set; }
        /// <summary>
        /// Assessments of every trial in an "ALL" run. When null, the chain stops at the end of the
        /// current trial's ListAssessment.
        /// </summary>
        public List<Assesment> AllListAssessment { get; set; }
        /// <summary>
        /// Trial and assessment whose samples CommandYesUploadEdit reads and uploads. They are also
        /// passed on when a sample chain moves to general views.
        /// </summary>
        public long IdTrial { get; set; }
        public long IdAssessment { get; set; }
        /// <summary>
        /// Id of the crop or organism whose growth stages the change popup edits. CommandChangeGS
        /// uses one or the other, depending on the popup title.
        /// </summary>
        public long IdChangeCrop { get; set; }
        public long IdChangeOrganims { get; set; }
        public long IdCrop { get; set; }
        public long IdIndication { get; set; }
        public long IdOganismType { get; set; }
        public long IdOrganismoCode { get; set; }
        public long IdRatingType { get; set; }
        public long IdEvalMethod { get; set; }
        public long IdPartRateCodes { get; set; }
        public long IdPhotoTypes { get; set; }
        public OrganismTypeValue OrganismTypeValueSel { get; set; }

        #endregion

        #region Commands

        /// <summary>
        /// Settable command properties bound by the view. The expression-bodied commands further
        /// down build a new RelayCommand each time they are read.
        /// </summary>
        public ICommand comUpload { get; set; }
        public ICommand comCombination { get; set; }
        public ICommand goCamera { get; set; }
        public ICommand CommChangeSampleGeneral { get; set; }
        public ICommand CommSetting { get; set; }
        public ICommand CommSamplesDetails { get; set; }
        public ICommand commDeleteImages { get; set; }
        public ICommand commDeleteGenearlView { get; set; }
        public ICommand commUpdateImages { get; set; }
        public ICommand commUpdateGeneralViewsAssessment { get; set; }
        public ICommand ButCancelUpload { get; set; }
        public ICommand SelectPlotCarrusel { get; set; }
        public ICommand SelectSampleCarrusel { get; set; }
        public ICommand SelectPRCarrosuel { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Closes the add-organism, predefined-evaluation or growth-stage popup without saving.
        /// </summary>
        public async void CancelPopupAddOrganism()
        {
            // All three popup flags are cleared whichever popup is open. Only the top popup is
            // then removed.
            isPopupAddOrganism = false;
            isPopupPrefEva = false;
            isPopupChangeGS = false;
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync(true);
            }
        }

        /// <summary>
        /// Stores the values on screen for the current plot and sample, as the next-plot button
        /// does before it moves on.
        /// </summary>
        public async Task SaveCombination()
        {
            try
            {
                // With IsUpload set, nothing is stored and the method does nothing.
                if (!IsUpload)
                {
                    CombinationsBD combination = new CombinationsBD();
                    combination.AssessmentId = Assesment.Id;
                    combination.NumSample = NumSampCom;
                    combination.NumPlot = NumPlotCom;
                    combination.NumTreatment = TreatmentCom;
                    // The record is keyed by assessment, plot, sample and part rated, the same
                    // four values DeleteCombintationSampleBD receives below.
                    combination.PlotId = await GetPlotId(numPlotCom);
                    combination.PartRateId = partRatesId;
                    combination.PartRated = ssuPR;
                    combination.IsImage = IsImage;
                    combination.IsUpload = IsUpload;
                    combination.Combination = await GetCombinations();
                    // "[]" means no value was entered. The stored record for this plot, sample and
                    // part rated is then deleted instead, so clearing every value removes the
                    // record.
                    if (combination.Combination != "[]")
                    {
                        await dataService.InserOrReplaceCombination(combination);
                        // The same values are copied onto the sample when it has an image (see
                        // SaveCombintationSample).
                        await SaveCombintationSample(combination.Combination);
                    }
                    else
                    {
                        await dataService.DeleteCombintationSampleBD(combination, Assesment.Id, numPlotCom, NumSampCom, partRatesId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported to App Center but not shown, so callers
                // continue as though the save succeeded.
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Closes the edit-combination popup and shows the stored values on the page.
        /// </summary>
        public async void GoButCancelCommand()
        {
            // The flag is cleared before the pop, and the page and carousel are refreshed
            // afterwards so they show what SaveCombination stored.
            isPopupEditCombination = false;
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync(true);
            }
            EditAssessmentViewNew();
            await addDataCarosuel();
        }

        /// <summary>
        /// YES of the question that offers to upload one assessment's samples.
        /// </summary>
        public ICommand ButCommandYesUploadEdit => new RelayCommand(CommandYesUploadEdit);

        /// <summary>
        /// YES in the upload question: uploads the samples of the assessment in the popup, then
        /// goes on with the next assessment of the chain.
        /// </summary>
        public async void CommandYesUploadEdit()
        {
            try
            {
                // IsYesEdit is off and IndicatorMessageEdit is on for the duration of the upload.
                // Both are restored only after the popup has closed.
                IsYesEdit = false;
                IndicatorMessageEdit = true;
                List<Sample> samplesAssessment = await dataService.GetSamplesBD(IdTrial, IdAssessment);
                // A sample is sent when it is marked forUpload and has an image other than
                // "NoImages.png", or when its Combinations string has at least 4 characters, which
                // means more than the empty "[]".
                List<Sample> samplesUpload = samplesAssessment.FindAll(x => (x.forUpload && x.ImageLocal != "NoImages.png") || x.Combinations.Length >= 4);
                await UploadAll(IdAssessment, samplesUpload);
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                {
                    isPopopUploadDelete = false;
                    await PopupNavigation.Instance.PopAsync(true);
                }
                IsYesEdit = true;
                IndicatorMessageEdit = false;

                // IndListAss indexes ListAssessment. Example: with 3 assessments, IndListAss 2
                // becomes 3, the check fails, and the chain leaves the sample phase.
                IndListAss++;
                if (IndListAss < ListAssessment.Count())
                {
                    await goUploadSamplesAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                }
                else if (AllListAssessment != null && typeUploadIV == "ALL")
                {
                    // The trial's general views next, as after an assessment without pending samples; then the next trial.
                    await goUploadGeneralViewsAssessment(IdTrial, IdAssessment, CodePopup, EvNumberPopup);
                }
                else
                {
                    await SeeUploadMen();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one during the upload, stops the chain here. It is logged
                // and reported, not shown.
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Bound to the pencil that switches the part rated in the edit-combination popup.
        /// </summary>
        public ICommand ChangeSuuPr => new RelayCommand(GoChangeSuuPr);

        /// <summary>
        /// The pencil of the edit-combination popup: saves the values on screen and shows the same
        /// plot and first sample in another part rated (SSU/PR) chosen from the list.
        /// </summary>
        public async void GoChangeSuuPr()
        {
            try
            {
                // The sheet lists each group's PartRates. Cancel, or a choice that matches no
                // group, makes Find return null. Choosing the part already shown also returns
                // without saving.
                string action = await Application.Current.MainPage.DisplayActionSheet("Select SSU/PR:", "Cancel", "", DateAssessment.GroupsSamplesPLot.Select(g => g.PartRates).ToArray());
                GropsSamplePlot grSsSp = DateAssessment.GroupsSamplesPLot.Find(g => g.PartRates == action);
                if (grSsSp == null || grSsSp.PartRates == SuuPR)
                {
                    return;
                }
                // The values on screen are saved before SuuPR, numMaxSample and partRatesId
                // change, because SaveCombination keys the record by the current partRatesId.
                await SaveCombination();
                SuuPR = grSsSp.PartRates;
                numMaxSample = grSsSp.SamplesPlot;
                partRatesId = grSsSp.IdPartRated;
                await addDataOrganimsComb(SuuPR, false);
                // The plot stays the same and the sample restarts at 1 in the new part rated.
                await ChangePlot(NumPlotCom, 1);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Moves the edit-combination popup to a part rated (SSU/PR) that still has plots without
        /// all their samples; the part rated given is tried last.
        /// </summary>
        public async void ChangeSuuPrIncomp(string ssuPR)
        {
            try
            {
                // The stored combinations are read once and reused for every group that is
                // checked.
                List<CombinationsBD> listComb = await dataService.GetCombinationBD(Assesment.Id);
                // OrderBy on a bool puts false before true, so the other groups come first and
                // ssuPR comes last. The sort is stable, so the other groups keep their order.
                foreach (GropsSamplePlot grSsSp in DateAssessment.GroupsSamplesPLot.OrderBy(g => g.PartRates == ssuPR))
                {
                    Plot plot = FirstIncompletePlot(grSsSp, listComb);
                    if (plot != null)
                    {
                        SuuPR = grSsSp.PartRates;
                        numMaxSample = grSsSp.SamplesPlot;
                        partRatesId = grSsSp.IdPartRated;
                        await addDataOrganimsComb(SuuPR, false);
                        // plotId is assigned only as a field. The numPlotCom passed below is the
                        // NumPlotCom just set.
                        NumPlotCom = plot.Number;
                        plotId = plot.Id;
                        TreatmentCom = plot.TreatNumber;
                        // The next sample is one past the highest stored for that plot and part
                        // rated. Example: with samples 1 and 2 stored this gives 3, and with none
                        // stored DefaultIfEmpty gives 0 + 1 = 1.
                        NumSampCom = listComb.Where(c => c.PartRateId == partRatesId && c.NumPlot == plot.Number).Select(c => c.NumSample).DefaultIfEmpty(0).Max() + 1;
                        await ChangePlot(numPlotCom, numSampCom);
                        // Only the first group with an incomplete plot is used. When no group has
                        // one, nothing changes.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// True when every plot has values for all its samples in every part rated (SSU/PR).
        /// </summary>
        public async Task<bool> IsComplentsSamplesPlots()
        {
            // Missing group data counts as not complete.
            if (DateAssessment == null || DateAssessment.GroupsSamplesPLot == null)
            {
                return false;
            }
            List<CombinationsBD> listComb = await dataService.GetCombinationBD(Assesment.Id);
            // Completion here counts stored records only and ignores their content, unlike the
            // checks that require more than "[]".
            return DateAssessment.GroupsSamplesPLot.All(g => FirstIncompletePlot(g, listComb) == null);
        }

        /// <summary>
        /// Gives the lowest-numbered plot that has fewer records in this group's part rated than
        /// SamplesPlot, or null when every plot reaches it. Example: SamplesPlot 3, with plot 4
        /// holding records for samples 1 and 2, counts 2 &lt; 3, so plot 4 is returned when no
        /// lower plot is short.
        /// </summary>
        private Plot FirstIncompletePlot(GropsSamplePlot grSsSp, List<CombinationsBD> listComb)
        {
            return trial.Plots.OrderBy(p => p.Number).FirstOrDefault(p => listComb.Count(c => c.PartRateId == grSsSp.IdPartRated && c.NumPlot == p.Number) < grSsSp.SamplesPlot);
        }

        /// <summary>
        /// Passes the request to the data service and returns its result unchanged.
        /// </summary>
        public async Task<bool> DeleteSampleId(string sampleId, string numSampleCar, string partRateId)
        {
            return await dataService.DeleteSampleId(sampleId, numSampleCar, partRateId);
        }

        #endregion

        public ICommand ButCommandSeeValues => new RelayCommand(CommandSeeValues);

        public ICommand ButCommandOkDialog => new RelayCommand(CommandOkDialog);

        /// <summary>
        /// OK of the information shown when leaving the assessment: closes it and goes back to the
        /// trial's assessments.
        /// </summary>
        public async void CommandOkDialog()
        {
            // Information popup OK: the popup closes, the flags are reset, then the edit page is
            // popped without animation before the main view model moves to the trial's
            // assessments.
            if (PopupNavigation.Instance.PopupStack.Count() > 0)
            {
                await PopupNavigation.Instance.PopAsync(true);
            }
            IsOkEdit = false;
            IsYesEdit = true;
            isPopupInfo = false;
            await Application.Current.MainPage.Navigation.PopAsync(false);
            MainViewModel.GetInstance().GoTrialAssessmentsViewModel();
        }

        /// <summary>
        /// Same closing steps as CommandOkDialog, but it stays on the page and opens the samples
        /// details.
        /// </summary>
        public async void CommandSeeValues()
        {
            if (PopupNavigation.Instance.PopupStack.Count() > 0)
            {
                await PopupNavigation.Instance.PopAsync(true);
            }
            IsOkEdit = false;
            IsYesEdit = true;
            isPopupInfo = false;

            goSamplesDetails();
        }
        /// <summary>
        /// NO of the upload question that may be repeating; see RepeatMessage.
        /// </summary>
        public ICommand ButCommandNoUploadEditCompRep => new RelayCommand(CommandNoUploadEditCompRep);

        /// <summary>
        /// When RepeatMessage is set, this only closes the popup and leaves the assessment index
        /// where it is. Otherwise it advances to the next assessment through CommandNoUploadEdit.
        /// </summary>
        public async void CommandNoUploadEditCompRep()
        {

            if (RepeatMessage)
            {

                if (PopupNavigation.Instance.PopupStack.Count() > 0)
                {
                    isPopopUploadDelete = false;
                    await PopupNavigation.Instance.PopAsync(true);
                }

                return;
            }
            CommandNoUploadEdit();
        }
        /// <summary>
        /// Declining one assessment's upload moves on to the next assessment of the list. Past the end of
        /// ListAssessment, the sample phase finishes and the code either goes on to the trial's general
        /// views (then the next trial) in "ALL" mode or shows the summary.
        /// </summary>
        public async void CommandNoUploadEdit()
        {
            // Without an open popup there is nothing to decline, so the index is not advanced.
            // This keeps a repeated tap from skipping assessments.
            var popupStack = PopupNavigation.Instance.PopupStack;
            if (popupStack.Count < 1)
                return;

            // isPopopUploadDelete is cleared together with the pop.
            if (PopupNavigation.Instance.PopupStack.Count() > 0)
            {
                isPopopUploadDelete = false;
                await PopupNavigation.Instance.PopAsync(true);
            }

            IndListAss = IndListAss + 1;
            if (ListAssessment != null && ListAssessment.Count > IndListAss)
            {
                // The indicator is turned off before the next assessment's question opens.
                IndicatorMessageEdit = false;
                await goUploadSamplesAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                return;
            }
            else
            {
                // IsSamplesUpload marks the sample phase. It is switched off once, when the list
                // runs out during that phase.
                if (IsSamplesUpload)
                {
                    IsSamplesUpload = false;
                    // IndListAss is reset to 0 before moving on, so the next phase starts from the
                    // first assessment.
                    IndListAss = 0;
                    if (AllListAssessment != null && typeUploadIV == "ALL")
                    {
                        await goUploadGeneralViewsAssessment(IdTrial, IdAssessment, CodePopup, EvNumberPopup);
                        return;
                    }
                    // Outside an "ALL" run, the summary follows the end of the sample phase.
                    await SeeUploadMen();
                    IndicatorMessageEdit = false;
                    return;
                }
                else
                {
                    // The stack is read again after PopAsync. The next trial is only started when
                    // no other popup was left open.
                    var popupStackFin = PopupNavigation.Instance.PopupStack;
                    if (popupStackFin.Count < 1)
                    {
                        if (AllListAssessment != null && typeUploadIV == "ALL")
                        {
                            NextTrialUpload();
                        }
                    }

                    IndicatorMessageEdit = false;
                    return;
                }
            }
        }
        /// <summary>
        /// YES of PopupUploadMessageGeneral.
        /// </summary>
        public ICommand ButCommandYesUploadGeneralEdit => new RelayCommand(CommandYesUploadGeneralEdit);

        /// <summary>
        /// YES in PopupUploadMessageGeneral: uploads the general views of the assessment the chain stands on,
        /// then goes on as NO does.
        /// </summary>
        public async void CommandYesUploadGeneralEdit()
        {
            IndicatorMessageEdit = true;
            // Uses the assessment at IndListAss, where the general-views chain stood when it
            // opened the popup. CommandNoUploadEditGeneral then advances past it.
            await UploadGeneralImage(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, CodePopup);
            CommandNoUploadEditGeneral();
        }

        // NO in PopupUploadMessageGeneral, the popup of the general-views chain.
        public ICommand ButCommandNoUploadEdit => new RelayCommand(CommandNoUploadEditGeneral);

        /// <summary>
        /// This is the general-views counterpart of CommandNoUploadEdit. IndicatorMessageEdit is
        /// cleared first, so the indicator is also reset on the early return when no popup is open.
        /// </summary>
        public async void CommandNoUploadEditGeneral()
        {
            IndicatorMessageEdit = false;

            var popupStack = PopupNavigation.Instance.PopupStack;
            if (popupStack.Count < 1)
                return;

            if (PopupNavigation.Instance.PopupStack.Count() > 0)
            {
                isPopopUploadDelete = false;
                await PopupNavigation.Instance.PopAsync(true);
            }
            // The index advances past the assessment whose popup was just closed.
            IndListAss = IndListAss + 1;
            if (ListAssessment != null && ListAssessment.Count > IndListAss)
            {
                // The next assessment of the list with general views is asked next, then the next trial.
                while (ListAssessment.Count > IndListAss)
                {
                    // ExitImgVidGeneral reports whether the assessment has general images or
                    // videos. Those without any are skipped silently.
                    if (await ExitImgVidGeneral(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id))
                    {
                        await goUploadImaVidGenAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                        return;
                    }
                    IndListAss = IndListAss + 1;
                }
                // When no later assessment has general views, an "ALL" run goes to the next trial.
                // Otherwise the chain ends with no summary.
                if (AllListAssessment != null && typeUploadIV == "ALL")
                {
                    NextTrialUploadGeneralViews();                    
                }
                IndicatorMessageEdit = false;
                return;
            }
            else
            {
                // The list ran out on the increment. The sample flag is cleared and the index
                // reset before the next trial or the general-views summary.
                if (IsSamplesUpload)
                {
                    IsSamplesUpload = false;
                    IndListAss = 0;
                    if (AllListAssessment != null && typeUploadIV == "ALL")
                    {
                        NextTrialUploadGeneralViews();
                        return;
                    }
                    await SeeUploadMenGeneralViews();
                    IndicatorMessageEdit = false;
                    return;
                }
                else
                {
                    // As in CommandNoUploadEdit, the next trial starts only when no popup is left
                    // on the stack.
                    var popupStackFin = PopupNavigation.Instance.PopupStack;
                    if (popupStackFin.Count < 1)
                    {
                        if (AllListAssessment != null && typeUploadIV == "ALL")
                        {
                            NextTrialUploadGeneralViews();
                        }

                    }
                    IndicatorMessageEdit = false;
                    return;
                }
            }
        }
        /// <summary>
        /// Finds the index of the first assessment after the run of entries whose TrialId equals
        /// ActualTrialId. It assumes AllListAssessment keeps each trial's assessments next to each
        /// other. Example: trial ids [7,7,9] with ActualTrialId 7 give ind 2, so trial 9 is loaded
        /// next.
        /// </summary>
        private async void NextTrialUpload() {
            var ind = 0;
            foreach (var ass in AllListAssessment)
            {
                if(ass.TrialId == ActualTrialId)
                {                    
                    // The inner loop continues from the first match and skips every following
                    // entry of the same trial. The outer break then stops the foreach, so ind is
                    // not incremented again.
                    for(; ind < AllListAssessment.Count(); ind++) 
                    {
                        if (AllListAssessment[ind].TrialId != ActualTrialId)
                        {
                            break;
                        }
                    }
                    break;
                }
                ind++;
            }
            // If ind is 0, no trial was found before the current one, or the list is empty. If ind
            // equals Count, the current trial was the last one or was not found. Either way the
            // upload chain ends and the summary step runs.
            if(ind != 0 && ind < AllListAssessment.Count()) 
            {              
                // ListAssessment is reloaded from the device, so it then holds only the next
                // trial's assessments.
                ListAssessment = await dataService.GetAssessmentsBD(AllListAssessment[ind].TrialId);
                if (ListAssessment != null && ListAssessment.Count > 0)
                {
                    IndListAss = 0;
                    AllNumber = "";
                    IsSamplesUpload = true;
                    // ActualTrialId is moved forward before the upload starts, so the next call to
                    // this method searches past this trial.
                    ActualTrialId = ListAssessment[IndListAss].TrialId;
                    await goUploadSamplesAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                    return;
                }
            }
            
            // Reached when there is no next trial, or the next trial has no stored assessments.
            await SeeUploadMen();
        }
        /// <summary>
        /// This mirrors NextTrialUpload for general views. Assessments with no general images or
        /// videos are skipped here, and a trial with none at all recurses straight on to the
        /// following trial.
        /// </summary>
        private async void NextTrialUploadGeneralViews()
        {
            // In a samples run, a trial's general views are followed by the next trial's samples.
            if (!isGeneralViewsUpload)
            {
                // Off again after goUploadGeneralViewsAssessment: the next trial's questions show no progress.
                IndicatorMessageEdit = false;
                NextTrialUpload();
                return;
            }
            // The same search as in NextTrialUpload for the first entry after the current trial's
            // run.
            var ind = 0;
            foreach (var ass in AllListAssessment)
            {
                if (ass.TrialId == ActualTrialId)
                {
                    for (; ind < AllListAssessment.Count(); ind++)
                    {
                        if (AllListAssessment[ind].TrialId != ActualTrialId)
                        {
                            break;
                        }
                    }
                    break;
                }
                ind++;
            }
            if (ind != 0 && ind < AllListAssessment.Count())
            {
                // The next trial's assessments replace ListAssessment, and IndListAss restarts at
                // 0 before the search for general views.
                ListAssessment = await dataService.GetAssessmentsBD(AllListAssessment[ind].TrialId);
                if (ListAssessment != null && ListAssessment.Count > 0)
                {
                    IndListAss = 0;
                    AllNumber = "";
                    IsSamplesUpload = true;
                    ActualTrialId = ListAssessment[IndListAss].TrialId;

                    // The loop stops at the first assessment that has general views. The command
                    // that handles closing its popup then advances IndListAss from that point.
                    while (ListAssessment.Count > IndListAss)
                    {
                        if (await ExitImgVidGeneral(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id))
                        {
                            await goUploadImaVidGenAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                            return;
                        }
                        IndListAss = IndListAss + 1;
                    }

                    if (AllListAssessment != null && typeUploadIV == "ALL")
                    {
                        // The recursion ends because ActualTrialId has already been advanced, so
                        // each call moves at least one trial further or falls through to the
                        // summary.
                        NextTrialUploadGeneralViews();
                        return;
                    }

                }
            }

             // Reached when there is no next trial, when the next trial has no assessments, or,
             // outside an "ALL" run, when none of them has general views.
             await SeeUploadMenGeneralViews();
        }
        /// <summary>
        /// Both upload flags are forced to true, so the combined analysis popup depends only on
        /// isUploadAnalysis. isUploadAnalysis is cleared before the popup is pushed, so the
        /// analysis opens once per upload run.
        /// </summary>
        public async Task SeeUploadMenGeneralViews()
        {
            if (!BoolUploadSample)
            {
                BoolUploadSample = true;
            }
            if (!BoolUploadGeneral)
            {
                BoolUploadGeneral = true;
            }

            if (BoolUploadSample && BoolUploadGeneral && isUploadAnalysis)
            {
                isUploadAnalysis =false;
                var mainViewModel = MainViewModel.GetInstance();
                // The analysis view model is built for the current trial and its data is loaded
                // before the popup is pushed.
                mainViewModel.AssessmentAnalysis = new AssessmentAnalysisViewModel(trial,true);
                await mainViewModel.AssessmentAnalysis.getDataAssessment(trial.Id, false);
                await PopupNavigation.Instance.PushAsync(new PopupAssCombination(), true);
            }
        }
        /// <summary>
        /// Same as SeeUploadMenGeneralViews, except that a "no samples" alert is shown when nothing
        /// was uploaded and the run was not started for analysis.
        /// </summary>
        public async Task SeeUploadMen()
        {
                       
            if (!BoolUploadSample)
            {
                // The "no samples" alert is skipped for a run started for analysis.
                if (!isUploadAnalysis)
                {
                    await Application.Current.MainPage.DisplayAlert(
                       "Upload All Samples",
                      "There are no Samples to upload",
                                              "Accept");
                }
                // The flag is set after the check, so the alert appears only while the flag is
                // false.
                BoolUploadSample = true;
            }
            if (!BoolUploadGeneral)
            {
                BoolUploadGeneral = true;
            }

            if(BoolUploadSample && BoolUploadGeneral && isUploadAnalysis)
            {
                isUploadAnalysis =false;
                var mainViewModel = MainViewModel.GetInstance();
                mainViewModel.AssessmentAnalysis = new AssessmentAnalysisViewModel(trial, true);
                await mainViewModel.AssessmentAnalysis.getDataAssessment(trial.Id, false);
                await PopupNavigation.Instance.PushAsync(new PopupAssCombination(), true);
            }
        }
        /// <summary>
        /// This advances to the next assessment. During the sample phase it uploads that
        /// assessment's samples. Otherwise it searches forward for the next assessment that has
        /// general views. When the samples run out, it switches to general views starting again
        /// from index 0.
        /// </summary>
        public async Task NoUploadEdit()
        {
            // Without an open popup there is nothing to move on from, and the index stays where it
            // is.
            var popupStack = PopupNavigation.Instance.PopupStack;
            if (popupStack.Count < 1)
            {                
                return;
            }

            IndListAss = IndListAss + 1;
            if (ListAssessment != null && ListAssessment.Count > IndListAss)
            {
                if (IsSamplesUpload)
                {
                    // In the sample phase, the next assessment is offered for upload even if it
                    // has nothing pending. Its own method decides what to show.
                    await goUploadSamplesAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                    return;
                }
                else
                {
                    while (ListAssessment.Count > IndListAss)
                    {
                        if (await ExitImgVidGeneral(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id))
                        {
                            await goUploadImaVidGenAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                            return;
                        }
                        IndListAss = IndListAss + 1;
                    }

                    // In an "ALL" run, the next trial starts with its samples through
                    // NextTrialUpload, not with its general views.
                    if (AllListAssessment != null && typeUploadIV == "ALL")
                    {
                        NextTrialUpload();
                    }


                    return;
                }
            } else
            {
                // When the list is past its end and the sample phase is already off, nothing
                // happens.
                if (IsSamplesUpload)
                {
                    IsSamplesUpload = false;
                    // The general-views phase starts again from the first assessment of the same
                    // list.
                    IndListAss = 0;
                    while (ListAssessment.Count > IndListAss)
                    {
                        if (await ExitImgVidGeneral(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].Id))
                        {
                            await goUploadImaVidGenAssessment(ListAssessment[IndListAss].TrialId, ListAssessment[IndListAss].CodeTrial, ListAssessment[IndListAss].EvNumber);
                            return;
                        }
                        IndListAss = IndListAss + 1;
                    }


                    if (AllListAssessment != null && typeUploadIV == "ALL")
                    {
                        NextTrialUpload();
                    }

                    return;
                }


            }

        }
        

        public ICommand ButCommandNoUpload => new RelayCommand(CommandNoUpload);

        /// <summary>
        /// Plain NO: it closes the popup without moving the chain on.
        /// </summary>
        public async void CommandNoUpload()
        {
            var popupStack = PopupNavigation.Instance.PopupStack;
            if (popupStack.Count < 1)
                return;
            isPopopUploadDelete = false;
            await PopupNavigation.Instance.PopAsync(true);
        }
        /// <summary>
        /// The total expected sample count is the sum over sample groups of SamplesPlot times the
        /// plot count. For example, groups of 3 and 2 samples with 10 plots give 50. The completion
        /// alert is shown at most once, because _mensajeCompletedPlots stays set afterwards.
        /// </summary>
        public async void SeeCompletedPlot()
        {
            // The expected total and the completed count follow the same rules as
            // SeeMensajeNoImageNoValue, except that a sample without values counts here when
            // forUpload is false rather than when it has an image.
            var numPlos = trial.Plots.Length;
            long TotalSamplPlot = 0;
            foreach (GropsSamplePlot gropSP in DateAssessment.GroupsSamplesPLot)
            {
                TotalSamplPlot = TotalSamplPlot + (gropSP.SamplesPlot * numPlos);
            }

            var listComb = new List<CombinationsBD>();
            listComb = await dataService.GetCombinationBD(Assesment.Id);

            var listAllPlotPRComp = listComb.FindAll(x => x.Combination.Length > 3);
            if (_samples == null)
                return;
            // Samples with images that are not yet uploaded and have no value combination are
            // counted as complete alongside the stored combinations. A combination string longer
            // than 3 characters is treated as holding values, since an empty list serializes as
            // "[]".
            var lSamIma = _samples.FindAll(x => x.forUpload == false && x.Combinations.Length < 4);
            var totalComp = listAllPlotPRComp.Count() + lSamIma.Count();

            if (!_mensajeCompletedPlots)
            {
                // ShowMessageComplete decides whether the alert is due. The flag is set before the
                // alert, so a second call during the alert does not show it again.
                if (await ShowMessageComplete())
                {
                    _mensajeCompletedPlots = true;
                    await Application.Current.MainPage.DisplayAlert(
                        "Complete samples",
                        "All the plots and their samples are completed",
                        "Accept");
                }

            }
        }



        /// <summary>
        /// True while the assessment still lacks values. Example: 10 plots with groups of 3 and 2
        /// samples expect 50, and 45 records with values plus 4 image-only samples give 49, so the
        /// result is true. At 50 or more it is false.
        /// </summary>
        public async Task<bool> SeeMensajeNoImageNoValue()
        {
            var numPlos = trial.Plots.Length;
            long TotalSamplPlot = 0;
            foreach (GropsSamplePlot gropSP in DateAssessment.GroupsSamplesPLot)
            {
                TotalSamplPlot = TotalSamplPlot + (gropSP.SamplesPlot * numPlos);
            }

            var listComb = new List<CombinationsBD>();
            listComb = await dataService.GetCombinationBD(Assesment.Id);

            var listAllPlotPRComp = listComb.FindAll(x => x.Combination.Length > 3);
            if (_samples == null)
            { return true; }
            // A sample counts when it has an image other than "NoImages.png" and its Combinations
            // string is shorter than 4 characters, so it adds no second count to a sample whose
            // values are stored.
            var lSamIma = _samples.FindAll(x => x.ImageLocal != "NoImages.png" && x.Combinations.Length < 4);
            var totalComp = listAllPlotPRComp.Count() + lSamIma.Count();
            // Returns false only when the completed samples reach the expected total. A null
            // sample list counts as incomplete.
            if (TotalSamplPlot <= totalComp)
            {
                return false;
            }
            return true;

        }
        
        /// <summary>
        /// When the trial or its plots are missing, the result is true (incomplete). When
        /// DateAssessment or its groups are null, the expected total is 0, so the result is false.
        /// </summary>
        public async Task<bool> SeeMensajeNoImageNoValue(long idAssessment, List<Sample> listSample)
        {
            if (trial == null || trial.Plots == null)
            {
                return true;
            }
            var numPlos = trial.Plots.Length;
            long TotalSamplPlot = 0;
            if(DateAssessment != null && DateAssessment.GroupsSamplesPLot != null)
            {
                foreach (GropsSamplePlot gropSP in DateAssessment.GroupsSamplesPLot)
                {
                    TotalSamplPlot = TotalSamplPlot + (gropSP.SamplesPlot * numPlos);
                }
            }
            

            var listComb = new List<CombinationsBD>();
            listComb = await dataService.GetCombinationBD(idAssessment);

            var listAllPlotPRComp = listComb.FindAll(x => x.Combination.Length > 3);

            // The samples come from the caller, not from _samples, and the combinations from the
            // given assessment id. The expected total still comes from this view model's
            // DateAssessment and trial.
            var lSamIma = listSample.FindAll(x => x.ImageLocal !="NoImages.png" && x.Combinations.Length < 4);
            var totalComp = listAllPlotPRComp.Count() + lSamIma.Count();
            if (TotalSamplPlot <= totalComp)
            {
                return false;
            }
            return true;

        }
        
        /// <summary>
        /// Cancel and save of the growth-stage change popup.
        /// </summary>
        public ICommand ButCommandCancelGs => new RelayCommand(CommandCancelGs);

        public ICommand ButCommandChangeGS => new RelayCommand(CommandChangeGS);

        public async void CommandCancelGs()
        {
            // The flag is cleared even when no popup is open.
            isPopupChangeGS = false;
            var popupStack = PopupNavigation.Instance.PopupStack;
            if (popupStack.Count < 1)
                return;

            await PopupNavigation.Instance.PopAsync(true);
        }
        public async void CommandChangeGS()
        {
            var icon = false;
            // The popup title chooses the target: a title containing "Edit Crop" edits a crop, and
            // any other title edits an organism.
            if (TitleChangeGs.Contains("Edit Crop"))
            {
                // The save result is a string. "false" means failure, and nothing changes locally.
                // "NoConnection" means the change is kept only on the device, and a warning icon
                // is shown.
                var resulSaveUp = await goSaveChangeGSCrop(Assesment.Id, IdChangeCrop, EntryGSFrom, EntryGSTo);
                if (resulSaveUp == "false")
                {
                    await Application.Current.MainPage.DisplayAlert(
                            "Error saving Crop GSs",
                            "Changes have not been saved in the SelraVan server",
                            "Accept");
                    return;
                }
                else
                {
                    // Every crop with IdChangeCrop receives the new range. The local copy changes
                    // both after a server save and after "NoConnection".
                    foreach (var crop in Assesment.Crops)
                    {
                        if (crop.Id == IdChangeCrop)
                        {
                            crop.GsFrom = EntryGSFrom;
                            crop.GsTo = EntryGSTo;
                        }
                    }
                    if(resulSaveUp == "NoConnection")
                    {
                        icon = true;
                    }
                    
                }
            }
            else
            {
                var resulSaveUp = await goSaveChangeGSOrganism(Assesment.Id, IdChangeOrganims, EntryGSFrom, EntryGSTo);
                if (resulSaveUp == "false")
                {
                    await Application.Current.MainPage.DisplayAlert(
                            "Error saving Organism GSs",
                            "Changes have not been saved in the SelraVan server",
                            "Accept");
                    return;
                }
                else
                {
                    // Each crop's organism list is searched, so an organism id found in several
                    // crops is updated in all of them.
                    foreach (var crop in Assesment.Crops)
                    {
                        foreach (var organ in crop.Organisms)
                            if (organ.Id == IdChangeOrganims)
                            {
                                organ.GsFrom = EntryGSFrom;
                                organ.GsTo = EntryGSTo;
                            }
                    }
                    if (resulSaveUp == "NoConnection")
                    {
                        icon = true;
                    }
                }
            }
            // The popup closes before the organism list is rebuilt.
            CommandCancelGs();

            // The data can be edited only by the user who created the assessment, and only on or
            // after the evaluation date.
            var userN = Application.Current.Properties["LastUserName"].ToString();
            var eDate = Assesment.User == userN;
            if (Assesment.EvDate.Date < DateTime.Now.Date)
            {
                eDate = false;
            }

            // addDataOrganims receives the edit rights, the evaluation number and the warning flag
            // computed above.
            addDataOrganims(false, eDate, Assesment.EvNumber, 0, 0, icon);
            // The assessments are stored to the database only when the server save did not report
            // "NoConnection".
            if (icon)
            {
                await Application.Current.MainPage.DisplayAlert(
                         "There is no Internet connection",
                         "Changes have not been saved in the SelraVan server",
                         "Accept");
            }else{
                var mainViewModel = MainViewModel.GetInstance();
                // Writes the changed assessments to the device database.
                mainViewModel.TrialAssessments.SaveAssessmentsToDB();

            }

        }
        /// <summary>
        /// Next-sample button: it stores the values on screen and advances the sample, moving to
        /// another plot when automatic moving is on.
        /// </summary>
        public ICommand ButCommandNextSample => new RelayCommand(CommandNextSample);

        /// <summary>
        /// ChangeCombination works as a reentrancy guard, so a double tap does not advance the
        /// sample twice. It is cleared on both the success path and the exception path.
        /// </summary>
        public async void CommandNextSample()
        {
            try
            {
                if (ChangeCombination)
                {
                    return;
                }
                ChangeCombination = true;

                // When IsUpload is set, nothing is stored, but the sample still advances below.
                if (!IsUpload)
                {
                    CombinationsBD combination = new CombinationsBD();
                    combination.AssessmentId = Assesment.Id;
                    combination.NumSample = NumSampCom;
                    combination.NumPlot = NumPlotCom;
                    combination.NumTreatment = TreatmentCom;
                    combination.PlotId = await GetPlotId(NumPlotCom);
                    combination.PartRateId = partRatesId;
                    combination.PartRated = SuuPR;
                    combination.IsImage = IsImage;
                    combination.IsUpload = IsUpload;
                    combination.Combination = await GetCombinations();
                    // The flags are cleared after being copied into the record. On the save path,
                    // SaveCombintationSample then sets them from the sample just stored, before
                    // the number advances.
                    IsImage = false;
                    IsUpload = false;
                    // "[]" means no values were entered. In that case the stored combination for
                    // this plot, sample and rated part is deleted instead of saved.
                    if (combination.Combination != "[]")
                    {
                        await dataService.InserOrReplaceCombination(combination);
                        await addDataOrganimsComb(SuuPR, false);
                        await SaveCombintationSample(combination.Combination);
                        addDataCarosuel();
                    }
                    else
                    {
                        await dataService.DeleteCombintationSampleBD(combination, Assesment.Id, numPlotCom, NumSampCom, partRatesId);
                    }

                    // Completion of the whole assessment is checked only until its alert has been
                    // shown once.
                    if (!_mensajeCompletedPlots)
                    {
                        SeeCompletedPlot();
                    }
                }

                // The sample number advances on every path, including when nothing was stored or
                // the record was deleted.
                NumSampCom++;
                // Automatic moving between plots is on unless the "ControlSubsamples" setting
                // exists and is not "TRUE".
                if (Xamarin.Forms.Application.Current.Properties.ContainsKey("ControlSubsamples"))
                {
                    if (Xamarin.Forms.Application.Current.Properties["ControlSubsamples"].ToString().ToUpper() == "TRUE")
                    {
                        isAuto = true;
                    }
                    else
                    {
                        isAuto = false;
                    }
                }
                else
                {
                    isAuto = true;
                }
                if (isAuto)
                {
                    // Once the sample number passes the plot maximum, completion is checked for
                    // this plot and rated part only. Then the next plot is chosen using the
                    // configured order.
                    if (numMaxSample < NumSampCom)
                    {
                        var listComb = new List<CombinationsBD>();
                        listComb = await dataService.GetCombinationBD(Assesment.Id);

                        // Completion of this plot and part rated counts records holding values
                        // plus samples not marked for upload that have no values. Example:
                        // numMaxSample 3 with 2 such records and 1 such sample gives 3, so the
                        // alert shows.
                        var listAllPlotPRComp = listComb.FindAll(x => x.NumPlot == numPlotCom && x.PartRateId == partRatesId && x.Combination.Length > 3);
                        var lSamIma = _samples.FindAll(x => x.PlotNumber == numPlotCom && x.PartRatedId == partRatesId && x.forUpload == false && x.Combinations.Length < 4);
                        var totalComp = listAllPlotPRComp.Count() + lSamIma.Count();

                        if (numMaxSample <= totalComp)
                        {
                            await Application.Current.MainPage.DisplayAlert(
                                "Completed Plot",
                                "All samples of the plot: " + NumPlotCom + " are completed",
                                "OK");
                        }
                        string valueOrderPlots;
                        if (Xamarin.Forms.Application.Current.Properties.ContainsKey("OrderPlots"))
                        {
                            valueOrderPlots = Xamarin.Forms.Application.Current.Properties["OrderPlots"].ToString();
                        }
                        else
                        {
                            // Without the "OrderPlots" setting, plot-number order is used. An
                            // unknown value also falls back to it in the switch below.
                            valueOrderPlots = "Plot_number";
                        }
                        // The serpentine and replicate orders need block and column data. Without
                        // that data, plots are always taken in plot-number order.
                        if (maxBlock > 0 && maxColumnNumber > 0)
                        {
                            switch (valueOrderPlots)
                            {
                                case "Plot_number":
                                    await OrderNumPlot();
                                    break;
                                case "Serpentine_Across":
                                    await OrderSerpentineAcross();
                                    break;
                                case "Serpentine_Replicates":
                                    await OrderSerpentineReplicates();
                                    break;
                                case "Order_Replicates":
                                    await OrderReplicates();
                                    break;
                                default:
                                    await OrderNumPlot();
                                    break;
                            }
                        }
                        else
                        {
                            await OrderNumPlot();
                        }

                    }
                }
             
                // ChangePlot shows the plot and sample now held in numPlotCom and numSampCom.
                // Without automatic moving, the plot stays the same and the sample number keeps
                // rising, even past numMaxSample.
                await ChangePlot(numPlotCom, numSampCom);

                // Cleared only after ChangePlot completes, so taps made while the page changes are
                // ignored.
                ChangeCombination = false;

            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
                System.Console.Write(e.StackTrace);
                Crashes.TrackError(e);
                ChangeCombination = false;
            }
        }
        /// <summary>
        /// Copies the stored values onto the current sample when that sample has a real image, and
        /// sets IsUpload and IsImage from it.
        /// </summary>
        public async Task SaveCombintationSample(string combination)
        {
            try
            {
                // The sample is matched by plot and sample number only, so the first match is used
                // whatever its part rated.
                var sample = _samples.Find(x => x.PlotNumber == numPlotCom && x.SampleNumber == numSampCom);
                if (sample != null)
                {
                    // A sample that is marked for upload sets IsUpload to false, and one that is
                    // not marked sets it to true. The combination is stored on the sample only
                    // when the sample has a real image.
                    IsUpload = sample.forUpload == true ? false : true;
                    // An image name of null, empty or "NoImages.png" means the sample has no
                    // image. IsImage then keeps its earlier value and nothing is stored.
                    if (sample.ImageLocal != null && sample.ImageLocal != "NoImages.png" && sample.ImageLocal != "")
                    {
                        IsImage = true;
                        await dataService.SaveCombintationSampleBD(Assesment.Id, numPlotCom, NumSampCom, partRatesId, combination);

                    }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
                System.Console.Write(e.StackTrace);
                Crashes.TrackError(e);
            }

        }
        /// <summary>
        /// Exit button of the edit-combination popup.
        /// </summary>
        public ICommand ButCommandExitEditComb
        {
            get
            {
                return new RelayCommand(CommandExitEditComb);
            }
        }
        /// <summary>
        /// The values on screen are saved before the popup closes, so leaving it keeps what was
        /// entered.
        /// </summary>
        public async void CommandExitEditComb()
        {
            await SaveCombination();
            GoButCancelCommand();
        }
        public ICommand comMenu => new RelayCommand(MenuSecundary);

        private async void MenuSecundary()
        {
            var MSaction = "";
            // The first option is the changeable TxtChangeSamGen text. The others are fixed
            // strings compared below, so each text here must match its comparison exactly.
            MSaction = await Application.Current.MainPage.DisplayActionSheet(
                null, 
                "Cancel",              
                null,
                TxtChangeSamGen,
                "Samples details",
                "Settings",
                "Upload All Samples",
                "Upload All General Views",
                "Delete All Samples",
                "Delete All General Views");

            // DisplayActionSheet returns null when the sheet is dismissed without a choice. Both
            // null and "Cancel" leave the screen unchanged.
            if (MSaction == null || MSaction == "Cancel")
                return;

            if (MSaction == TxtChangeSamGen)
            {
                goChangeSampleGeneral();
                return;
            }

            // Only the first option returns early. The remaining options are fixed and distinct,
            // so at most one of these checks matches.
            if (MSaction == "Samples details")
            {
                goSamplesDetails();
            }
            if (MSaction == "Settings")
            {
                goCommSetting();
            }           
            if (MSaction == "Upload All Samples")
            {
                UpdateImagesAssessment();
            }
            if (MSaction == "Upload All General Views")
            {
                UpdateGeneralViewsAssessment();
            }
            if (MSaction == "Delete All Samples")
            {
                DeleteAllSampleAssessment();
            }
            if (MSaction == "Delete All General Views")
            {
                DeleteGeneralView();
            }

        }

        /// <summary>
        /// Back button of the page.
        /// </summary>
        public ICommand commBack 
        {
            get
            {
                return new RelayCommand(goBack);
            }
        }
        public async void goBack()
        {
              
            var popupStack = PopupNavigation.Instance.PopupStack;
            // Back navigation is ignored while a popup is open, so the popup handles its own
            // dismissal first.
            if ( popupStack.Count < 1)
            {
                goInit();
            }
        }



        /// <summary>
        /// Leaves the page only when the edit view model's IsEnable is false. In every case it ends
        /// by refreshing the carousel.
        /// </summary>
        public async void goInit()
        {            

            var mainViewModel = MainViewModel.GetInstance();
            if (mainViewModel.EditAssessment != null)
            {
                if (!mainViewModel.EditAssessment.IsEnable)
                {
                    var bBack = true;
                    // Past-dated assessments leave without a confirmation prompt. Current or
                    // future ones ask the user first.
                    if (Assesment.EvDate.Date >= DateTime.Now.Date)
                    {
                        // ShowMessageBack asks the user, and a false answer keeps the page open.
                        bBack = await mainViewModel.EditAssessment.ShowMessageBack();
                    } 
                    
                    if (bBack)
                    {
                        await ((NavigableElement)Application.Current.MainPage).Navigation.PopAsync(false);
                        mainViewModel.GoTrialAssessmentsViewModel();
                    }

                }

            }

            // Runs on every path, including after the page has been popped.
            addDataCarosuel();
        }



        /// <summary>
        /// Builds a new RelayCommand for CommandNextPlot each time it is read.
        /// </summary>
        public ICommand ButCommandNextPlot
        {
            get
            {
                return new RelayCommand(CommandNextPlot);
            }
        }
    }
}
