/*
 * Moves the assessment editor between the plots of the current trial: forward, backward, or to a
 * plot picked from a list. Each move first saves the scores entered for the current plot and
 * sample as a combination record, or hands that record to DeleteCombintationSampleBD when nothing
 * was scored. It then picks the new plot and loads it through ChangePlot. The "OrderPlots"
 * application property sets the walk order: by plot number, or over the block and column grid in
 * row order or in a serpentine. The grid walks use numBlock and numColumnNumber as a shared cursor
 * and write the chosen plot to NumPlotCom, plotId and NumSampCom. The ChangeCombination flag stops
 * a second Next or Previous tap from starting while one is still running.
 */
using LanriVia.Common.Models;
using LanriVia.Common.Services;
using GalaSoft.MvvmLight.Command;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;

using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LanriVia.UIForms.ViewModels
{
    public partial class EditAssessmentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Handler for moving to the next plot. It is async void, so every failure has to be caught
        /// here. The catch logs the error, reports it to App Center Crashes and clears
        /// ChangeCombination so that later taps are not blocked for good.
        /// </summary>
        public async void CommandNextPlot()
        {
            try
            {
               

                // ChangeCombination acts as a busy flag: while a move is saving and loading,
                // further calls do nothing. It is set before the first await, so a second tap
                // during the save already sees it.
                if (!ChangeCombination)
                {
                    ChangeCombination = true;

                    // When IsUpload is set, the save step is skipped and only the move happens.
                    if (!IsUpload)
                    {
                        // This snapshot of the current plot and sample is built before the cursor
                        // moves, so it still describes the plot being left.
                        CombinationsBD combination = new CombinationsBD();

                        combination.AssessmentId = Assesment.Id;
                        combination.NumSample = NumSampCom;
                        combination.NumPlot = NumPlotCom;
                        combination.NumTreatment = TreatmentCom;
                        // GetPlotId returns 0 when no plot of the trial has this number.
                        combination.PlotId = await GetPlotId(numPlotCom);
                        combination.PartRateId = partRatesId;
                        combination.PartRated = ssuPR;
                        combination.IsImage = IsImage;
                        combination.IsUpload = IsUpload;


                        // The result is compared below with "[]", the text of an empty list, which
                        // means nothing was scored for this sample.
                        combination.Combination = await GetCombinations();
                        // Both flags are cleared after being copied into the record, so they apply
                        // only to the plot being left.
                        IsImage = false;
                        IsUpload = false;

                        // A non-empty result is stored, and the organism data, the sample data and
                        // the carousel are refreshed from it. An empty one goes to
                        // DeleteCombintationSampleBD together with the assessment, plot, sample
                        // and rated part.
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


                        // SeeCompletedPlot is called only while _mensajeCompletedPlots is false.
                        if (!_mensajeCompletedPlots)
                        {
                            SeeCompletedPlot();

                        }

                    }


                    // Plot number order is the default; it is also used when the stored property
                    // holds a value that matches none of the cases.
                    string valueOrderPlots = "Plot_number";

                    if (Xamarin.Forms.Application.Current.Properties.ContainsKey("OrderPlots"))
                    {
                        valueOrderPlots = Xamarin.Forms.Application.Current.Properties["OrderPlots"].ToString();
                    }
                    else
                    {
                        valueOrderPlots = "Plot_number";
                    }

                    // The grid walks need a known grid size. If either maximum is zero or below,
                    // plot number order is used whatever the setting says.
                    if (maxBlock > 0 && maxColumnNumber > 0)
                    {
                        switch (valueOrderPlots)
                        {
                            case "Plot_number": await OrderNumPlot(); break;
                            case "Serpentine_Across": await OrderSerpentineAcross(); break;
                            case "Serpentine_Replicates": await OrderSerpentineReplicates(); break;
                            case "Order_Replicates": await OrderReplicates(); break;
                            default: await OrderNumPlot(); break;
                        }
                    }
                    else
                    {
                        await OrderNumPlot();
                    }

                    // Loads the plot chosen above. When a walk reaches the end of the grid it
                    // returns without choosing a new plot, so this call gets the unchanged plot
                    // number.
                    await ChangePlot(numPlotCom, numSampCom);

                    // The flag is cleared here only on success; the catch clears it on failure.
                    ChangeCombination = false;
                }


            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                ChangeCombination = false;
            }
        }


        /// <summary>
        /// Steps to the plot with the next higher number and wraps to the lowest number after the
        /// last one. Example: with plots 101, 102 and 103 and the current plot 103, no number is
        /// higher, so 101 is chosen. On the wrap, numBlock and numColumnNumber keep their old
        /// values. With no plots, plotsList[0] throws and the caller's catch handles it.
        /// </summary>
        public async Task OrderNumPlot()
        {
            bool exitPlot = false;

            // Because the list is sorted ascending, the first plot above the current number is the
            // nearest one.
            List<Plot> plotsList = trial.Plots.OrderBy(p => p.Number).ToList<Plot>();

            foreach (Plot plot in plotsList)
            {
                if (plot.Number > NumPlotCom)
                {
                    NumPlotCom = plot.Number;
                    numBlock = plot.Block;
                    numColumnNumber = plot.ColumnNumber;
                    plotId = plot.Id;

                    // Every move starts at sample 1 of the new plot.
                    NumSampCom = 1;
                    exitPlot = true;
                    break;
                }
            }


            //Como no se encontro el plot siguiente al actual, vamos al primero de la lista
            if (!exitPlot)
            {
                NumPlotCom = plotsList[0].Number;
                plotId = plotsList[0].Id;

                NumSampCom = 1;
            }


        }

        /// <summary>
        /// Serpentine walk that runs along the blocks of one column and then turns into the next
        /// column. Odd columns run from block 1 up to maxBlock, and even columns run back down to
        /// block 1. Example with maxBlock 3 and maxColumnNumber 2: (block 1, column 1), (2,1),
        /// (3,1), (3,2), (2,2), (1,2), and there it stops.
        /// </summary>
        public async Task OrderSerpentineAcross()
        {

            bool exitPlot = false;
            // Column parity sets the direction within the column: even columns move to lower
            // blocks, odd columns to higher ones.
            bool isPar = numColumnNumber % 2 == 0 ? true : false;

            if (isPar)
            {
                if (numBlock > 1)
                    numBlock--;
                else
                {
                    // At the end of a column the walk turns into the next column at the same
                    // block, which is what makes the path a serpentine.
                    if (numColumnNumber < maxColumnNumber)
                    {
                        numColumnNumber += 1;
                    }
                    else
                    {
                        //se termino 
                        return;
                    }
                }

            }
            else
            {

                if (numBlock < maxBlock)
                    numBlock++;
                else
                {
                    if (numColumnNumber < maxColumnNumber)
                    {
                        numColumnNumber += 1;
                    }
                    else
                    {
                        //se termino 
                        return;
                    }
                }

            }

            List<Plot> plotsList = trial.Plots.OrderBy(p => p.Block).ThenBy(p => p.ColumnNumber).ToList<Plot>();

            foreach (Plot plot in plotsList)
            {
                // The scan matches the single cell (numBlock, numColumnNumber); if several plots
                // share that cell, the first one in block and column order wins.
                if (plot.Block == numBlock && plot.ColumnNumber== numColumnNumber)
                {
                    NumPlotCom = plot.Number;
                    numBlock = plot.Block;
                    numColumnNumber = plot.ColumnNumber;
                    plotId = plot.Id;

                    NumSampCom = 1;
                    exitPlot = true;
                    break;
                }
            }


            // A cell with no plot is skipped: the walk goes on from it to the next cell.
            if (!exitPlot)
            {
                // Each recursive call moves one more cell, so the depth equals the number of empty
                // cells in a row. The recursion ends at the latest at the grid's last cell. If it
                // ends there without a match, numBlock and numColumnNumber have moved on while
                // NumPlotCom keeps the previous plot.
                await OrderSerpentineAcross();
            }
        }

        /// <summary>
        /// Serpentine over rows of blocks. Odd blocks run from column 1 up to maxColumnNumber, and
        /// even blocks run back to column 1. At the end of a row the walk drops into the next block
        /// at the same column. Example with maxColumnNumber 3: (1,1), (1,2), (1,3), (2,3), (2,2),
        /// (2,1), (3,1).
        /// </summary>
        public async Task OrderSerpentineReplicates()
        {

            bool exitPlot = false;
            // Block parity sets the direction: even blocks move to lower columns, odd blocks to
            // higher ones.
            bool isPar = numBlock % 2 == 0 ? true : false;

            if (isPar)
            {
                if (numColumnNumber > 1)
                    numColumnNumber--;
                else
                {
                    if (numBlock < maxBlock)
                    {
                        numBlock += 1;
                    }
                    else
                    {
                        //se termino 
                        return;
                    }
                }

            }
            else
            {

                if (numColumnNumber < maxColumnNumber)
                    numColumnNumber++;
                else
                {
                    // Past maxColumnNumber in an odd block, the walk drops into the next block at
                    // the same column, which is the turn of the serpentine.
                    if (numBlock < maxBlock)
                    {
                        numBlock += 1;
                    }
                    else
                    {
                        //se termino 
                        return;
                    }
                }

            }

            List<Plot> plotsList = trial.Plots.OrderBy(p => p.Block).ThenBy(p => p.ColumnNumber).ToList<Plot>();

            foreach (Plot plot in plotsList)
            {
                if (plot.Block == numBlock && plot.ColumnNumber == numColumnNumber)
                {
                    NumPlotCom = plot.Number;
                    numBlock = plot.Block;
                    numColumnNumber = plot.ColumnNumber;
                    plotId = plot.Id;

                    NumSampCom = 1;
                    exitPlot = true;
                    break;
                }
            }


            // A cell with no plot is skipped: the walk goes on from it to the next cell.
            if (!exitPlot)
            {
                await OrderSerpentineReplicates();
            }
        }

        /// <summary>
        /// Plain row order: columns 1 to maxColumnNumber within a block, then column 1 of the next
        /// block. Example with maxColumnNumber 4: (1,4) is followed by (2,1). The walk stops at
        /// (maxBlock, maxColumnNumber).
        /// </summary>
        public async Task OrderReplicates()
        {
            bool exitPlot = false;


            if (numColumnNumber < maxColumnNumber)
                numColumnNumber++;
            else
            {
                //Como es la ultima columna paso al siguiente bloque
                if (numBlock < maxBlock)
                {
                    numBlock++;
                    // Reset to column 1 because every block is walked from its first column.
                    numColumnNumber = 1;
                }
                else
                {
                    //ya estoy en el ultimo plot
                    return;
                }
            }





            List<Plot> plotsList = trial.Plots.OrderBy(p => p.Block).ThenBy(p => p.ColumnNumber).ToList<Plot>();

            foreach (Plot plot in plotsList)
            {
                if (plot.Block == numBlock && plot.ColumnNumber == numColumnNumber)
                {
                    NumPlotCom = plot.Number;
                    numBlock = plot.Block;
                    numColumnNumber = plot.ColumnNumber;
                    plotId = plot.Id;

                    NumSampCom = 1;
                    exitPlot = true;
                    break;
                }
            }


            // A cell with no plot is skipped: the walk goes on from it to the next cell.
            if (!exitPlot)
            {
                await OrderReplicates();
            }
        }

        /// <summary>
        /// Steps to the plot with the next lower number. The sorted scan overwrites its choice with
        /// each plot below the old number and stops at the first plot that is not below it, so the
        /// last one kept is the nearest lower number. Example: with plots 101, 102 and 103 and the
        /// current plot 103, it takes 101, then 102, and 103 ends the loop, so 102 is chosen.
        /// </summary>
        public async Task OrderNumPlotPrev()
        {
            bool exitPlot = false;
            List<Plot> plotsList = trial.Plots.OrderBy(p => p.Number).ToList<Plot>();
            // The old number is copied because NumPlotCom is overwritten inside the loop, and the
            // comparison must keep using the starting plot.
            long oldPlotNumber = NumPlotCom;
           

            foreach (Plot plot in plotsList)
            {
                if (plot.Number < oldPlotNumber)
                {
                    NumPlotCom = plot.Number;
                    plotId = plot.Id;

                    NumSampCom = 1;
                    exitPlot = true;
                }
                else
                {
                    break;
                }
            }


            //Como no se encontro el plot anterior al actual, vamos al primero de la lista
            if (!exitPlot)
            {
                // Unlike OrderNumPlot there is no wrap to the other end here, so at the lowest
                // plot the first plot is chosen again.
                NumPlotCom = plotsList[0].Number;
                plotId = plotsList[0].Id;

                NumSampCom = 1;
            }


        }

        /// <summary>
        /// Reverse of OrderSerpentineAcross, retracing the same path. Even columns now climb to
        /// maxBlock and odd columns descend to block 1. At the end of a column the walk turns back
        /// into the previous column at the same block. Example with maxBlock 3: from (1,2) it goes
        /// to (2,2), (3,2), (3,1), (2,1), (1,1) and stops.
        /// </summary>
        public async Task OrderSerpentineAcrossPrev()
        {


            bool exitPlot = false;
            bool isPar = numColumnNumber % 2 == 0 ? true : false;




            if (isPar)
            {
                if (numBlock < maxBlock)
                    numBlock++;
                else
                {
                    //ya no se puede avanzar atras 
                    if (numColumnNumber > 1)
                    {
                        numColumnNumber -= 1;
                    }
                    else
                    {
                        //se termino 
                        return;
                    }
                }

            }
            else
            {

                if (numBlock > 1)
                    numBlock--;
                else
                {
                    if (numColumnNumber > 1)
                    {
                        numColumnNumber -= 1;
                    }
                    else
                    {
                        //se termino 
                        return;
                    }
                }

            }

            List<Plot> plotsList = trial.Plots.OrderBy(p => p.Block).ThenBy(p => p.ColumnNumber).ToList<Plot>();

            foreach (Plot plot in plotsList)
            {
                if (plot.Block == numBlock && plot.ColumnNumber == numColumnNumber)
                {
                    NumPlotCom = plot.Number;
                    numBlock = plot.Block;
                    numColumnNumber = plot.ColumnNumber;
                    plotId = plot.Id;

                    NumSampCom = 1;
                    exitPlot = true;
                    break;
                }
            }


            // A cell with no plot is skipped: the walk goes on from it to the next cell.
            if (!exitPlot)
            {
                await OrderSerpentineAcrossPrev();
            }
        }

        /// <summary>
        /// Reverse of OrderSerpentineReplicates. Even blocks climb back to maxColumnNumber and odd
        /// blocks descend to column 1, then the walk steps into the previous block at the same
        /// column. Example with maxColumnNumber 3: from (3,1) it goes to (2,1), (2,2), (2,3),
        /// (1,3), (1,2), (1,1).
        /// </summary>
        public async Task OrderSerpentineReplicatesPrev()
        {

            bool exitPlot = false;
            bool isPar = numBlock % 2 == 0 ? true : false;

            if (isPar)
            {
                if (numColumnNumber < maxColumnNumber)
                    numColumnNumber++;
                else
                {
                    if (numBlock > 1)
                    {
                        numBlock -= 1;
                    }
                    else
                    {
                        //se termino 
                        return;
                    }
                }

            }
            else
            {

                if (numColumnNumber > 1)
                    numColumnNumber--;
                else
                {
                    if (numBlock > 1)
                    {
                        numBlock -= 1;
                    }
                    else
                    {
                        //se termino 
                        return;
                    }
                }

            }

            List<Plot> plotsList = trial.Plots.OrderBy(p => p.Block).ThenBy(p => p.ColumnNumber).ToList<Plot>();

            foreach (Plot plot in plotsList)
            {
                if (plot.Block == numBlock && plot.ColumnNumber == numColumnNumber)
                {
                    NumPlotCom = plot.Number;
                    numBlock = plot.Block;
                    numColumnNumber = plot.ColumnNumber;
                    plotId = plot.Id;

                    NumSampCom = 1;
                    exitPlot = true;
                    break;
                }
            }


            // A cell with no plot is skipped: the walk goes on from it to the next cell.
            if (!exitPlot)
            {
                await OrderSerpentineReplicatesPrev();
            }
        }

        /// <summary>
        /// Reverse of OrderReplicates: columns count down within a block, and from column 1 the
        /// walk moves to column maxColumnNumber of the previous block. Example with maxColumnNumber
        /// 4: (2,1) is followed by (1,4).
        /// </summary>
        public async Task OrderReplicatesPrev()
        {
            bool exitPlot = false;


            if (numColumnNumber > 1)
                numColumnNumber--;
            else
            {
                //Como es la primera columna paso al bloque anterior
                if (numBlock > 1)
                {
                    numBlock--;
                    // Starting the previous block at its last column keeps this walk the exact
                    // reverse of OrderReplicates.
                    numColumnNumber = maxColumnNumber;
                }
                else
                {
                    //ya estoy en el primer plot
                    return;
                }
            }
            List<Plot> plotsList = trial.Plots.OrderBy(p => p.Block).ThenBy(p => p.ColumnNumber).ToList<Plot>();

            foreach (Plot plot in plotsList)
            {
                if (plot.Block == numBlock && plot.ColumnNumber == numColumnNumber)
                {
                    NumPlotCom = plot.Number;
                    numBlock = plot.Block;
                    numColumnNumber = plot.ColumnNumber;
                    plotId = plot.Id;

                    NumSampCom = 1;
                    exitPlot = true;
                    break;
                }
            }


            // A cell with no plot is skipped: the walk goes on from it to the next cell.
            if (!exitPlot)
            {
                await OrderReplicatesPrev();
            }
        }

        #region Commands

        public ICommand ButCommandPrevPlot
        {
            // A new RelayCommand that runs CommandPrevPlot is created on every read of the
            // property.
            get { return new RelayCommand(CommandPrevPlot); }
        }

        /// <summary>
        /// Runs the same save-then-move sequence as CommandNextPlot but with the backward walks.
        /// The ChangeCombination guard and the catch work the same way.
        /// </summary>
        public async void CommandPrevPlot()
        {

            try
            {
               
                if (!ChangeCombination)
                {
                    ChangeCombination = true;


                    if (!IsUpload)
                    {
                        CombinationsBD combination = new CombinationsBD();

                        combination.AssessmentId = Assesment.Id;
                        combination.NumSample = NumSampCom;
                        combination.NumPlot = NumPlotCom;
                        combination.NumTreatment = TreatmentCom;
                        combination.PlotId = await GetPlotId(numPlotCom);
                        combination.PartRateId = partRatesId;
                        combination.PartRated = ssuPR;
                        combination.IsImage = IsImage;
                        combination.IsUpload = IsUpload;

                        combination.Combination = await GetCombinations();
                        IsImage = false;
                        IsUpload = false;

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

                        if (!_mensajeCompletedPlots)
                        {
                            SeeCompletedPlot();

                        }

                    }

                    string valueOrderPlots = "Plot_number";

                    if (Xamarin.Forms.Application.Current.Properties.ContainsKey("OrderPlots"))
                    {
                        valueOrderPlots = Xamarin.Forms.Application.Current.Properties["OrderPlots"].ToString();
                    }
                    else
                    {
                        valueOrderPlots = "Plot_number";
                    }

                    // Same fallback as the forward path: without a grid size, plot number order is
                    // used.
                    if (maxBlock > 0 && maxColumnNumber > 0)
                    {
                        switch (valueOrderPlots)
                        {
                            case "Plot_number": await OrderNumPlotPrev(); break;
                            case "Serpentine_Across": await OrderSerpentineAcrossPrev(); break;
                            case "Serpentine_Replicates": await OrderSerpentineReplicatesPrev(); break;
                            case "Order_Replicates": await OrderReplicatesPrev(); break;
                            default: await OrderNumPlotPrev(); break;
                        }
                    }
                    else
                    {
                        await OrderNumPlotPrev();
                    }

                    await ChangePlot(numPlotCom, numSampCom);

                    ChangeCombination = false;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                ChangeCombination = false;
            }
        }

        #endregion

        /// <summary>
        /// Finds a plot's Id from its number by a linear scan and returns the first match. It
        /// returns 0 both when no plot has the number and when the lookup throws (for example when
        /// trial is null), so callers cannot tell the two cases apart.
        /// </summary>
        public async Task<long> GetPlotId(long numPlot)
        {
            try
            {              

                List<Plot> plotsList = trial.Plots.OrderBy(p => p.Number).ToList<Plot>();

                foreach (Plot plot in plotsList)
                {
                    if (plot.Number == numPlot)
                    {
                        return plot.Id;
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                System.Console.Write(ex.StackTrace);
                Crashes.TrackError(ex);
                return 0;
            }
        }

        /// <summary>
        /// As with the other commands, a new RelayCommand is created on each read.
        /// </summary>
        public ICommand ChangeSizeCarCommand => new RelayCommand(GoChangeSizeCar);

        /// <summary>
        /// Toggles the photo carousel between normal size and full screen, using the current icon
        /// name as the state. Only "ic_fullscreen.png" counts as normal size, and any other value
        /// switches back to normal. Full screen places the carousel in row 0 spanning two rows with
        /// photo size 750; normal places it in row 1 spanning one row with size 350.
        /// addDataCarosuel is called after the values change.
        /// </summary>
        public async void GoChangeSizeCar(){

           if(ImageFullScreen == "ic_fullscreen.png") {
                ImageFullScreen = "ic_fullscreen_exit.png";
                RowCarrusel = "0";
                RowSpanCarrusel = "2";
                SizePhoto = 750;
            }
            else
            {
                ImageFullScreen = "ic_fullscreen.png";
                RowCarrusel = "1";
                RowSpanCarrusel = "1";
                SizePhoto = 350;
            }

            addDataCarosuel();
        }

        public ICommand SelectChangePlot => new RelayCommand(GoChangePlot);

        /// <summary>
        /// Lets the user jump straight to any plot. The list labels every plot in number order with
        /// its treatment number, and the chosen label is parsed back into a plot number. Unlike
        /// Next and Previous, it neither checks nor sets ChangeCombination, and it leaves numBlock
        /// and numColumnNumber as they are.
        /// </summary>
        public async void GoChangePlot()
        {
            try
            {

               
                List<string> nPlots = new List<string>();

                List<Plot> plotsList = trial.Plots.OrderBy(p => p.Number).ToList<Plot>();
               

                foreach (Plot plot in plotsList)
                {
                    nPlots.Add(plot.Number.ToString() + " (Treat. number: "+ plot.TreatNumber.ToString() +")");
                }

                // DisplayActionSheet returns the text of the pressed button. The cancel button
                // gives "Cancel", and null is also treated below as no choice.
                string action = await Application.Current.MainPage.DisplayActionSheet("Select Plot number:", "Cancel", null, nPlots.ToArray());

                

                if (action != null && action!="Cancel")
                {


                    // Same save of the plot being left as in CommandNextPlot. It runs only after a
                    // plot was chosen, so a cancel leaves the current data unsaved.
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
                        IsImage = false;
                        IsUpload = false;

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
                       
                        if (!_mensajeCompletedPlots)
                        {
                            SeeCompletedPlot();
                        }

                    }

                    // The plot number is everything before the last "(". For "12 (Treat. number:
                    // 3)" that is "12 ", trimmed to "12" and parsed to 12, and the plot is then
                    // loaded at sample 1.
                    Int32 pTo = action.LastIndexOf("(");
                    var numPSt = action.Substring(0, pTo).Trim();

                    await ChangePlot(Int64.Parse(numPSt), 1);
                }

              

            }
            catch (Exception ex)
            {

             // Any failure here, including a number that does not parse, is shown to the user in
             // an alert and reported to Crashes; no state is reset.
             await Application.Current.MainPage.DisplayAlert("Error select plot", ex.Message, "ACCEPT");
         
                Crashes.TrackError(ex);
              
            }
        }        
    }
}
