/*
 * Runs a card-sorting task in which the subject places a new card (ROI 0) under one of the
 * reference cards (ROIs 1 and up), and each choice is scored by which dash-separated filename
 * field the two cards share. CustomXMLLoad reads feedback texts, text layout and ROI geometry from
 * XML, builds RefCardArray and CorrectCardArray, and fills myROIList. For each trial,
 * UpdateTrialReferences loads the new card into slot 0 and, when an Eyelink is connected,
 * UpdateEyetrackerReferences sends interest areas and images. A selection flows through
 * SelectionHandler to PerformSelection, which places the card, scores it with CheckActualRule,
 * shows feedback through UpdateCanvas for a fixed time, logs a ResultListElement, and then starts
 * the next trial or ends the test. MCSTStatus and bHideNewCard decide what UpdateCanvas draws, and
 * the two counters carry the rule phase from one trial to the next.
 */
using System;
using System.Threading;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using SREYELINKLib;


namespace dralaRo
{
    /// <summary>
    /// One logged result; PerformSelection stores 1 or 0 for a correct or wrong choice, the
    /// selected slot index as text, and the matched rule name as the note.
    /// </summary>
    public class ResultListElement
    {
        public DateTime dt;
        public double d_value;
        public string s_value;
        public string s_note;

        // Constructors
        public ResultListElement(double _val, string _s_val, string _s_note)
        {
            // The timestamp is taken at construction, so in PerformSelection it marks the end of
            // the feedback pause, not the moment of selection.
            dt = DateTime.Now;
            d_value = _val;
            s_value = _s_val;
            s_note = _s_note;
        }
        /// <summary>
        /// Same as above, but with a caller-supplied timestamp.
        /// </summary>
        public ResultListElement(DateTime _dt, double _val, string _s_val, string _s_note)
        {
            dt = _dt;
            d_value = _val;
            s_value = _s_val;
            s_note = _s_note;
        }
    }

    public class Exp_Wisconsin : Experiment
        {
        /// <summary>
        /// The order matters: CheckActualRule casts 0, 1 and 2 to Shape, Color and Number to find
        /// the third rule, and None (3) lies outside that loop.
        /// </summary>
        public enum Rule
        {
            Shape,
            Color,
            Number,
            None
        }

        /// <summary>
        /// UpdateCanvas draws a text only for RuleCorrect, RuleIncorrect and ChangeRule; every
        /// other value draws the cards alone.
        /// </summary>
        public enum _MCSTStatus
        {
            NoRule,
            FirstRuleSelected,
            RuleCorrect,
            RuleIncorrect,
            ChangeRule
        }

        public int RuleArrayCounter = 0;
        /// <summary>
        /// Sizes RuleArray, which CheckActualRule fills at indices 0 to 5.
        /// </summary>
        public int RuleArraySize = 6;
        /// <summary>
        /// Correct answers within one phase that complete it and advance CorrectRulesCounter.
        /// </summary>
        public const int MaxCorrectAnswers = 6;
        /// <summary>
        /// Number of phases; reaching it sets bAllRulesIdentified, which PerformSelection treats as
        /// the end of the test.
        /// </summary>
        public const int MaxCorrectRules = 6; // all configuration repeated 2 times
        public string LastCorrectCardFilename = "";
        public string ActCardFilename = "";
        public string ActStringID = "";
        public Rule ActualRule;
        public Rule[] RuleArray;
        public string ShapeRuleName;
        public string ColorRuleName;
        public string NumberRuleName;
        public string CorrectAnswer;
        public string WrongAnswer;
        public string ChangeRuleText;
        public bool bAllRulesIdentified = false; // after all 6 rules selected
        /// <summary>
        /// Set by CheckActualRule when a phase ends but more remain; PerformSelection shows
        /// ChangeRuleText once and clears it.
        /// </summary>
        public bool bChangeRule = false;
        /// <summary>
        /// Set after a selection, so slot 0 goes blank while the card is shown only under the
        /// chosen reference.
        /// </summary>
        public bool bHideNewCard = false;
        /// <summary>
        /// When set, a rule change clears every card placed under the references.
        /// </summary>
        public bool bSimplifiedTest = false;
        public _MCSTStatus MCSTStatus = _MCSTStatus.NoRule;
        public Image ActCardImage;
        public int DirectionFontSize;
        public int DirectionLineX;
        public int DirectionLineY;
        public int DirectionLineW;
        public int DirectionLineH;
        public int LastCorrectPlace=-1;
        public bool bRuleCorrect = false;
        public int CorrectRulesCounter = 0;
        public int CorrectCardsCounter = 0;
        public Card[] RefCardArray;
        /// <summary>
        /// Index i holds the card last placed under reference i; index 0 gets no position and stays
        /// empty.
        /// </summary>
        public Card[] CorrectCardArray;
        public int AnswerShowTime;
        public int ChangeRuleShowTime;
        /// <summary>
        /// When true, a wrong answer sets CorrectCardsCounter to 0, so a phase needs
        /// MaxCorrectAnswers correct answers in a row.
        /// </summary>
        public bool ResetCounterOnWrongAnswerReset;


