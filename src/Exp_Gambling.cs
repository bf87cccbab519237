/*
 * Runs a four-deck card gambling task on the experiment framework. CustomInit creates four empty
 * decks, and CustomXMLLoad must run after it to read the layout, texts and money settings and to
 * fill each deck from the text file named by the matching DECK node. Region i shows the current
 * card value of deck i, and a selection draws the next card from the deck whose index equals the
 * selected region. Each selection shows win and loss feedback, adds the card's net value to the
 * player's money and then starts the next trial or ends the test, while UpdateCanvas draws the
 * regions, a money bar and the status message. ActualMoney, GivenMoney, CGStatus and each deck's
 * card position are the state these steps share.
 */
namespace dralaRo
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Diagnostics;
    using System.Windows.Forms;
    using System.Xml;
    using System.IO.Ports;
    using System.IO;
    using System.Drawing;
    using System.Globalization;

    public class Exp_Gambling : Experiment
    {
        string BackGroundString;
        /// <summary>
        /// DefaultMoney is the starting stake and also the refill when money runs out. GivenMoney
        /// adds up every stake handed out and sets the width of the red bar. MaxMoney is the amount
        /// that fills the whole bar width.
        /// </summary>
        int DefaultMoney, GivenMoney, MaxMoney;

        /// <summary>
        /// Position and size of the money bar, as percentages of the screen width or height; the X
        /// default of 10 is replaced when the XML is loaded.
        /// </summary>
        int infoRectX=10; int infoRectY, infoRectW, infoRectH;
        /// <summary>
        /// Amounts of the last card's win and loss parts, set in SelectionHandler and printed by
        /// the feedback messages in UpdateCanvas.
        /// </summary>
        int WinMoney, LoseMoney;
        public  string DefaultWinString, DefaultLoseString, DefaultCurrency, DefaultAllLostString, DefaultBrokenString, DefaultMessage;
        public  int DefaultFontSize;

        /// <summary>
        /// Chooses which message UpdateCanvas draws under the money bar; SelectionHandler sets a
        /// feedback state, redraws, and then sets WaitingForSelection again before the next trial.
        /// </summary>
        public enum CardGamblingStatus
        {
            WaitingForSelection,
            PositiveFeedBack,
            NegativeFeedback,
            LostAllMoney,
            Broken
        }

        /// <summary>
        /// Player's current money; it sets the width of the green bar as ActualMoney * w /
        /// MaxMoney.
        /// </summary>
        int ActualMoney = 0;
        public CardGamblingStatus CGStatus = CardGamblingStatus.WaitingForSelection;

        /// <summary>
        /// Four decks indexed by region number and created in CustomInit; each deck keeps its own
        /// position of the next card.
        /// </summary>
        public Deck[] deck;

        /// <summary>
        /// DECK nodes from the XML; CustomXMLLoad reads only the first four, in order A to D.
        /// </summary>
        public XmlNodeList decks;
        public int NumOfTrials;
		
		public int CardsInDeck;

        /// <summary>
        /// Fixed indices of the four decks in the deck array.
        /// </summary>
        int A = 0, B = 1, C = 2, D = 3;

        /// <summary>
        /// Both constructors only pass their arguments to the Experiment base; the decks are built
        /// later in CustomInit.
        /// </summary>
        public Exp_Gambling(TestControlWindow _tcw, ExperimentMainForm _expw)
            : base(_tcw, _expw)
        {
            
        }

        public Exp_Gambling(ExperimentMainForm _expw, string datapath, string logpath, string sInputMode)
        : base(_expw, datapath, logpath, sInputMode)
        {
            
           
        }

        /// <summary>
        /// Must run before CustomXMLLoad, which appends cards to these decks; calling it again
        /// discards all loaded cards and deck positions.
        /// </summary>
        public override void CustomInit()
        {
            ActualMoney = 0;
			
            deck = new Deck[4];
            deck[A] = new Deck();
            deck[B] = new Deck();
            deck[C] = new Deck();
            deck[D] = new Deck();
        }

        public override void CustomXMLLoad(XmlDocument xmldoc)
        {
            BackGroundString = xmldoc.SelectSingleNode("Experiment/BackgroundText").InnerText;

            // The current culture's percent symbol is stripped, and UpdateCanvas always treats the
            // number as a percentage, so "10%" and "10" give the same bar position.
            infoRectX = int.Parse(xmldoc.SelectSingleNode("Experiment/InfoRectangleX").InnerText.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
            infoRectY = int.Parse(xmldoc.SelectSingleNode("Experiment/InfoRectangleY").InnerText.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
            infoRectW = int.Parse(xmldoc.SelectSingleNode("Experiment/InfoRectangleW").InnerText.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
            infoRectH = int.Parse(xmldoc.SelectSingleNode("Experiment/InfoRectangleH").InnerText.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
            
            DefaultWinString = xmldoc.SelectSingleNode("Experiment/DefaultWinText").InnerText;
            DefaultAllLostString = xmldoc.SelectSingleNode("Experiment/DefaultAllLostText").InnerText;
            DefaultBrokenString = xmldoc.SelectSingleNode("Experiment/DefaultBrokenText").InnerText;
            DefaultLoseString = xmldoc.SelectSingleNode("Experiment/DefaultLoseText").InnerText;
            DefaultCurrency = xmldoc.SelectSingleNode("Experiment/DefaultCurrency").InnerText;
            DefaultMessage = xmldoc.SelectSingleNode("Experiment/DefaultMessage").InnerText;
            DefaultFontSize = int.Parse(xmldoc.SelectSingleNode("Experiment/DefaultFontSize").InnerText);

            DefaultMoney = int.Parse(xmldoc.SelectSingleNode("Experiment/DefaultMoney").InnerText);
            // The first stake counts as given money, so the red bar starts at the same width as
            // the green one.
            GivenMoney = DefaultMoney;
            MaxMoney = int.Parse(xmldoc.SelectSingleNode("Experiment/MaxMoney").InnerText);

            ActualMoney = DefaultMoney;

        
            decks = xmldoc.SelectNodes("Experiment/DECKS/DECK");

            NumOfTrials = int.Parse(xmldoc.SelectSingleNode("Experiment/NumberOfTrials").InnerText);
			
            CardsInDeck = int.Parse(xmldoc.SelectSingleNode("Experiment/CardsInDeck").InnerText);

            // An error in any deck file stops loading at that point; decks already read keep their
            // cards, and the error is only shown in a message box.
            try
            {
                //Stream reader
                for (int DeckNum=0; DeckNum < 4; DeckNum++)
                {
                    string path = decks[DeckNum].SelectSingleNode("path").InnerText;
                    using (StreamReader readtext = new StreamReader(path))
                    {
                        string readText;
                        while ((readText = readtext.ReadLine()) != null)
                        {
                            // Each line such as 90;-10 becomes one card with win text 90, loss
                            // text -10 and net value 80; a line without a semicolon is skipped.
                            deck[DeckNum].AddLine(readText);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                MessageBox.Show("Gambling XML Custom Load Error: " + e.InnerException + " - " + e.Source.ToString());
            }

            
        }

        /// <summary>
        /// Redraws the whole working canvas while holding UpdateCanvasMtx and hands it to the
        /// experiment window with CopyImage; callers still invalidate the window to show it.
        /// </summary>
        public override void UpdateCanvas()
        {
            int x, y, w, h, i, given_width, actual_width,cx,cy,divisions;
            string sx, sy, itemFile;
            string msg = "", basic_item = "";
            // The mutex is released in finally, so an error while drawing does not leave it owned.
            UpdateCanvasMtx.WaitOne();
            Graphics myCanvas = Graphics.FromImage(WorkingCanvas);
            myCanvas.Clear(bkgrnd);
                        
            // Rebuilding the region list here refreshes each region's value from its deck's
            // current card before anything is drawn.
            UpdateConstantROIList();

            try
            {

                // Region images are skipped in P300 speller mode, but the money bar and the
                // message are drawn in every mode.
                if (ExpInputMode != InputMode.P300Speller)
                {
                    for (i = 0; i < ROIs.Count; i++)
                    {
                        w = int.Parse(ROIs.Item(i).SelectSingleNode("w").InnerText.ToString());
                        h = int.Parse(ROIs.Item(i).SelectSingleNode("h").InnerText.ToString());
                        sx = ROIs.Item(i).SelectSingleNode("x").InnerText.ToString();
                        sy = ROIs.Item(i).SelectSingleNode("y").InnerText.ToString();
                        x = int.Parse(sx.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                        y = int.Parse(sy.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                        // The ROI centre is a percentage of the screen when it has a percent sign,
                        // as in UpdateConstantROIList, and otherwise in pixels. For example, x=25%
                        // on a 1920-pixel screen gives cx=480.
                        cx = sx.Contains(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol) ? x * ScreenWidth / 100 : x;
                        cy = sy.Contains(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol) ? y * ScreenHeight / 100 : y;

                        if(bEyelinkConnected)
                        {
                            string id=ROIs.Item(i).SelectSingleNode("ID").InnerText.ToString();
                            // Reports each region to the eye tracker as a rectangle numbered from
                            // 1, given by its left, top, right and bottom edges and followed by
                            // the region ID.
                            ET.SendMessage("!V IAREA RECTANGLE " + (i+1).ToString() + " " + (cx-w/2).ToString() + " " + (cy-h/2).ToString() + " " + (cx+w/2).ToString() + " " + (cy+h/2).ToString() + " " + id);
                        }
                        itemFile = ROIs.Item(i).SelectSingleNode("img").InnerText.ToString();
                        if (itemFile != "")
                        {
                            // The region's image file name is appended to sImagePath, and the
                            // image is drawn at its natural size, centred on the region centre.
                            Image myItem = Image.FromFile(sImagePath + itemFile);
                            
                            x = cx - myItem.Width / 2;
                            y = cy - myItem.Height / 2;
                            myCanvas.DrawImageUnscaled(myItem, x, y);
                            // The eye tracker gets the image path with its top-left corner,
                            // matching the unscaled draw above.
                            if(bEyelinkConnected)
                                ET.SendMessage("!V IMGLOAD TOP_LEFT " + sImagePath + itemFile + " " + x.ToString() + " " + y.ToString());
                            // Disposing the image on every redraw releases the loaded file before
                            // the next region is drawn.
                            myItem.Dispose();
                        }
                        else
                        {
                            if (basic_item != "")
                            {
                                x = cx - w / 2;
                                y = cy - h / 2;
                                Font myFont = new Font("Arial", 30, FontStyle.Regular, GraphicsUnit.Point);
                                Rectangle cell = new Rectangle(x, y, w, h);
                                TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
                                TextRenderer.DrawText(myCanvas, basic_item, myFont, cell, frgrnd, flags);
                            }
                        }                    
                    }
                }

                


                divisions = 3;                

                // The bar rectangle is always computed from percentages. With a 1920x1080 screen
                // and X=10, Y=40, W=80, H=10, it sits at 192,432 and measures 1536x108.
                x = ScreenWidth * infoRectX / 100;
                y = ScreenHeight * infoRectY / 100;
                w = ScreenWidth * infoRectW / 100;
                h = ScreenHeight * infoRectH / 100;

                
                // Both bars scale linearly to MaxMoney, with the multiplication done before the
                // integer division. With w=1536, MaxMoney=4000 and ActualMoney=2000, the green bar
                // is 768 pixels wide.
                actual_width =  ActualMoney * w / MaxMoney;
                given_width = GivenMoney * w / MaxMoney;

                // Current money in green fills the top half of the frame, and given money in red
                // fills the bottom half.
                Rectangle actual = new Rectangle(x, y, actual_width, h / 2);
                Rectangle given = new Rectangle(x, y + h / 2, given_width, h / 2);

                SolidBrush givenBrush = new SolidBrush(Color.Red);
                SolidBrush actualBrush = new SolidBrush(Color.Green);
                Pen frame = new Pen(frgrnd);


                myCanvas.FillRectangle(actualBrush, actual);

                myCanvas.FillRectangle(givenBrush, given);

                // The frame is drawn after both fills so its outline stays on top of them.
                myCanvas.DrawRectangle(frame, x, y, w, h);

               

                // The outer ticks split the bar into thirds, 15 to 30 pixels above and below the
                // frame.
                for (int cont = 0; cont <= divisions; cont++)
                {
                    myCanvas.DrawLine(frame, x + cont * w / divisions, y-15, x + cont * w / divisions, y-30);
                    myCanvas.DrawLine(frame, x + cont * w / divisions, y + h+15, x + cont * w / divisions, y + h + 30);

                }
                // The inner ticks split the bar into sixths and cross the top and bottom edges by
                // 3 pixels each way; with w=600 they fall every 100 pixels.
                divisions = 6;

                for (int cont = 0; cont <= divisions; cont++)
                {
                    myCanvas.DrawLine(frame, x + cont * w / divisions,y - 3, x + cont * w / divisions, y + 3);
                    myCanvas.DrawLine(frame, x + cont * w / divisions, y + h - 3, x + cont * w / divisions, y + h + 3);

                }



                // Only the message for the current status is drawn. Wins appear in a 200-pixel box
                // at the bar's left end and losses at its right end, 40 pixels below the bar. The
                // other messages span the bar width 100 pixels below it.
                switch (CGStatus )
                {
                    case CardGamblingStatus.WaitingForSelection:
                        Font myFont2 = new Font("Arial", DefaultFontSize, FontStyle.Regular, GraphicsUnit.Point);
                        msg = DefaultMessage;
                        Rectangle cell = new Rectangle(x, y+h+100, w, 40);
								
                        TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;
                        TextRenderer.DrawText(myCanvas, msg, myFont2, cell, frgrnd, flags);
                        break;
                    case CardGamblingStatus.PositiveFeedBack:
                        Font myFont3 = new Font("Arial", DefaultFontSize, FontStyle.Regular, GraphicsUnit.Point);
                        // DefaultWinString, the currency and WinMoney are joined with spaces and
                        // followed by three exclamation marks; the loss message below is built the
                        // same way with LoseMoney.
                        msg = DefaultWinString + " " + DefaultCurrency + " " + WinMoney.ToString() + "!!!";
                        Rectangle cell2 = new Rectangle(x, y + h + 40, 200, 40);
                        TextFormatFlags flags2 = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;
                        TextRenderer.DrawText(myCanvas, msg, myFont3, cell2, frgrnd, flags2);
                        break;
                    case CardGamblingStatus.NegativeFeedback:
                        Font myFont4 = new Font("Arial", DefaultFontSize, FontStyle.Regular, GraphicsUnit.Point);
                        msg = DefaultLoseString + " " + DefaultCurrency + " " + LoseMoney.ToString() + "!!!";
                        Rectangle cell3 = new Rectangle((x + w - 200), y + h + 40, 200, 40);
                        TextFormatFlags flags3 = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;
                        TextRenderer.DrawText(myCanvas, msg, myFont4, cell3, frgrnd, flags3);
                        break;
                    case CardGamblingStatus.LostAllMoney:
                        Font myFont5 = new Font("Arial", DefaultFontSize, FontStyle.Regular, GraphicsUnit.Point);
                        msg = DefaultAllLostString;
                        Rectangle cell4 = new Rectangle(x, y + h+ 100, w, 40);
                        TextFormatFlags flags4 = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;
                        TextRenderer.DrawText(myCanvas, msg, myFont5, cell4, frgrnd, flags4);
                        break;
                    case CardGamblingStatus.Broken:
                        Font myFont6 = new Font("Arial", DefaultFontSize, FontStyle.Regular, GraphicsUnit.Point);
                        msg = DefaultBrokenString;
                        Rectangle cell5 = new Rectangle(x, y + h + 100, w, 40);
                        TextFormatFlags flags5 = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;
                        TextRenderer.DrawText(myCanvas, msg, myFont6, cell5, frgrnd, flags5);
                        break;
                }

                // The Graphics is disposed before CopyImage so the drawing on WorkingCanvas is
                // complete; the catch block disposes it on the error path.
                myCanvas.Dispose();
                myExpW.CopyImage(WorkingCanvas);
            }
            catch (Exception e)
            {
                myCanvas.Dispose();
                MessageBox.Show("Update Canvas Error: " + e.Message.ToString() + "\r\n" + e.StackTrace);

            }
            finally
            {
                UpdateCanvasMtx.ReleaseMutex();
            }
        }

        /// <summary>
        /// Redraws with the current deck values and status, asks the experiment window to repaint
        /// and, unless stand-alone, mirrors the canvas on the control window.
        /// </summary>
        public override void Custom_DoNextTrial()
        {

                UpdateCanvas();
                myExpW.Invalidate();

                if (!bStandAlone) PaintCanvasOnTCW();                   
        }

        /// <summary>
        /// Resets the per-run counters, optionally counts down, draws the first screen and starts
        /// eye-tracker recording. Money and deck positions are not reset here; they come from
        /// CustomInit and CustomXMLLoad.
        /// </summary>
        public override void StartTrials(bool TrainingMode)
        {
            bool Continue = false;

            try
            {
                CumSumTiming = 0;
                NumOfTimeout = 0;
                TrialScore = 0;

                bTrainingMode = TrainingMode;

                if (!bStandAlone)
                {
                    myTCW.updateTrialsNumbers(0, NumOfTrials);
                    
                }  

                ExperimentStopped = false;

                if (bDoCountdown)
                {
                    CountDown(3, 800);
                    if (bUseSounds) Experiment.Beep(2000, 500);
                }
				
				
				

                UpdateCanvas();


                myExpW.ClearScreen(bkgrnd);

                myExpW.HighlightEnabled = true;

                myExpW.Invalidate();

                if (!bStandAlone) PaintCanvasOnTCW();                    

                EndOfTrials = false;

                //Eyetracker commands should start after painting the TCW, since
                //some displays take some time BETWEEN repaint and repaint
                if (ExpInputMode == InputMode.Eyetracker)
                {
                    UpdateHostROI();
                    ET.StartRecording();
                }

                myExpW.SetSmoothPursuitMode(ExperimentType == _ExperimentType.SmoothPursuit);

                Continue = true;
            }
            catch (Exception e)
            {
                myLog.Log("StartTrials error: " + e.Message.ToString() + " - " + e.Source.ToString());
                MessageBox.Show("StartTrials error: " + e.Message.ToString() + " - " + e.Source.ToString());
                Continue = false;
            }
            finally
            {
                // The first trial starts only if the setup above finished without error and the
                // experiment is not ending.
                if (Continue && exp_status != ExperimentStatus.Ending) DoNextTrial();
            }
        }

        /// <summary>
        /// Sets up one trial. It updates the control window's counters on the UI thread through
        /// Invoke, redraws, labels the trial for the eye tracker, and then starts the timers and
        /// records the start time.
        /// </summary>
        public override void DoNextTrial()
        {

            try
            {
                myLog.Log("DoNextTrial: trial = " + ActualTrialNumber.ToString());

                if (!bStandAlone) myExpW.Invoke(new EventHandler(delegate { myTCW.updateTrialsNumbers(ActualTrialNumber + 1, NumOfTrials); }));
                
                Custom_DoNextTrial();

                if (!bStandAlone) myExpW.Invoke(new EventHandler(delegate { myTCW.updateTrialFigures(TrialScore, NumOfTimeout); }));
                   

                //Update Host's ROIs each trial since they've probably changed (except if variable rois is set to false)
                if (ExpInputMode == InputMode.Eyetracker && bEyelinkConnected)
                {
                    // With constant regions the host keeps the regions sent in StartTrials, so
                    // only the trial label is sent.
                    if (!bConstantRois)
                        UpdateHostROI();

                    ET_LabelTrial();
                }
                
                exp_status = ExperimentStatus.DoingTrials;

                GC.Collect();
                // wait for a moment to let finilizers work...
                GC.WaitForPendingFinalizers();

                if (ExperimentType != _ExperimentType.SmoothPursuit)
                    myExpW.Invoke(new EventHandler(delegate { myExpW.Refresh(); }));            

                if (bUseAudioCues) PlayCue();

                // In P300 speller mode neither the timeout timer nor the periodic timer is started
                // here.
                if (ExpInputMode != InputMode.P300Speller)
                {
                    if (ExperimentType != _ExperimentType.SmoothPursuit)
                    {
                        //Se inicia el temporizador, fuera de Custom_DoNextTrial() por si algún experimento no usa temporizador,
                        //p.ej. en Smooth Pursuit, y inicia el trial por cuenta propia
                        TimeoutTimer.Start();
                    }
                    //El inicio del trial no se cuenta como Timeout, pq es la espera por el cue (set en XML), y debe estar fuera del Timer usado
                    StartPeriodicTimer();
                }

                // One start time is appended for each trial started, training trials included.
                TrialStartTimeList.Add(System.DateTime.Now);

            }
            catch (Exception e)
            {
                myLog.Log("DoNextTrial error: " + e.Message.ToString() + " - " + e.StackTrace);
                MessageBox.Show("DoNextTrial error: " + e.Message.ToString() + " - " + e.StackTrace);
            }
        }

        /// <summary>
        /// Handles a choice. The selected region index picks the deck, the card's net value is
        /// logged as the result, the deck moves on to its next card, feedback is shown and the
        /// money updated, and then the next trial or the end of the test follows.
        /// </summary>
        public override void SelectionHandler()
        {
            string ItemChosen;
            int sel_value;
            string strwin, strlose;
            int roi = this.ROI_Selected;

            // The lock keeps these reads consistent with UpdateConstantROIList, which clears and
            // refills the same list.
            lock (myROIList)
            {
                if (ExpInputMode == InputMode.P300Speller)
                {
                    ItemChosen = myROIList.myRoiList[roi].sItem;
                    myExpW.UpdateSelectedArea(myROIList.myRoiList[roi].x0, myROIList.myRoiList[roi].y0, myROIList.myRoiList[roi].width, myROIList.myRoiList[roi].height, HighlightSelectionColor, iHighlightSelectionSize);

                }
                else
                {
                    
                    ItemChosen = myROIList.GD_AreaSelected.item;
                    myExpW.UpdateSelectedArea(myROIList.GD_AreaSelected.x, myROIList.GD_AreaSelected.y, myROIList.GD_AreaSelected.w, myROIList.GD_AreaSelected.h, HighlightSelectionColor, iHighlightSize);
                }
            }

            // Value and texts are read before cur_item++ so they belong to the card just drawn.
            // Past a deck's last card the value is 0 and both texts are empty, so no feedback is
            // shown and the money does not change.
            sel_value = deck[roi].cur_value();
            myResultList.Add(new ResultListElement(sel_value, ItemChosen,""));

            myLog.Log("Target selected: " + ItemChosen);
            strwin = deck[roi].cur_text_win();
            strlose = deck[roi].cur_text_lose();
            deck[roi].cur_item++;

            // For card 90;-10, WinMoney becomes 90 and LoseMoney 10, so the win screen is shown,
            // then the lose screen, and ActualMoney rises by 80.
            WinMoney = strwin != "" ? int.Parse(strwin) : 0;
            
            if (WinMoney > 0)
            {
                CGStatus = CardGamblingStatus.PositiveFeedBack;
                UpdateCanvas();
                myExpW.Invalidate();
                // The short sleeps give the window time to repaint around the sound, and PlaySync
                // blocks this handler until the sound has finished.
                Thread.Sleep(50);

                if (bUseSounds) SPGambleWin.PlaySync();

                Thread.Sleep(100);
            }

            if(strlose != "" )
            {
                // Math.Abs makes a loss written as -10 display as 10; the money itself changes
                // only by the card's net value, added below.
                LoseMoney = Math.Abs(int.Parse(strlose));
                
                if (LoseMoney > 0)
                {
                    CGStatus = CardGamblingStatus.NegativeFeedback;
                    UpdateCanvas();
                    myExpW.Invalidate();
                    Thread.Sleep(50);

                    if (bUseSounds) SPGambleLose.PlaySync();

                    Thread.Sleep(100);
                }
            }

            ActualMoney += sel_value;

            

            // Running out resets the player to a fresh stake and adds that stake to GivenMoney.
            // With DefaultMoney 2000, one total loss restarts the green bar at 2000 while the red
            // bar shows 4000; the 700 ms pause keeps the message on screen.
            if (ActualMoney <= 0)
            {                
                ActualMoney = DefaultMoney;
                GivenMoney += DefaultMoney;
                CGStatus = CardGamblingStatus.LostAllMoney;
                UpdateCanvas();
                myExpW.Invalidate();
                Thread.Sleep(700);
                
            }
                                  

            // The status is reset without calling UpdateCanvas, so the default message appears
            // with the redraw in the next DoNextTrial.
            CGStatus = CardGamblingStatus.WaitingForSelection;
            myExpW.Invalidate();


            bROISelected = false;
            // With NO_ROI the gaze module does not choose a random deck for the next trial.
            ROI_Selected = RoiList.NO_ROI;//Makes GD new roi not be random between 0 o 3;

            if (bEyelinkConnected) ET.SendCommand("TRIAL_RESULT 0");


            if (bTrainingMode)
            {
                // ActualTrialNumber is incremented before the comparison; training trials are
                // counted against TrainingTrials, and when they run out FromTrainingToTrials takes
                // over.
                if (++ActualTrialNumber < TrainingTrials.Count)
                    DoNextTrial();
                else
                    FromTrainingToTrials();
            }
            else
            {

                if (++ActualTrialNumber < NumOfTrials)
                    DoNextTrial();
                else
                {
                    // After the last trial the counter is set back to the last valid index, so it
                    // is left at NumOfTrials - 1.
                    ActualTrialNumber = NumOfTrials - 1;
                    EndOfTrials = true;
                    EndOfTest();
                }
            }
        }

        /// <summary>
        /// A timeout records a result "T" with value 0, stops both timers and advances the trial
        /// counter against NumOfTrials; no card is drawn and the money is unchanged.
        /// </summary>
        public override void TimeoutTimer_Elapsed(Object obj, EventArgs e)
        {
            //Add 'Timeout' Result
            myResultList.Add(new ResultListElement(0, "T", "Timeout"));

            NumOfTimeout++;

            TimeoutTimer.Stop();
            StopPeriodicTimer();

            myLog.Log("Trial " + ActualTrialNumber.ToString() + " Timout : ");

            if (bUseSounds) {SPTimeout.Play(); }

            if (bEyelinkConnected) ET.SendCommand("TRIAL_RESULT 0");

            if (++ActualTrialNumber < NumOfTrials)
                DoNextTrial();
            else
            {
                ActualTrialNumber = NumOfTrials - 1;
                EndOfTrials = true;
                EndOfTest();
            }
        }


        /// <summary>
        /// Rebuilds the region list from the XML regions each time it runs. Region i takes the
        /// current card value of deck i, so after a selection the regions reflect each deck's new
        /// position.
        /// </summary>
        public override void UpdateConstantROIList()
        {
            try
            {
                int x0, i, y0, w, h, _x, _y;
                string sx, sy;
                bool bActive;

                string item;
                int val;
                string id;


                lock (myROIList)
                {
                    // The list is cleared first so repeated calls, one per redraw, do not add
                    // duplicate regions.
                    myROIList.myRoiList.Clear();
                }

                
                // Pixel coordinates are accepted without a percent sign.
                for (i = 0; i < ROIs.Count; i++)
                {
                    w = int.Parse(ROIs.Item(i).SelectSingleNode("w").InnerText.ToString());
                    h = int.Parse(ROIs.Item(i).SelectSingleNode("h").InnerText.ToString());

                    sx = ROIs.Item(i).SelectSingleNode("x").InnerText.ToString();
                    sy = ROIs.Item(i).SelectSingleNode("y").InnerText.ToString();


                    // x and y give a region's centre, and the stored x0,y0 is its top-left corner.
                    // For x=25% on a 1920-pixel screen with w=200, x0 is 480 - 100 = 380; x=500
                    // without a percent sign gives x0=400.
                    if (sx.Contains(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol))
                    {
                        _x = int.Parse(sx.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                        x0 = _x * ScreenWidth / 100 - w / 2;
                    }
                    else
                        x0 = int.Parse(sx) - w / 2;

                    if (sy.Contains(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol))
                    {
                        _y = int.Parse(sy.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                        y0 = _y * ScreenHeight / 100 - h / 2;
                    }
                    else
                        y0 = int.Parse(sy) - h / 2;

                    // The active flag must be a text that bool.Parse accepts, such as true or
                    // false; any other text throws and ends the rebuild in the catch below.
                    bActive = bool.Parse(ROIs.Item(i).SelectSingleNode("active").InnerText.ToString());
                    item = ROIs.Item(i).SelectSingleNode("item").InnerText.ToString();
                    val = deck[i].cur_value();
                    id = ROIs.Item(i).SelectSingleNode("ID").InnerText;

                    lock (myROIList)
                    {
                        myROIList.AddElement(x0, y0, w, h, bActive, id, item, val);
                    }

                }
            }
            catch (Exception e)
            {
                // An error stops the rebuild partway, so the list keeps only the regions added
                // before it.
                MessageBox.Show("UpdateConstantROIList error: " + e.Message + " - " + e.StackTrace);
            }
        }

    }
}
