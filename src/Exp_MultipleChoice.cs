/*
 * Runs a multiple-choice trial sequence. UpdateCanvas reads each trial's answer areas from the
 * trial XML or from the constant ROI list, draws them as images or centred text on WorkingCanvas
 * under UpdateCanvasMtx, and copies the result to the experiment window. SelectionHandler
 * highlights a chosen area and, outside speller mode, calls PerformSelection, which adds the
 * area's value to SumVal. Once MaxSelectionsPerTrial selections are counted, the trial result is
 * stored and the next trial, the switch from training to real trials, or the end of the test
 * follows. A timeout records a "T" result and advances the same way, and Custom_DoNextTrial zeroes
 * the per-trial sum and counter before the base trial setup.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Globalization;
using System.Media;
using System.Diagnostics;
using SREYELINKLib;

namespace dralaRo
{
    public class Exp_MultipleChoice:Experiment
    {
        /// <summary>
        /// Value accumulated over the current trial's selections; it is stored with the trial
        /// result on completion or on timeout.
        /// </summary>
        public double SumVal=0.0;
        /// <summary>
        /// When true, each selection adds value / SelectionsPerTrial of the current trial node, so
        /// a completed trial's SumVal is the mean of its selection values.
        /// </summary>
        public bool UseMultipleSelectionsPerTrial = false;
        public bool UpdateSpellerMenu = false;
        public int ActTrialNumOfSelections = 0;
        /// <summary>
        /// Starts at 1, so each selection completes a trial; PerformSelection reloads it from the
        /// trial node on every selection when UseMultipleSelectionsPerTrial is set.
        /// </summary>
        public int MaxSelectionsPerTrial = 1;

        public Exp_MultipleChoice(TestControlWindow _tcw, ExperimentMainForm _expw):base(_tcw, _expw){
        }


        public Exp_MultipleChoice(ExperimentMainForm _expw, string datapath, string logpath, string sInputMode):
            base(_expw, datapath, logpath, sInputMode){
        }

        /// <summary>
        /// Both nodes are required: SelectSingleNode returns null for a missing node, which throws
        /// here, and bool.Parse rejects any text other than true or false in any letter case.
        /// </summary>
        public override void CustomXMLLoad(XmlDocument xmldoc){
            UseMultipleSelectionsPerTrial = bool.Parse(xmldoc.SelectSingleNode("Experiment/UseMultipleSelectionsPerTrial").InnerText);
            UpdateSpellerMenu = bool.Parse(xmldoc.SelectSingleNode("Experiment/UpdateSpellerMenu").InnerText);
        }

        
        /// <summary>
        /// Scoring state is reset before the base implementation runs, so the new trial starts with
        /// a zero sum and no counted selections.
        /// </summary>
        public override void Custom_DoNextTrial(){
            SumVal = 0.0;
            ActTrialNumOfSelections = 0;

            if (UpdateSpellerMenu)
            {
                if (ExpInputMode == InputMode.P300Speller)
                {
                    // The trial number sent is 1-based: ActualTrialNumber 0 sends sSpellerMenu
                    // followed by "1" and a newline.
                    string msg = sSpellerMenu + (ActualTrialNumber+1).ToString() + "\n";
                    SendUDPString(msg);
                    // The three UDP sends are spaced 100 ms apart, with PauseOff before PauseOn,
                    // so this call blocks its thread for about 200 ms.
                    System.Threading.Thread.Sleep(100);
                    SendUDPString(PauseOff);
                    System.Threading.Thread.Sleep(100);
                    SendUDPString(PauseOn);
                }            
            }

            base.Custom_DoNextTrial();
        }


        /// <summary>
        /// Positions come from percentage centre coordinates. With bConstantRois, geometry comes
        /// from ROIs and only images or text may vary per trial; otherwise every property comes
        /// from the trial's own ROI nodes.
        /// </summary>
        public override void UpdateCanvas(){
            int cx, cy, height, width, x, y;
            string sx, sy;
            string sImgName = "";
            string sTxt = "";

            try
            {
                // Constant layout: geometry and the active flag come from ROIs, while images come
                // from ROIs or, when bConstantROIImages is false, from the trial's ROI node with
                // the same index i.
                if (bConstantRois)
                {
                    UpdateConstantROIList();
                    UpdateCanvasMtx.WaitOne();
                    Graphics g = Graphics.FromImage(WorkingCanvas);
                    g.Clear(bkgrnd);
                    XmlNodeList trial_items;
                    if (bTrainingMode)
                        trial_items = TrainingTrials.Item(ActualTrialNumber).SelectNodes("ROIs/ROI");
                    else
                        trial_items = Trials.Item(ActualTrialNumber).SelectNodes("ROIs/ROI");


                    for (int i = 0; i < ROIs.Count; i++)
                    {
                        // In speller mode, areas whose active text is true are not drawn; i still
                        // counts them, so the 1-based area numbers sent below keep each area's
                        // list position.
                        bool require_blink = bool.Parse(ROIs.Item(i).SelectSingleNode("active").InnerText.ToString());
                        if ((ExpInputMode == InputMode.P300Speller) && (require_blink == true))
                            continue;

                        // Get ROI dimensions and position                    
                        width = int.Parse(ROIs.Item(i).SelectSingleNode("w").InnerText.ToString());
                        height = int.Parse(ROIs.Item(i).SelectSingleNode("h").InnerText.ToString());
                        sx = ROIs.Item(i).SelectSingleNode("x").InnerText.ToString();
                        sy = ROIs.Item(i).SelectSingleNode("y").InnerText.ToString();
                        // "25%" becomes 25 after the current culture's percent sign is removed;
                        // int.Parse throws on anything left that is not an integer, such as
                        // "25.5".
                        cx = int.Parse(sx.Replace(NumberFormatInfo.CurrentInfo.PercentSymbol, ""));   // Percent of center point
                        cy = int.Parse(sy.Replace(NumberFormatInfo.CurrentInfo.PercentSymbol, ""));

                        // Get absolute X and Y
                        x = cx * ScreenWidth / 100;
                        // Multiplying before dividing keeps integer precision: cx 25 on a
                        // 1920-pixel screen gives 25 * 1920 / 100 = 480, the area's centre.
                        y = cy * ScreenHeight / 100;

                        if (bEyelinkConnected)
                        {
                            string iarea_string = ROIs.Item(i).SelectSingleNode("ID").InnerText.ToString();
                            // The rectangle is sent as left, top, right, bottom around the centre;
                            // for example, centre 480 with width 200 gives 380 and 580. It carries
                            // the 1-based index and the node's ID text.
                            ET.SendMessage("!V IAREA RECTANGLE " + (i + 1) + " " + (x - width / 2).ToString() + " " + (y - height / 2).ToString() + " " + (x + width / 2).ToString() + " " + (y + height / 2).ToString() + " " + iarea_string);
                        }

                        if (bConstantROIImages)
                        {
                            sImgName = ROIs.Item(i).SelectSingleNode("img").InnerText.ToString();
                        }
                        else
                        {
                            // With per-trial images, the trial must list at least as many ROI
                            // nodes as ROIs; Item(i) returns null past the end, and the property
                            // access then throws into the catch.
                            sImgName = trial_items.Item(i).SelectSingleNode("img").InnerText.ToString();
                            // When bConstantROIImages is set, sTxt is never assigned and stays
                            // empty, so an area with no image draws nothing.
                            sTxt = trial_items.Item(i).SelectSingleNode("text").InnerText.ToString();
                        }

                        if (sImgName != "")
                        {
                            // The file is disposed right after drawing; a missing or unreadable
                            // file throws and ends the whole redraw through the catch.
                            Image im = Image.FromFile(sImagePath + sImgName);
                            // The image is stretched to width x height, so its top-left corner is
                            // the area's whatever the file's own pixel size.
                            x = x - width / 2;
                            y = y - height / 2;

                            g.DrawImage(im, x, y, width, height);
                            im.Dispose();
                            if (bEyelinkConnected)
                            {
                                ET.SendMessage("!V IMGLOAD TOP_LEFT " + sImagePath + sImgName + " " + x + " " + y);                                
                            }

                        }
                        else if (sTxt != "")
                        {
                            // location
                            x = x - width / 2;
                            y = y - height / 2;

                            //  Font
                            Font myfont =
                               new Font("Arial", 22,
                                          FontStyle.Bold, GraphicsUnit.Point);
                            // The finally disposes the font even when DrawString throws.
                            try
                            {
                                //  Create a rectangle that represents the drawing area.
                                RectangleF drawRect =
                                   new Rectangle(x, y, width, height);
                                //  Set format of string.
                                StringFormat drawFormat = new StringFormat();
                                // Centring on both axes places the text in the middle of the width
                                // x height box.
                                drawFormat.Alignment = StringAlignment.Center;
                                drawFormat.LineAlignment = StringAlignment.Center;
                                //  Draw string to screen.
                                SolidBrush myBrush = new SolidBrush(frgrnd);
                                g.DrawString(sTxt, myfont, myBrush, drawRect, drawFormat);
                                myBrush.Dispose();
                                drawFormat.Dispose();
                            }
                            finally
                            {
                                if (myfont != null)
                                    myfont.Dispose();
                            }
                        }
                    }

                    g.Dispose();
                    myExpW.CopyImage(WorkingCanvas);
                    // Anything that throws after WaitOne reaches the catch below, which releases
                    // the mutex.
                    UpdateCanvasMtx.ReleaseMutex();

                }
                else
                {

                    // Variable layout: the ROI list is updated from the trial before the canvas
                    // mutex is taken, and the loop runs over the trial's own node count, so trials
                    // may differ in their number of answers.
                    UpdateVariableROIList();
                    UpdateCanvasMtx.WaitOne();
                    Graphics g = Graphics.FromImage(WorkingCanvas);
                    g.Clear(bkgrnd);

                    XmlNodeList trial_items;
                    if (bTrainingMode)
                        trial_items = TrainingTrials.Item(ActualTrialNumber).SelectNodes("ROIs/ROI");
                    else
                        trial_items = Trials.Item(ActualTrialNumber).SelectNodes("ROIs/ROI");


                    for (int i = 0; i < trial_items.Count; i++)
                    {
                        
                        bool require_blink = bool.Parse(trial_items.Item(i).SelectSingleNode("active").InnerText.ToString());
                        if ((ExpInputMode == InputMode.P300Speller) && (require_blink==true))
                            continue;

                        // Get ROI dimensions and position
                        width = int.Parse(trial_items.Item(i).SelectSingleNode("w").InnerText.ToString());
                        height = int.Parse(trial_items.Item(i).SelectSingleNode("h").InnerText.ToString());
                        sx = trial_items.Item(i).SelectSingleNode("x").InnerText.ToString();
                        sy = trial_items.Item(i).SelectSingleNode("y").InnerText.ToString();
                        cx = int.Parse(sx.Replace(NumberFormatInfo.CurrentInfo.PercentSymbol, ""));   // Percent of center point
                        cy = int.Parse(sy.Replace(NumberFormatInfo.CurrentInfo.PercentSymbol, ""));

                        // Get absolute X and Y
                        x = cx * ScreenWidth / 100;
                        y = cy * ScreenHeight / 100;

                        if (bEyelinkConnected)
                        {
                            string iarea_string = trial_items.Item(i).SelectSingleNode("ID").InnerText.ToString();
                            ET.SendMessage("!V IAREA RECTANGLE " + (i + 1) + " " + (x - width / 2).ToString() + " " + (y - height / 2).ToString() + " " + (x + width / 2).ToString() + " " + (y + height / 2).ToString() + " " + iarea_string);
                        }


                        // The text is read only for an answer with no image.
                        sImgName = trial_items.Item(i).SelectSingleNode("img").InnerText.ToString();
                        if (sImgName == "")
                            sTxt = trial_items.Item(i).SelectSingleNode("text").InnerText.ToString();

                        if (sImgName != "")
                        {
                            Image im = Image.FromFile(sImagePath + sImgName);
                            x = x - width / 2;
                            y = y - height / 2;

                            g.DrawImage(im, x, y, width, height);
                            im.Dispose();
                            if (bEyelinkConnected)
                            {
                                ET.SendMessage("!V IMGLOAD TOP_LEFT " + sImagePath + sImgName + " " + x + " " + y);
                            }
                        }
                        else if (sTxt != "")
                        {
                            // location
                            x = x - width / 2;
                            y = y - height / 2;

                            //  Font
                            Font myfont =
                               new Font("Arial", 22,
                                          FontStyle.Bold, GraphicsUnit.Point);
                            try
                            {
                                //  Create a rectangle that represents the drawing area.
                                RectangleF drawRect =
                                   new Rectangle(x, y, width, height);
                                //  Set format of string.
                                StringFormat drawFormat = new StringFormat();
                                drawFormat.Alignment = StringAlignment.Center;
                                drawFormat.LineAlignment = StringAlignment.Center;
                                //  Draw string to screen.
                                SolidBrush myBrush = new SolidBrush(frgrnd);
                                g.DrawString(sTxt, myfont, myBrush, drawRect, drawFormat);
                                myBrush.Dispose();
                                drawFormat.Dispose();
                            }
                            finally
                            {
                                if (myfont != null)
                                    myfont.Dispose();
                            }
                        }
                    }

                    g.Dispose();
                    myExpW.CopyImage(WorkingCanvas);
                    UpdateCanvasMtx.ReleaseMutex();
                }
            }
            catch (Exception e)
            {
                // Any parsing, file or drawing error in either branch ends the redraw here, and
                // its message and stack trace are shown in a modal box.
                UpdateCanvasMtx.ReleaseMutex();
                MessageBox.Show("Update Canvas Error: " + e.Message.ToString() + "\r\n" + e.StackTrace);
            }
        }


        
        /// <summary>
        /// Ends the trial with a timeout record holding whatever SumVal has accumulated so far,
        /// stops both timers, then advances the trial index as PerformSelection does when a trial
        /// completes.
        /// </summary>
        public override void TimeoutTimer_Elapsed(Object obj, EventArgs e){
            
            myResultList.Add(new ResultListElement(SumVal, "T", "Timeout"));            
            
            NumOfTimeout++;
            TimeoutTimer.Stop();
            StopPeriodicTimer();
            myLog.Log("Trial " + ActualTrialNumber.ToString() + " Timout : ");
            if (bUseSounds) {
                SPTimeout.Play();                
            }
            if (bEyelinkConnected) 
               ET.SendCommand("TRIAL_RESULT 0");

            if (bTrainingMode)
            {
                // Pre-increment: with 5 training trials, finishing index 4 makes it 5, which fails
                // the test, so FromTrainingToTrials runs instead of another trial.
                if (++ActualTrialNumber < TrainingTrials.Count)
                {
                    DoNextTrial();
                }
                else
                {
                    FromTrainingToTrials();
                }
            }
            else
            {
                if (++ActualTrialNumber < Trials.Count)
                {
                    DoNextTrial();
                }
                else
                {
                    // Leaves the index on the last valid trial rather than one past the end before
                    // EndOfTest runs.
                    ActualTrialNumber = Trials.Count-1;
                    EndOfTrials = true;
                    EndOfTest();
                }
            }            
        }
        

        /// <summary>
        /// Optionally plays the selection sound synchronously, followed by a 50 ms pause. Then,
        /// holding the lock on myROIList, it either updates the speller highlight on the window's
        /// thread or shows the gaze-selected area and scores it.
        /// </summary>
        public override void SelectionHandler()
        {
            int act_roi = ROI_Selected;

            if (bUseSounds)
            {
                SPSelection.PlaySync();
                System.Threading.Thread.Sleep(50);
            }

            lock (myROIList)
            {
                if (ExpInputMode == InputMode.P300Speller)
                {
                    // Invoke runs the lambda on the window's thread and waits for it, so the
                    // highlight is finished while the list lock is still held.
                    myExpW.Invoke(new EventHandler((c, e) => {

                        // When area 0 is active the selectable IDs run from 0 to Count-1;
                        // otherwise they run from 1 to Count-1.
                        if (myROIList.myRoiList[0].bActive)
                        {
                            min_ROI_ID = 0;
                            max_ROI_ID = myROIList.myRoiList.Count - 1;
                        }
                        else
                        {
                            min_ROI_ID = 1;
                            max_ROI_ID = myROIList.myRoiList.Count - 1;
                        }

                        myTranspLayer.ManageHighlightSelection(myROIList, ROI_Selected, HighlightSelectionColor, iHighlightSelectionSize);
                    }));
                }
                else
                {
                    // GD_AreaSelected is the rectangle the ROI list stores when IsSustainedInROI
                    // reports a selection. The window is refreshed synchronously, and the
                    // highlight is then turned off before the selection is scored.
                    myExpW.UpdateSelectedArea(myROIList.GD_AreaSelected.x, myROIList.GD_AreaSelected.y, myROIList.GD_AreaSelected.w, myROIList.GD_AreaSelected.h, HighlightSelectionColor, iHighlightSelectionSize);
                    myExpW.Invoke(new EventHandler((c, e) => {
                        myExpW.Refresh();
                    }));
                    myExpW.TurnOffSelectedArea();
                    myExpW.TurnOffInROIArea();

                    PerformSelection();
                }
            }
        }

        /// <summary>
        /// Takes the item text and value from the speller's selected area or from GD_AreaSelected,
        /// clears the selection state, then adds the value to SumVal. Once the per-trial quota is
        /// met it records the trial and advances; otherwise, outside speller mode, it restarts the
        /// timers for the next selection.
        /// </summary>
        public override void PerformSelection()
        {
            string sel;
            int val;

            if (ExpInputMode == InputMode.P300Speller)
            {                
                // ROI_Selected must still hold a valid index here; it is set to NO_ROI only after
                // these reads.
                sel = myROIList.myRoiList[ROI_Selected].sItem;
                val = myROIList.myRoiList[ROI_Selected].iValue;
            }
            else
            {
                sel = myROIList.GD_AreaSelected.item;
                val = myROIList.GD_AreaSelected.value;
            }
            
            myLog.Log("PerformSelection - Target selected: " + sel);


            bROISelected = false;
            ROI_Selected = RoiList.NO_ROI;

            if (bEyelinkConnected) 
                ET.SendCommand("TRIAL_RESULT 0");



            if (UseMultipleSelectionsPerTrial)
            {
                // SelectionsPerTrial is reread on every selection, so each trial node must contain
                // it while this mode is on.
                if (bTrainingMode)
                    MaxSelectionsPerTrial = int.Parse(TrainingTrials.Item(ActualTrialNumber).SelectSingleNode("SelectionsPerTrial").InnerText);
                else
                    MaxSelectionsPerTrial = int.Parse(Trials.Item(ActualTrialNumber).SelectSingleNode("SelectionsPerTrial").InnerText);

                // With 3 selections per trial and values 1, 0, 1, SumVal goes 0.333, 0.333, 0.667,
                // and the trial score adds Math.Round(0.667) = 1.
                SumVal += (double)val / MaxSelectionsPerTrial;
            }
            else
            {
                // SumVal is the plain sum of values; with MaxSelectionsPerTrial at 1, the first
                // selection completes the trial.
                SumVal += val;
            }

            ActTrialNumOfSelections++;

            // The counter is zeroed when the quota is reached and at the start of every trial.
            if (ActTrialNumOfSelections >= MaxSelectionsPerTrial)
            {
                ActTrialNumOfSelections = 0;
                // Only the last selection's item text is stored alongside the trial total.
                myResultList.Add(new ResultListElement(SumVal, sel, ""));
                // Math.Round rounds halves to even, so a total of 0.5 adds 0 and a total of 1.5
                // adds 2.
                TrialScore += (int)Math.Round(SumVal,0);
                
                if (bTrainingMode)
                {
                    if (++ActualTrialNumber < TrainingTrials.Count)
                    {
                        DoNextTrial();
                    }
                    else
                    {
                        FromTrainingToTrials();
                    }
                }
                else
                {
                    if (++ActualTrialNumber < Trials.Count)
                    {
                        DoNextTrial();
                    }
                    else
                    {
                        ActualTrialNumber = Trials.Count-1;
                        EndOfTrials = true;
                        EndOfTest();
                    }
                }
            } 
            else if (ExpInputMode != InputMode.P300Speller)
            {
                // The timers restart only outside speller mode, while the trial waits for its next
                // selection.
                TimeoutTimer.Start();
                StartPeriodicTimer();
            }
        }
    }
}