        // Testinit class constructor invoked from "old" ExperimentMainForm class
        public Exp_Wisconsin(TestControlWindow _tcw, ExperimentMainForm _expw) : base(_tcw, _expw) { }

        // Run & Analyse class constructor, used to avoid making references to ExperimentMainForm class.
        // also receives configuration directories from constructor
        public Exp_Wisconsin(ExperimentMainForm _expw, string datapath, string logpath, string sInputMode) : base(_expw, datapath, logpath, sInputMode) { }

        // class overloads

        public override void CustomInit()
        {
            // CustomXMLLoad indexes both arrays by ROI number, so the XML may define at most five
            // ROIs; a sixth throws IndexOutOfRangeException.
            RefCardArray = new Card[5];
            CorrectCardArray = new Card[5];

            CorrectCardsCounter = 0;
            LastCorrectPlace = -1;
            ActualRule = Rule.None;
            // Until CheckActualRule fills it, every entry holds the default value 0, which is
            // Shape.
            RuleArray = new Rule[RuleArraySize];
        }

        public override void CustomXMLLoad(XmlDocument xmldoc)
        {
            // SelectSingleNode returns null for a missing path, so each of these elements must
            // exist or the InnerText access throws.
            CorrectAnswer = xmldoc.SelectSingleNode("Experiment/CorrectAnswer").InnerText;
            WrongAnswer = xmldoc.SelectSingleNode("Experiment/WrongAnswer").InnerText;
            ChangeRuleText = xmldoc.SelectSingleNode("Experiment/ChangeRuleText").InnerText;
            ShapeRuleName = xmldoc.SelectSingleNode("Experiment/ShapeRuleName").InnerText;
            ColorRuleName = xmldoc.SelectSingleNode("Experiment/ColorRuleName").InnerText;
            NumberRuleName = xmldoc.SelectSingleNode("Experiment/NumberRuleName").InnerText;
            DirectionFontSize = int.Parse(xmldoc.SelectSingleNode("Experiment/DirectionFontSize").InnerText);

            int iX, iY, iROIx, iROIy;
            string sx = xmldoc.SelectSingleNode("Experiment/DirectionLineX").InnerText;
            string sy = xmldoc.SelectSingleNode("Experiment/DirectionLineY").InnerText;

            // Percent values become pixels after the percent sign is removed; the value must be an
            // integer, e.g. "50%" on a 1920-pixel width gives 1920*50/100 = 960.
            DirectionLineX = ScreenWidth * int.Parse(sx.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""))/100;
            DirectionLineY = ScreenHeight * int.Parse(sy.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, "")) / 100;
            // Width and height in pixels of the feedback text box, which UpdateCanvas centres
            // horizontally and on DirectionLineY.
            DirectionLineW = int.Parse(xmldoc.SelectSingleNode("Experiment/DirectionLineW").InnerText);
            DirectionLineH = int.Parse(xmldoc.SelectSingleNode("Experiment/DirectionLineH").InnerText);
            // Both times are in milliseconds, passed to Thread.Sleep in PerformSelection.
            AnswerShowTime = int.Parse(xmldoc.SelectSingleNode("Experiment/AnswerShowTime").InnerText);
            ChangeRuleShowTime = int.Parse(xmldoc.SelectSingleNode("Experiment/ChangeRuleShowTime").InnerText);
            ResetCounterOnWrongAnswerReset = bool.Parse(xmldoc.SelectSingleNode("Experiment/ResetCounterOnWrongAnswerReset").InnerText);

