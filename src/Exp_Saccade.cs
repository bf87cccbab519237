/*
 * Runs the saccade and antisaccade eye-movement task. CustomXMLLoad reads a threshold and three
 * images, then draws five full-screen canvases ahead of time, one for each stimulus layout. For
 * each trial, Custom_DoNextTrial resets the per-trial state, shows the centre-only canvas and
 * starts a one-shot timer. That timer's handler swaps in the canvas for the trial's side and type
 * and stamps the onset time. Meanwhile a periodic timer samples horizontal position from the mouse
 * or the eye tracker and scores the first large horizontal jump after onset. When the timeout
 * timer fires, the result is stored and the task moves to the next trial, leaves training or ends
 * the test.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Xml;

namespace dralaRo
{
    public class Exp_Saccade : Experiment
        {
            /// <summary>
            /// Trial type and side codes double as indexes into TypeStrArray and SideStrArray, so
            /// SACCADE maps to "S" and LEFT to "L"; they must stay 0 and 1.
            /// </summary>
            public const int SACCADE = 0;
            public const int ANTISACCADE = 1;
            public const int LEFT = 0;
            public const int RIGHT = 1;

            /// <summary>
            /// Planned onset time, computed just after the delay timer is started.
            /// </summary>
            DateTime dtExpectedTriggerTime;
            /// <summary>
            /// Actual onset, set when the delay timer fires. It is held at DateTime.MaxValue
            /// between trial start and onset so that UpdateCoordTimerElapsedEvent ignores earlier
            /// samples.
            /// </summary>
            DateTime TriggerAppearTime;

            public int iTriggerDelay;
            public Image CenterImg;
            public Image SaccadeTriggerImg;
            public Image AntisaccadeTriggerImg;
            public Bitmap CanvasCenterOnly;
            public Bitmap CanvasCenterRightSaccade;
            public Bitmap CanvasCenterLeftSaccade;
            public Bitmap CanvasCenterRightAntisaccade;
            public Bitmap CanvasCenterLeftAntisaccade;
            public int TriggerType;
            /// <summary>
            /// Minimum change in x between two consecutive samples that counts as a saccade. With
            /// 0, every non-negative step scores as a rightward jump on the first compared sample
            /// after onset.
            /// </summary>
            public int SaccadeThreshold = 0;
            /// <summary>
            /// DateTime.MinValue means no crossing yet in this trial; the first crossing sets it
            /// and blocks any later ones.
            /// </summary>
            public DateTime SaccadeThreshCrossTime = DateTime.MinValue;
            public string[] TypeStrArray = { "S", "A" };
            public string[] SideStrArray = { "L", "R" };

            public Exp_Saccade(TestControlWindow _tcw, ExperimentMainForm _expw)
            : base(_tcw, _expw)
            {
            }
            public Exp_Saccade(ExperimentMainForm _expw, string datapath, string logpath, string sInputMode)
            : base(_expw, datapath, logpath, sInputMode)
            {
            }
            /// <summary>
            /// Draws every canvas once here, so that onset only needs a bitmap copy. ROI 0 is the
            /// fixation point, ROI 1 the left target and ROI 2 the right one. Their x and y are
            /// percentages of the screen, and ROI 0's w and h are used as the image size for all
            /// three.
            /// </summary>
            public override void CustomXMLLoad(XmlDocument xmldoc)
            {
                // SelectSingleNode returns null for a missing node, which makes InnerText throw,
                // and Int32.Parse throws on non-integer text, so every tag read here must be
                // present and well formed.
                SaccadeThreshold = Int32.Parse(xmldoc.SelectSingleNode("Experiment/SaccadeThreshold").InnerText);

                // Paths are plain concatenations, with no separator added between sImagePath and
                // the file name.
                CenterImg = Image.FromFile(sImagePath + xmldoc.SelectSingleNode("Experiment/img_center").InnerText);
                SaccadeTriggerImg = Image.FromFile(sImagePath + xmldoc.SelectSingleNode("Experiment/img_saccade").InnerText);
                AntisaccadeTriggerImg = Image.FromFile(sImagePath + xmldoc.SelectSingleNode("Experiment/img_antisaccade").InnerText);


                CanvasCenterOnly = new Bitmap(ScreenWidth, ScreenHeight);
                CanvasCenterRightSaccade = new Bitmap(ScreenWidth, ScreenHeight);
                CanvasCenterLeftSaccade = new Bitmap(ScreenWidth, ScreenHeight);
                CanvasCenterRightAntisaccade = new Bitmap(ScreenWidth, ScreenHeight);
                CanvasCenterLeftAntisaccade = new Bitmap(ScreenWidth, ScreenHeight);

                int cx, cy, rw, rh, x, y, ctx, cty, x1, y1;
                string sx, sy;
                Graphics g;

                //Canvas with only Center visible
                g = Graphics.FromImage(CanvasCenterOnly);
                g.Clear(bkgrnd);
                rw = Int32.Parse(ROIs.Item(0).SelectSingleNode("w").InnerText.ToString());
                rh = Int32.Parse(ROIs.Item(0).SelectSingleNode("h").InnerText.ToString());
                sx = ROIs.Item(0).SelectSingleNode("x").InnerText.ToString();
                sy = ROIs.Item(0).SelectSingleNode("y").InnerText.ToString();
                // Strips the current culture's percent symbol, so "50%" parses as 50 wherever that
                // symbol is %.
                cx = Int32.Parse(sx.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                cy = Int32.Parse(sy.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                // Converts percent to pixels, then shifts by half the ROI size to get the top-left
                // corner. For example, x "50%" on a 1920-wide screen with w 100 gives 50*1920/100
                // - 50 = 910. Multiplying before dividing keeps integer precision.
                x = cx * this.ScreenWidth / 100 - rw / 2;
                y = cy * this.ScreenHeight / 100 - rh / 2;
                // DrawImageUnscaled places the image at its own pixel size with its top-left at
                // (x, y). It is therefore centred on the ROI point only when its size matches ROI
                // 0's w and h.
                g.DrawImageUnscaled(CenterImg, x, y);
                g.Dispose();

                //Canvas with Center and Left Saccade Stimula visible
                g = Graphics.FromImage(CanvasCenterLeftSaccade);
                g.Clear(bkgrnd);
                // x and y still hold the fixation position from the first canvas, so every canvas
                // places the centre image in the same spot.
                g.DrawImageUnscaled(CenterImg, x, y);
                sx = ROIs.Item(1).SelectSingleNode("x").InnerText.ToString();
                sy = ROIs.Item(1).SelectSingleNode("y").InnerText.ToString();
                cx = Int32.Parse(sx.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                cy = Int32.Parse(sy.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                // Left target corner, using ROI 1's position but ROI 0's width and height.
                x1 = cx * this.ScreenWidth / 100 - rw / 2;
                y1 = cy * this.ScreenHeight / 100 - rh / 2;
                g.DrawImageUnscaled(SaccadeTriggerImg, x1, y1);
                g.Dispose();

                //Canvas with Center and Right Saccade Stimula visible
                g = Graphics.FromImage(CanvasCenterRightSaccade);
                g.Clear(bkgrnd);
                g.DrawImageUnscaled(CenterImg, x, y);
                sx = ROIs.Item(2).SelectSingleNode("x").InnerText.ToString();
                sy = ROIs.Item(2).SelectSingleNode("y").InnerText.ToString();
                cx = Int32.Parse(sx.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                cy = Int32.Parse(sy.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                // Right target corner, computed from ROI 2 in the same way.
                ctx = cx * this.ScreenWidth / 100 - rw / 2;
                cty = cy * this.ScreenHeight / 100 - rh / 2;
                g.DrawImageUnscaled(SaccadeTriggerImg, ctx, cty);
                g.Dispose();

                //Canvas with Center and Left anti Saccade Stimula visible
                g = Graphics.FromImage(CanvasCenterLeftAntisaccade);
                g.Clear(bkgrnd);
                g.DrawImageUnscaled(CenterImg, x, y);
                // Same left position as the saccade canvas; only the drawn image differs.
                sx = ROIs.Item(1).SelectSingleNode("x").InnerText.ToString();
                sy = ROIs.Item(1).SelectSingleNode("y").InnerText.ToString();
                cx = Int32.Parse(sx.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                cy = Int32.Parse(sy.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                x1 = cx * this.ScreenWidth / 100 - rw / 2;
                y1 = cy * this.ScreenHeight / 100 - rh / 2;
                g.DrawImageUnscaled(AntisaccadeTriggerImg, x1, y1);
                g.Dispose();

                //Canvas with Center and Right anti Saccade Stimula visible
                g = Graphics.FromImage(CanvasCenterRightAntisaccade);
                g.Clear(bkgrnd);
                g.DrawImageUnscaled(CenterImg, x, y);
                sx = ROIs.Item(2).SelectSingleNode("x").InnerText.ToString();
                sy = ROIs.Item(2).SelectSingleNode("y").InnerText.ToString();
                cx = Int32.Parse(sx.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                cy = Int32.Parse(sy.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                ctx = cx * this.ScreenWidth / 100 - rw / 2;
                cty = cy * this.ScreenHeight / 100 - rh / 2;
                g.DrawImageUnscaled(AntisaccadeTriggerImg, ctx, cty);
                g.Dispose();

                // AutoReset false makes this timer fire once per Start, and Custom_DoNextTrial
                // sets its Interval before each Start.
                DelayedStimulusTimer = new System.Timers.Timer();
                DelayedStimulusTimer.Elapsed += new System.Timers.ElapsedEventHandler(DelayedStimulusTimer_Elapsed);
                DelayedStimulusTimer.AutoReset = false;
            }
            /// <summary>
            /// Ends a trial: stops sampling, blanks the screen and restores the Normal priority
            /// that Custom_DoNextTrial raised. It then records iTrialValue and sTrialOutcome; if no
            /// saccade was scored, they keep their reset values of 0 and "N".
            /// </summary>
            public override void TimeoutTimer_Elapsed(Object obj, EventArgs e)
            {
                TimeoutTimer.Stop();
                StopPeriodicTimer();
                myExpW.ClearScreen();
                myExpW.Invalidate();
                System.Diagnostics.Process myProcess = System.Diagnostics.Process.GetCurrentProcess();
                myProcess.PriorityClass = System.Diagnostics.ProcessPriorityClass.Normal;

                // The label is delay-type-side; for example, a 1200 ms antisaccade to the right
                // gives "1200-A-R".
                this.myResultList.Add(new ResultListElement(
                this.iTrialValue,
                this.sTrialOutcome,
                iTriggerDelay.ToString() + "-" + TypeStrArray[this.TriggerType] + "-" + SideStrArray[this.TriggerSide]));
                myLog.Log("Trial " + ActualTrialNumber.ToString() + " Timout : ");
                if (bUseSounds) { SPSelection.Play(); }
                if (bEyelinkConnected) ET.SendCommand("TRIAL_RESULT 0");

                if (bTrainingMode)
                {
                    // The pre-increment advances to the next trial before the comparison. When the
                    // training list runs out, FromTrainingToTrials takes over.
                    if (++ActualTrialNumber < this.TrainingTrials.Count)
                        DoNextTrial();
                    else
                        FromTrainingToTrials();
                }
                else
                {
                    if (++ActualTrialNumber < this.Trials.Count)
                        DoNextTrial();
                    else
                    {
                        // Clamps back to the last valid index after the increment ran past the
                        // end, so ActualTrialNumber stays usable as an index while the test ends.
                        ActualTrialNumber = Trials.Count - 1;
                        EndOfTrials = true;
                        EndOfTest();
                    }
                }
            }
            /// <summary>
            /// Fires once after the trial's delay. The onset time is stamped before the new canvas
            /// is copied, so latencies count from this moment rather than from the repaint. If
            /// TriggerSide or TriggerType held anything other than 0 or 1, no branch would match
            /// and the centre-only image would stay.
            /// </summary>
            public void DelayedStimulusTimer_Elapsed(Object obj, EventArgs e)
            {
                this.TriggerAppearTime = DateTime.Now;
                DelayedStimulusTimer.Stop();
                if (this.TriggerSide == Exp_Saccade.LEFT && this.TriggerType == Exp_Saccade.SACCADE)
                {
                    myExpW.CopyImage(CanvasCenterLeftSaccade);
                }
                else if (this.TriggerSide == Exp_Saccade.RIGHT && this.TriggerType == Exp_Saccade.SACCADE)
                {
                    myExpW.CopyImage(CanvasCenterRightSaccade);
                }
                else if (this.TriggerSide == Exp_Saccade.LEFT && this.TriggerType == Exp_Saccade.ANTISACCADE)
                {
                    myExpW.CopyImage(CanvasCenterLeftAntisaccade);
                }
                else if (this.TriggerSide == Exp_Saccade.RIGHT && this.TriggerType == Exp_Saccade.ANTISACCADE)
                {
                    myExpW.CopyImage(CanvasCenterRightAntisaccade);
                }
                myExpW.Invalidate();
                if ((ExpInputMode == InputMode.Eyetracker) && bEyelinkConnected)
                {
                    // Marks onset in the tracker's data stream, and only when gaze is the input.
                    ET.SendMessage("SYNCTIME");
                }
            }
            /// <summary>
            /// Runs on each periodic tick and scores only the x coordinate. The change from the
            /// previous sample's x is compared with SaccadeThreshold in both directions, and the
            /// first crossing after onset fixes the trial's outcome, latency and score.
            /// </summary>
            public override void UpdateCoordTimerElapsedEvent(Object sender, EventArgs e)
            {
                int iX = 0; int iY = 0;
                bool bNewData = false;
                DateTime dtCurrTime = DateTime.Now;

                //First we need to update iX and iY
                //Mouse Emulation
                switch (ExpInputMode)
                {
                    case InputMode.MouseEmulation:
                        // Uses the cursor's screen coordinates; mouse mode always counts as new
                        // data.
                        iX = Cursor.Position.X; iY = Cursor.Position.Y;
                        bNewData = true;
                        break;
                    case InputMode.Eyetracker:
                        //Eyetracker Data Update
                        try
                        {
                            // A tick with no sample brings no new data.
                            bNewData = ET.UpdateGaze(ref iX, ref iY);
                        }
                        catch (Exception ex)
                        {
                            // An exception leaves bNewData false, so this tick is skipped after
                            // the error is logged and shown.
                            myLog.Log("MyTimerElapsedEvent Error: " + ex.Message.ToString() + "\r\n" + ex.StackTrace);
                            MessageBox.Show("MyTimerElapsedEvent Error: " + ex.Message.ToString() + "\r\n" + ex.StackTrace);
                        }
                        break;
                    case InputMode.Touch:
                        // Touch yields no samples here, so nothing is scored in this mode.
                        break;
                }

                // Samples before the stimulus onset of this trial are not scored.
                if (bNewData && dtCurrTime >= this.TriggerAppearTime)
                {
                    // -1000 is the sentinel set in Custom_DoNextTrial. The first sample after
                    // onset only seeds last_x through the else branch, and the second sample is
                    // the first one compared.
                    if (last_x > -1000)
                    {
                        this.delta_x = iX - last_x;
                        last_x = iX;

                        // Rightward jump. Moving right while the target is on the left counts as
                        // antisaccade "A"; otherwise the outcome is saccade "S". For example, with
                        // threshold 30, last_x 500 and iX 540 the delta is 40, so a left target
                        // gives "A".
                        if (delta_x >= this.SaccadeThreshold)
                        {
                        if (this.SaccadeThreshCrossTime == DateTime.MinValue)
                            {
                                this.SaccadeThreshCrossTime = dtCurrTime;
                                if (this.TriggerSide == Exp_Saccade.LEFT) this.sTrialOutcome = "A"; else this.sTrialOutcome = "S";
                                // Latency is measured from stimulus onset.
                                this.iTrialValue = (int)(this.SaccadeThreshCrossTime - this.TriggerAppearTime).TotalMilliseconds;
                                
                                // TrialScore rises only when the direction matches the instructed
                                // type, and at most once per trial because of the MinValue check
                                // above.
                                if (((this.TriggerType == Exp_Saccade.ANTISACCADE) && (this.sTrialOutcome == "A")) ||
                                    ((this.TriggerType == Exp_Saccade.SACCADE) && (this.sTrialOutcome == "S"))) this.TrialScore++;
                            }
                        }
                        else
                            if (delta_x <= -this.SaccadeThreshold)
                            {
                            // Leftward jump, the mirror of the rightward case: moving left while
                            // the target is on the right is "A".
                            if (this.SaccadeThreshCrossTime == DateTime.MinValue)
                                {
                                    this.SaccadeThreshCrossTime = dtCurrTime;
                                    if (this.TriggerSide == Exp_Saccade.RIGHT) this.sTrialOutcome = "A"; else this.sTrialOutcome = "S";
                                    // Latency in whole milliseconds, truncated by the cast; a
                                    // crossing 250.7 ms after onset stores 250.
                                    this.iTrialValue = (int)(this.SaccadeThreshCrossTime - this.TriggerAppearTime).TotalMilliseconds;
                                    
                                    if (((this.TriggerType == Exp_Saccade.ANTISACCADE) && (this.sTrialOutcome == "A")) ||
                                        ((this.TriggerType == Exp_Saccade.SACCADE) && (this.sTrialOutcome == "S"))) this.TrialScore++;
                                }
                            }
                    }
                    else last_x = iX;
                }
            }
            /// <summary>
            /// Prepares one trial. UpdateCoordTimerElapsedEvent reads these fields on every tick,
            /// so they are reset first. TriggerAppearTime at MaxValue blocks scoring until the
            /// delay timer stamps the onset.
            /// </summary>
            public override void Custom_DoNextTrial() //Called from DoNextTrial
            {
                this.SaccadeThreshCrossTime = DateTime.MinValue;
                this.TriggerAppearTime = DateTime.MaxValue;
                this.last_x = -1000;
                this.sTrialOutcome = "N";
                this.iTrialValue = 0;

                this.myExpW.ClearScreen();
                // Refresh runs on the form's UI thread through Invoke; the 500 ms sleep then holds
                // the blank screen between trials.
                this.myExpW.Invoke(new EventHandler(delegate { this.myExpW.Refresh(); }));
                Thread.Sleep(500);

                XmlNodeList LocalTrials;
                // Delay, target side and type come from the current trial node of whichever list
                // is active.
                if (bTrainingMode) LocalTrials = TrainingTrials; else LocalTrials = Trials;
                iTriggerDelay = Int32.Parse(LocalTrials.Item(ActualTrialNumber).SelectSingleNode("Delay").InnerText.ToString());
                // Any text other than "left" means RIGHT, and any text other than "saccade" below
                // means ANTISACCADE.
                if (LocalTrials.Item(ActualTrialNumber).SelectSingleNode("TargetPosition").InnerText.ToString() == "left")
                    TriggerSide = LEFT; else TriggerSide = RIGHT;
                if (LocalTrials.Item(ActualTrialNumber).SelectSingleNode("Type").InnerText.ToString() == "saccade")
                    TriggerType = SACCADE; else TriggerType = ANTISACCADE;

                last_x = -1000;

                exp_status = ExperimentStatus.BlackScreen;
                myExpW.CopyImage(CanvasCenterOnly);
                myExpW.Invalidate();

                //Switch To High Priority
                System.Diagnostics.Process myProcess = System.Diagnostics.Process.GetCurrentProcess();
                // Raised to High for the timed part of the trial; TimeoutTimer_Elapsed sets Normal
                // again.
                myProcess.PriorityClass = System.Diagnostics.ProcessPriorityClass.High;

                // System.Timers.Timer throws on an Interval of zero or less, so each trial's Delay
                // must be positive.
                this.DelayedStimulusTimer.Interval = iTriggerDelay;
                this.DelayedStimulusTimer.Start();
                this.dtExpectedTriggerTime = DateTime.Now.AddMilliseconds(iTriggerDelay);
            }
            /// <summary>
            /// Attaches the handler on every call, and StopPeriodicTimer detaches it. Calling this
            /// twice without a Stop in between would run the handler twice per tick.
            /// </summary>
            public override void StartPeriodicTimer()
            {
                this.CoordUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.UpdateCoordTimerElapsedEvent);
                this.CoordUpdateTimer.Interval = ScanPeriodMs;  // Act like as sample rate
                this.CoordUpdateTimer.Start();
                myLog.Log("Timer Started");
            }
            public override void StopPeriodicTimer()
            {
                this.CoordUpdateTimer.Stop();
                // A new delegate with the same target and method compares equal, so this removes
                // the one attached in StartPeriodicTimer.
                this.CoordUpdateTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.UpdateCoordTimerElapsedEvent);
                myLog.Log("Timer Stopped");
            }
        }
}