            string _s_img;
            bool _active;
            int _w, _h;
            string _item, _ID;

            // remove all elements from ROIList
            lock(myROIList)
            {
                // The list is emptied first so that a repeated load does not duplicate the ROIs
                // appended below.
                myROIList.myRoiList.Clear();
            }

            // ROI 0 is the slot for the new card; ROIs 1 and up are reference cards with a
            // placement spot beneath each.
            for (int i = 0; i < ROIs.Count; i++)
            {
                RefCardArray[i] = new Card();
                CorrectCardArray[i] = new Card();

                // first set the size. important for coordinate calculation
                RefCardArray[i].w = int.Parse(ROIs.Item(i).SelectSingleNode("w").InnerText.ToString());
                RefCardArray[i].h = int.Parse(ROIs.Item(i).SelectSingleNode("h").InnerText.ToString());

                sx = ROIs.Item(i).SelectSingleNode("x").InnerText.ToString();
                sy = ROIs.Item(i).SelectSingleNode("y").InnerText.ToString();

                iROIx = int.Parse(sx.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                iROIy = int.Parse(sy.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));

                // Centre point from percentages, then shifted to the top-left corner; x "25" on a
                // 1920 width gives 480, and with w 200 the card starts at 380.
                iX = iROIx * ScreenWidth / 100;
                iY = iROIy * ScreenHeight / 100;
                // correct distance limits coordinates - upper left corner
                RefCardArray[i].x = iX - RefCardArray[i].w / 2;
                RefCardArray[i].y = iY - RefCardArray[i].h / 2;

                // Slot 0 gets its image for each trial in UpdateTrialReferences, so only
                // references load images here. A placed card goes 7/6 of the card height lower:
                // with h 180 it sits 210 pixels down, a 30-pixel gap.
                if (i > 0)
                {
                    CorrectCardArray[i].x = RefCardArray[i].x;
                    CorrectCardArray[i].y = RefCardArray[i].y + (RefCardArray[i].h * 7 / 6);
                    _s_img = ROIs.Item(i).SelectSingleNode("img").InnerText.ToString();
                    // An empty img leaves the reference with a null image and an empty filename;
                    // IdentifyRule needs three dash-separated fields in that filename.
                    if (_s_img != "")
                    {
                        RefCardArray[i].filename = _s_img;
                        RefCardArray[i].im = Image.FromFile(sImagePath + _s_img);
                    }
                }

                // Parameters: position(x,y),size(W,H),active,ID,Item

                _active = bool.Parse(ROIs.Item(i).SelectSingleNode("active").InnerText.ToString());
                // The ROI rectangle starts at the card's computed top-left corner and uses the
                // same XML width and height.
                _w = int.Parse(ROIs.Item(i).SelectSingleNode("w").InnerText.ToString());
                _h = int.Parse(ROIs.Item(i).SelectSingleNode("h").InnerText.ToString());
                _item = ROIs.Item(i).SelectSingleNode("item").InnerText;
                _ID = ROIs.Item(i).SelectSingleNode("ID").InnerText;
                lock (myROIList)
                {
                    myROIList.AddElement(RefCardArray[i].x, RefCardArray[i].y,_w, _h, _active, _ID, _item, 0);
                }
            }
        }

        /// <summary>
        /// Loads the first trial's card before any drawing.
        /// </summary>
        public override void Custom_StartTrials()
        {
            UpdateTrialReferences();
        }

        /// <summary>
        /// The card must be loaded first, because the eyetracker messages use its filename in slot
        /// 0 and ActStringID.
        /// </summary>
        public override void Custom_DoNextTrial()
        {
            UpdateTrialReferences();
            UpdateEyetrackerReferences();
            base.Custom_DoNextTrial();
        }

        // Update the location of the new card
        private void UpdateTrialReferences()
        {
            // ActualTrialNumber must be below Trials.Count; PerformSelection checks this before
            // calling DoNextTrial.
            ActStringID = Trials.Item(ActualTrialNumber).SelectSingleNode("ID").InnerText.ToString();
            ActCardFilename = Trials.Item(ActualTrialNumber).SelectSingleNode("Item/img").InnerText.ToString();
            // The filename is kept as well as the image, because CheckActualRule compares
            // filenames, not pixels.
            ActCardImage = Image.FromFile(sImagePath + ActCardFilename);
            RefCardArray[0].im = ActCardImage;
            RefCardArray[0].filename = ActCardFilename;
        }

        // Update the sending of the Gaze Data Coordinates to Eyelink
        private void UpdateEyetrackerReferences()
        {
            if (bEyelinkConnected)
            {
                for (int i = 0; i < ROIs.Count; i++)
                {
                    // Card areas are numbered 1 to ROIs.Count and given as left, top, right,
                    // bottom; x 380 with w 200 gives a right edge of 580.
                    ET.SendMessage("!V IAREA RECTANGLE " + (i + 1).ToString() + " " + RefCardArray[i].x.ToString()
                                    + " " + RefCardArray[i].y.ToString()
                                    + " " + (RefCardArray[i].x + RefCardArray[i].w).ToString()
                                    + " " + (RefCardArray[i].y + RefCardArray[i].h).ToString()
                                    + " " + ActStringID);

                }
                for (int i = 0; i < ROIs.Count; i++)
                    ET.SendMessage("!V IMGLOAD TOP_LEFT " + sImagePath + RefCardArray[i].filename +
                                                    " " + RefCardArray[i].x.ToString() +
                                                    " " + RefCardArray[i].y.ToString());

                // Placed cards get area numbers from 6 up (i + 5) and are sent only for slots that
                // received a card. Their size comes from the reference card, because
                // CorrectCardArray entries get no width or height.
                for (int i = 1; i < ROIs.Count; i++)
                if (CorrectCardArray[i].filename != "")
                {
                    ET.SendMessage("!V IAREA RECTANGLE " + (i + 5).ToString() + " " + CorrectCardArray[i].x.ToString()
                                    + " " + CorrectCardArray[i].y.ToString()
                                    + " " + (CorrectCardArray[i].x + RefCardArray[i].w).ToString()
                                    + " " + (CorrectCardArray[i].y + RefCardArray[i].h).ToString()
                                    + " " + ActStringID);

                }
                for (int i = 1; i < ROIs.Count; i++)
                    if (CorrectCardArray[i].filename != "")
                    {
                        ET.SendMessage("!V IMGLOAD TOP_LEFT " + sImagePath + CorrectCardArray[i].filename +
                                                            " " + CorrectCardArray[i].x.ToString() +
                                                            " " + CorrectCardArray[i].y.ToString());
                    }
            }
        }

        // the private class object WorkingCanvas
        public override void UpdateCanvas()
        {
            // The mutex serializes drawing on WorkingCanvas. Draw errors are caught inside the
            // try, so the mutex is still released after the copy.
            UpdateCanvasMtx.WaitOne();
            Graphics gfx = Graphics.FromImage(WorkingCanvas);
            gfx.Clear(bkgrnd); 
            try
            {
                // if new trial did not arrived, maintain the other cards unchanged
                for (int i = 0; i < ROIs.Count; i++)
                {
                    // While bHideNewCard is set, slot 0 is not drawn, so after a choice the card
                    // appears only under the chosen reference.
                    if (i == 0)
                    {
                        // hide the new card until a message is sent
                        if (!bHideNewCard)
                        {
                            gfx.DrawImageUnscaled(RefCardArray[0].im, RefCardArray[0].x, RefCardArray[0].y);
                        }
                    }
                    else
                    {
                        // Reference images are drawn here only outside P300Speller mode; placed
                        // cards are drawn in every mode.
                        if (ExpInputMode != InputMode.P300Speller) gfx.DrawImageUnscaled(RefCardArray[i].im, RefCardArray[i].x, RefCardArray[i].y);

                        if (CorrectCardArray[i].im != null)
                        {
                            gfx.DrawImageUnscaled(CorrectCardArray[i].im, CorrectCardArray[i].x, CorrectCardArray[i].y);
                        }
                    }
                }
                // The text box is centred horizontally and vertically on DirectionLineY; with Y
                // 900 and H 100, its top is at 850.
                if (MCSTStatus == _MCSTStatus.RuleCorrect)
                {
                    using (Font myFont = new Font("Arial", DirectionFontSize, FontStyle.Regular, GraphicsUnit.Point))
                    {
                        Rectangle rect = new Rectangle((ScreenWidth-DirectionLineW)/2, DirectionLineY-DirectionLineH/2, DirectionLineW, DirectionLineH);
                        TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
                        TextRenderer.DrawText(gfx, CorrectAnswer, myFont, rect, frgrnd, flags);
                    }

                }
                else if (MCSTStatus == _MCSTStatus.RuleIncorrect)
                {
                    using (Font myFont = new Font("Arial", DirectionFontSize, FontStyle.Regular, GraphicsUnit.Point))
                    {
                        Rectangle rect = new Rectangle((ScreenWidth - DirectionLineW) / 2, DirectionLineY - DirectionLineH / 2, DirectionLineW, DirectionLineH);
                        TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
                        TextRenderer.DrawText(gfx, WrongAnswer, myFont, rect, frgrnd, flags);
                    }
                }
                else if (MCSTStatus == _MCSTStatus.ChangeRule)
                {
                    using (Font myFont = new Font("Arial", DirectionFontSize, FontStyle.Regular, GraphicsUnit.Point))
                    {
                        Rectangle rect = new Rectangle((ScreenWidth - DirectionLineW) / 2, DirectionLineY - DirectionLineH / 2, DirectionLineW, DirectionLineH);
                        TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
                        TextRenderer.DrawText(gfx, ChangeRuleText, myFont, rect, frgrnd, flags);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Update Canvas Error: " + e.Message.ToString() + "\r\n" + e.StackTrace);
            }
            gfx.Dispose();
            myExpW.CopyImage(WorkingCanvas);
			UpdateCanvasMtx.ReleaseMutex();
        }


        /// <summary>
        /// In P300Speller mode this only updates the highlight for IDs 1 to 4. In other modes it
        /// draws the highlight and then runs PerformSelection while still holding the myROIList
        /// lock, feedback pauses included.
        /// </summary>
        public override void SelectionHandler()
        {
            lock (myROIList)
            {
                if (ExpInputMode == InputMode.P300Speller)
                {
                    // Invoke runs the delegate on the form's UI thread and waits for it to finish.
                    myExpW.Invoke((EventHandler)(delegate
                    {
                        min_ROI_ID = 1;
                        max_ROI_ID = 4;
                        myTranspLayer.ManageHighlightSelection(myROIList, ROI_Selected, HighlightSelectionColor, iHighlightSelectionSize);
                    }));
                }
                else
                {
                    myExpW.Invoke((EventHandler)(delegate
                    {
                        myExpW.UpdateSelectedArea(myROIList.GD_AreaSelected.x, myROIList.GD_AreaSelected.y, myROIList.GD_AreaSelected.w, myROIList.GD_AreaSelected.h, HighlightSelectionColor, iHighlightSelectionSize);
                        myExpW.Refresh();
                    }));

                    PerformSelection();
                }
            }
        }

        public override void PerformSelection()
        {
            string sSel = "";
            string sRule = "";
            int iBeh;

            int sel = this.ROI_Selected;
            // The new card replaces any card already under the chosen reference before scoring;
            // the slot index comes straight from ROI_Selected.
            CorrectCardArray[sel].im = RefCardArray[0].im;
            CorrectCardArray[sel].filename = RefCardArray[0].filename;
            bHideNewCard = true;
            myLog.Log("Target selected: " + sel.ToString());          

            if (bUseSounds)
            {
                    SPSelection.Play();
            }
            // CheckActualRule compares the new card's filename with the chosen reference's
            // filename and updates the phase counters and flags before feedback is shown.
            if (CheckActualRule(ActCardFilename, sel))
            {
                // code to correct answer
                MCSTStatus = _MCSTStatus.RuleCorrect;
                UpdateCanvas();
                myExpW.Refresh();
                iBeh = 1;     // Correct Answer
                // The blocking sleep keeps the feedback text on screen for AnswerShowTime.
                Thread.Sleep(AnswerShowTime);
            }
            else
            {
                // code to incorrect answer
                iBeh = 0;     // Incorrect Answer
                MCSTStatus = _MCSTStatus.RuleIncorrect;
                UpdateCanvas();
                myExpW.Refresh();
                Thread.Sleep(AnswerShowTime);
            }
            sSel = sel.ToString();

            // Selection state is cleared before the next trial, so a stale ROI cannot trigger
            // another selection.
            this.bROISelected = false;
            this.ROI_Selected = RoiList.NO_ROI;
            myExpW.TurnOffSelectedArea();
            myExpW.TurnOffInROIArea();
            // ActualRule is the attribute the choice matched, not necessarily the current phase's
            // rule; for None, sRule stays empty.
            switch (ActualRule)
            {
                case Rule.Color:
                    sRule = ColorRuleName;
                    break;
                case Rule.Shape:
                    sRule = ShapeRuleName;
                    break;
                case Rule.Number:
                    sRule = NumberRuleName;
                    break;
            }

            // iBeh becomes the numeric value, 1.0 or 0.0.
            myResultList.Add(new ResultListElement(iBeh, sSel, sRule));
            
            // here the eyelink sends the end of the trial message
            // this will request a new trial to be read from xtp or psyexp
            // and a new trial should be sent
            if (bAllRulesIdentified)
            {
                if (bEyelinkConnected) ET.SendCommand("TRIAL_RESULT 0");
                // The trial number is held at the last valid index so that later reads of Trials
                // stay in range.
                ActualTrialNumber = (Trials.Count - 1);
                // this line will hide the new card
                bHideNewCard = false;
                EndOfTrials = true;
                this.bAllRulesIdentified = false;
                EndOfTest();
            }
            else
            {
                // The change-rule text is shown only once, on the trial that completed a phase.
                if (bChangeRule)
                {
                    if (bSimplifiedTest)
                    {
                        // Clears slots 1 to 4, so a new phase starts with empty placement spots.
                        for (int i = 1; i < 5; i++)
                        {
                            CorrectCardArray[i].im = null;
                            CorrectCardArray[i].filename = "";
                        }
                    }
                    bChangeRule = false;
                    MCSTStatus = _MCSTStatus.ChangeRule;
                    UpdateCanvas();
                    myExpW.Refresh();
                    Thread.Sleep(ChangeRuleShowTime);
                }
                ROI_Selected = RoiList.NO_ROI;
                MCSTStatus = _MCSTStatus.NoRule;
                bHideNewCard = false;
                if (bEyelinkConnected) ET.SendCommand("TRIAL_RESULT 0");
                // The pre-increment checks the next index: with 64 trials, finishing trial 63
                // gives 64, which is not below 64, so the test ends and the number is set back to
                // 63.
                if (++ActualTrialNumber < Trials.Count)
                {
                    DoNextTrial();
                }
                else
                {
                    ActualTrialNumber = (Trials.Count - 1);
                    // Running out of trials resets the phase, so a later run starts again at phase
                    // 0.
                    CorrectRulesCounter = 0;
                    EndOfTrials = true;
                    EndOfTest();
                }
            }
        }

        /// <summary>
        /// Filenames are split at '-' into three fields, tested in the order shape, color, number,
        /// and the first match wins. "t-r-2" against "s-r-1" gives Color; a pair matching in both
        /// the first and second fields gives Shape. Both names need at least three fields, or the
        /// array access throws. Any extension stays in the third field.
        /// </summary>
        public Rule IdentifyRule(string card, string card_ref)
        {
            string[] arr = card.Split('-');
            string[] arr_ref = card_ref.Split('-');
            if (arr[0] == arr_ref[0])
                return Rule.Shape;
            else if (arr[1] == arr_ref[1])
                return Rule.Color;
            else if (arr[2] == arr_ref[2])
                return Rule.Number;
            else
                return Rule.None;
        }

        /// <summary>
        /// Scores one choice against the rule for the current phase and advances the counters.
        /// Phase 0 fixes its rule from the first card that matches on any attribute; phase 1 fixes
        /// its rule from the first match on an attribute other than phase 0's. Later phases check
        /// against RuleArray. A wrong answer resets CorrectCardsCounter when
        /// ResetCounterOnWrongAnswerReset is set.
        /// </summary>
        public bool CheckActualRule(string NewCardName, int NewSelection)
        {
            bool bCorrect = false;
            // The matched attribute is stored in ActualRule so that PerformSelection can log its
            // name.
            ActualRule = IdentifyRule(NewCardName, RefCardArray[NewSelection].filename);

            switch (CorrectRulesCounter)
            {
                case 0:
                    if (CorrectCardsCounter == 0)
                    {
                        if (ActualRule != Rule.None)
                        {
                            // In phase 0, whatever attribute the first matching card shares
                            // becomes the first rule.
                            RuleArray[0] = ActualRule;
                            CorrectCardsCounter++;
                            bCorrect = true;
                        }
                        else
                        {
                            bCorrect = false;
                        }
                    }
                    else
                    {
                        if (ActualRule == RuleArray[0])
                        {
                            CorrectCardsCounter++;
                            bCorrect = true;
                        }
                        else
                        {
                            bCorrect = false;
                        }
                    }
                    break;
                case 1:
                    if (CorrectCardsCounter == 0)
                    {
                        if (ActualRule != RuleArray[0] && ActualRule != Rule.None)
                        {
                            RuleArray[1] = ActualRule;
                            CorrectCardsCounter++;
                            // The third rule is the one index the first two did not take; Color
                            // (1) and Number (2) leave Shape (0). Copying indices 0 to 2 into 3 to
                            // 5 repeats the order: Color, Number, Shape, Color, Number, Shape.
                            for (int i = 0; i < 3; i++)
                                if (i != (int)RuleArray[0] && i != (int)RuleArray[1])
                                    RuleArray[2] = (Rule)i;
                            for (int i = 0; i < 3; i++)
                                RuleArray[i + 3] = RuleArray[i];
                            bCorrect = true;
                        }
                        else
                        {
                            bCorrect = false;
                        }
                    }
                    else
                    {
                        if (ActualRule == RuleArray[1])
                        {
                            bCorrect = true;
                            CorrectCardsCounter++;
                        }
                        else
                        {
                            bCorrect = false;
                        }
                    }
                    break;
                case 2:
                case 3:
                case 4:
                case 5:
                    // From phase 2 on, even the first card of a phase must match that phase's
                    // fixed rule.
                    if (ActualRule == RuleArray[CorrectRulesCounter])
                    {
                        bCorrect = true;
                        CorrectCardsCounter++;
                    }
                    else
                    {
                        bCorrect = false;
                    }
                    break;
                // With the counter at 6, every choice is scored wrong.
                case MaxCorrectRules:
                    bCorrect = false;
                    break;
            }

            if (!bCorrect && ResetCounterOnWrongAnswerReset)
                CorrectCardsCounter = 0;

            // The sixth correct answer ends a phase, e.g. phase 0 moves to 1 and sets bChangeRule.
            // After phase 5, the increment reaches 6, which sets bAllRulesIdentified and returns
            // the counter to 0.
            if (CorrectCardsCounter >= MaxCorrectAnswers)
            {
                if (++CorrectRulesCounter >= MaxCorrectRules)
                {
                    this.bAllRulesIdentified = true;
                    CorrectRulesCounter = 0;
                }
                else
                {
                    bChangeRule = true;
                }

                CorrectCardsCounter = 0;
            }
            return bCorrect;
        }

    }

    /// <summary>
    /// A drawable card: image, top-left pixel position, size and source filename. The empty default
    /// filename is the test UpdateEyetrackerReferences uses to skip slots with no placed card.
    /// </summary>
    public class Card
    {
        public Image im;
        public int x;
        public int y;
        public int w;
        public int h;
        public string filename = "";
        public Card()
        {

        }
    }
}
