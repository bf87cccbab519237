/*
 * Plays a smooth-pursuit target: the Moves of every trial in the loaded XML become a precomputed
 * list of screen positions, and a periodic timer then steps through that list and redraws the
 * target at each new position. CustomXMLLoad supplies UpdateTime and TargetSize. StartTrials
 * resets the counter and calls DoNextTrial, which builds the list with CreatePosSequence and
 * starts the timer. Each tick advances actCounter; when it reaches MaxCounter, the run either
 * switches from training to trials or stops the timer and ends the test. The fields x, y, last_y
 * and actCounter are shared by the sequence builder, the timer start and the tick handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;

namespace dralaRo
{
    public class Exp_SmoothPursuit : Experiment
    {

        public enum SmoothPursuitMode
        {
            Steady, // steady
            Line, // line
            Elipse, // elipse
            SinX, //sin
            SinY, // sin
            Spiral //spiral
        }

        /// <summary>
        /// Motion law of one axis within a move, parsed from the X_Law or Y_Law text ("steady",
        /// "line" or "sin").
        /// </summary>
        public enum MoveLaw
        {
            Steady,
            Line,
            Sin
        }

        /// <summary>
        /// Set while a move is parsed, so they hold the laws of the most recently parsed move.
        /// </summary>
        public MoveLaw x_MoveLaw;
        public MoveLaw y_MoveLaw;

        /// <summary>
        /// Current target position, written by CreatePosSequence, StartPeriodicTimer and each tick.
        /// A move whose x0 or y0 is negative starts from these values, so they carry over from the
        /// previous move.
        /// </summary>
        private int x = 0;
        private int y = 0;
        /// <summary>
        /// Y of the last drawn position; a tick compares it with the new y and skips the redraw
        /// when the target has not moved.
        /// </summary>
        private int last_y=0;

        /// <summary>
        /// Number of entries in PosSequenceList once CreatePosSequence finishes; the tick handler
        /// ends playback when actCounter reaches it.
        /// </summary>
        private int MaxCounter = 0;
        /// <summary>
        /// Index of the entry being shown. StartTrials resets it to 0 and each tick pre-increments
        /// it, so the first tick shows entry 1.
        /// </summary>
        private int actCounter = 0;
        private int LastCounter = 0;
        private DateTime ActMoveStartTime = DateTime.MinValue;

        public List<PosSequenceElem> PosSequenceList;
        private DateTime StartMotionTime;
        /// <summary>
        /// Time base in seconds for UpdatePosition; 0.0 means no move is in progress and the next
        /// call restarts the clock.
        /// </summary>
        private double last_t = 0.0; 


        public Exp_SmoothPursuit(TestControlWindow _tcw, ExperimentMainForm _expw)
            : base(_tcw, _expw)
        {
        }

        public Exp_SmoothPursuit(ExperimentMainForm _expw, string datapath, string logpath, string sInputMode)
            : base(_expw, datapath, logpath, sInputMode)
        {
        }

        public override void CustomInit()
        {
            // Created once here; CreatePosSequence clears and refills it for every run.
            PosSequenceList = new List<PosSequenceElem>();
        }

        public override void  CustomXMLLoad(XmlDocument xmldoc)
        {
            // UpdateTime in milliseconds serves as both the timer interval and the time step
            // between precomputed positions, so playback runs at the speed the motion formulas
            // assume.
            UpdateTime = int.Parse(xmldoc.SelectSingleNode("Experiment/UpdateTime").InnerText.ToString());
            TargetSize = int.Parse(xmldoc.SelectSingleNode("Experiment/TargetSize").InnerText.ToString());
            TargetShape = xmldoc.SelectSingleNode("Experiment/TargetShape").InnerText.ToString();
            if (TargetShape == "Image")
            {
                TargetImage = xmldoc.SelectSingleNode("Experiment/TargetImage").InnerText.ToString();
                // Image.FromFile throws if the file cannot be read, and the exception leaves this
                // method unhandled.
                myExpW.ImageTarget = Image.FromFile(sImagePath + TargetImage);
            }
            else
            {
                // Non-image targets are drawn by the form from TargetSize and the background and
                // foreground colours.
                myExpW.PrepareMaskAndTarget(TargetSize, this.bkgrnd, this.frgrnd);
            }
        }

        public override void StartTrials(bool TrainingMode)
        {
            // retval becomes true only if every setup step ran, so the finally block starts the
            // first trial only after a successful setup and never while the experiment is ending.
            bool retval = false;
            try
            {
                myLog.Log("Start Trials: begin");
                bTrainingMode = TrainingMode;
                CountDown(3, 800);
                if (bUseSounds) Beep(2000, 500);
                EndOfTrials = false;
                // Playback restarts from the beginning of the position list.
                actCounter = 0;

                if (ExpInputMode == InputMode.Eyetracker) ET.StartRecording();
                myLog.Log("Start Trials: end");
                retval = true;
            }
            catch (Exception e)
            {
                string inner = e.InnerException != null ? e.InnerException.ToString() : "";
                myLog.Log("StartTrials error: " + e.Message.ToString() + " - " + inner);
                MessageBox.Show("StartTrials error: " + e.Message.ToString() + " - " + inner);
            }
            finally
            {
                if (retval && exp_status != ExperimentStatus.Ending) DoNextTrial();
            }
        }

        public override void DoNextTrial()
        {
            try
            {
                if (ExpInputMode == InputMode.Eyetracker && bEyelinkConnected)
                {
                    if (!bConstantRois) UpdateHostROI();
                }
                // Positions for all trials (or all training trials) are built at once, so a single
                // timer run plays every trial back to back.
                CreatePosSequence();
                ClearCanvas();
                exp_status = ExperimentStatus.DoingTrials;
                // Forcing a collection here runs finalizers before the timed playback starts
                // rather than during it.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                myExpW.Invalidate();

                Process currprocess = Process.GetCurrentProcess();
                // Raises the priority of the whole process; StopPeriodicTimer does not lower it
                // again.
                currprocess.PriorityClass = ProcessPriorityClass.High;
                StartPeriodicTimer();

                // A smooth-pursuit run gets no timeout; it ends when the position list is
                // exhausted.
                if (ExperimentType != _ExperimentType.SmoothPursuit) TimeoutTimer.Start();
                this.TrialStartTimeList.Add(DateTime.Now);
            }
            catch (Exception e)
            {
                myLog.Log("DoNextTrial error: " + e.Message.ToString() + " - " + e.Source.ToString());
                MessageBox.Show("DoNextTrial error: " + e.Message.ToString() + " - " + e.Source.ToString());
            }
        }

        public override void UpdateCoordTimerElapsedEvent(object sender, EventArgs e)
        {
            // Example: with 3 entries, ticks show entries 1 and 2; the third tick finds actCounter
            // equal to 3 and takes the ending branch.
            if (++actCounter < MaxCounter)
            {
                x = PosSequenceList[actCounter].x;
                y = PosSequenceList[actCounter].y;
                if (this.last_x != x || this.last_y != y )
                {
                    // Computes the rectangle covering both the old and the new target, each
                    // extended by TargetSize. Example: last_x 100, x 110, TargetSize 20 gives xmin
                    // 100 and xmax 130; a move from 110 to 100 gives the same range.
                    int xmin, xmax, ymin, ymax;
                    if (this.last_x <=x )
                    {
                        xmin = this.last_x;
                        xmax = x+TargetSize;
                    }
                    else
                    {
                        xmin = x;
                        xmax = this.last_x+TargetSize;
                    }

                    if (this.last_y <= y)
                    {
                        ymin = this.last_y;
                        ymax = y+TargetSize;
                    }
                    else
                    {
                        ymin = y;
                        ymax = this.last_y+TargetSize;
                    }

                    this.last_x = x;
                    this.last_y = y;
                    // System.Timers.Timer raises Elapsed on a thread-pool thread, so drawing is
                    // marshalled to the form's thread. Invoke blocks this tick until the drawing
                    // is done.
                    myExpW.Invoke(new EventHandler(delegate
                        {
                            myExpW.UpdateTargetCoord(x, y, xmax,xmin,ymax,ymin, this.bkgrnd);
                        }));
                }
            }
            else
            {
                if (bTrainingMode)
                {
                    // In training mode, exhausting the list hands over to the real trials instead
                    // of ending the test.
                    FromTrainingToTrials();
                }
                else
                {
                    this.StopPeriodicTimer();
                    // Marks every trial as done before EndOfTest runs.
                    ActualTrialNumber = Trials.Count - 1;
                    EndOfTrials = true;
                    this.EndOfTest();
                }
            }

        }

        /// <summary>
        /// Returns the position at the time elapsed since the current move started, for move
        /// act_move of trial ActualTrialNumber, and reports whether that move's end condition has
        /// been met. x and y go in as the current position and come out as the new one; x0 and y0
        /// receive the move's start point. Time is new_t minus last_t, in seconds.
        /// </summary>
        private bool UpdatePosition(ref int x0, ref int y0, ref int x, ref int y, double new_t,int act_move)
        {
            XmlNodeList act_move_node;
            String x_law = "", y_law = "", end_type = ""; int tmp_x0 = 0, tmp_y0 = 0, end_value = 0;
            String id = "";
            double x_speed = 0.0, x_accel = 0.0, x_omega = 0.0, x_omega0 = 0.0, x_radius = 0.0, x_k_radius=0.0;
            double y_speed = 0.0, y_accel = 0.0, y_omega = 0.0, y_omega0 = 0.0, y_radius = 0.0, y_k_radius=0.0;
            double t; //current time from movement start
            bool end = false;

            // The first call of a move stores its time as the base, so t is 0 on that call.
            if (last_t ==0.0) 
            {
                last_t = new_t;
            }

            t = new_t - last_t;

            // Training and real trials are read from separate lists, but both are indexed by
            // ActualTrialNumber.
            if (bTrainingMode)
            {
               act_move_node = TrainingTrials[ActualTrialNumber].SelectNodes("Moves/Move");
               id = TrainingTrials[ActualTrialNumber].SelectSingleNode("ID").InnerText;
            }
            else
            {
               act_move_node = Trials[ActualTrialNumber].SelectNodes("Moves/Move");
               id = Trials[ActualTrialNumber].SelectSingleNode("ID").InnerText;
            }


            x_law = act_move_node[act_move].SelectSingleNode("X_Law").InnerText;//x-Moving law
            y_law = act_move_node[act_move].SelectSingleNode("Y_Law").InnerText;//y-Moving law
            end_type = act_move_node[act_move].SelectSingleNode("end_type").InnerText;//endin condition
            tmp_x0 = int.Parse(act_move_node[act_move].SelectSingleNode("x0").InnerText);//inital x coord.
            tmp_y0 = int.Parse(act_move_node[act_move].SelectSingleNode("y0").InnerText);//initial y coord
            end_value = int.Parse(act_move_node[act_move].SelectSingleNode("end_value").InnerText);

            // A negative start coordinate means the move continues from the position passed in.
            if (tmp_x0 < 0) x0 = x; else x0 = tmp_x0;
            if (tmp_y0 < 0) y0 = y; else y0 = tmp_y0;



            // First pass reads the parameters of each law. An unrecognised law text leaves that
            // axis unchanged.
            switch (x_law)
            {
                case "steady":
                    x_MoveLaw = MoveLaw.Steady;
                    break;

                case "line":
                    x_MoveLaw = MoveLaw.Line;
                    x_speed = Double.Parse(act_move_node[act_move].SelectSingleNode("X_speed").InnerText);
                    x_accel = Double.Parse(act_move_node[act_move].SelectSingleNode("X_accel").InnerText);
                    break;

                case "sin":
                    x_MoveLaw = MoveLaw.Sin;
                    x_radius = Double.Parse(act_move_node[act_move].SelectSingleNode("X_radius").InnerText);
                    x_k_radius = Double.Parse(act_move_node[act_move].SelectSingleNode("X_k_radius").InnerText);
                    x_omega = Double.Parse(act_move_node[act_move].SelectSingleNode("X_omega").InnerText);
                    x_omega0 = Double.Parse(act_move_node[act_move].SelectSingleNode("X_omega0").InnerText);
                    break;

            }

            switch (y_law)
            {
                case "steady":
                    y_MoveLaw = MoveLaw.Steady;
                    break;

                case "line":
                    y_MoveLaw = MoveLaw.Line;
                    y_speed = Double.Parse(act_move_node[act_move].SelectSingleNode("Y_speed").InnerText);
                    y_accel = Double.Parse(act_move_node[act_move].SelectSingleNode("Y_accel").InnerText);
                    break;

                case "sin":
                    y_MoveLaw = MoveLaw.Sin;
                    y_radius = Double.Parse(act_move_node[act_move].SelectSingleNode("Y_radius").InnerText);
                    y_k_radius = Double.Parse(act_move_node[act_move].SelectSingleNode("Y_k_radius").InnerText);
                    y_omega = Double.Parse(act_move_node[act_move].SelectSingleNode("Y_omega").InnerText);
                    y_omega0 = Double.Parse(act_move_node[act_move].SelectSingleNode("Y_omega0").InnerText);
                    break;

            }


            switch (x_law)
            {
                case "steady":
                    x = x0;
                    break;

                case "line":
                    x_MoveLaw = MoveLaw.Line;
                    // Example: x0 100, speed 50, accel 10 and t 2 s give 100 + 100 + 40 = 240. The
                    // acceleration term is accel·t², without a factor of one half.
                    if (x_accel != 0.0) x = (int)(x0+x_speed*t+x_accel*t*t) ; else x = (int)(x0+x_speed*t);
                    break;

                case "sin":
                    x_MoveLaw = MoveLaw.Sin;
                    // With a nonzero X_k_radius, the amplitude grows linearly with t, turning the
                    // oscillation into an outward spiral. Example: radius 100, k 0.5 and t 2 give
                    // an amplitude of 100.
                    if (x_k_radius == 0.0) x = x0 + (int)(x_radius * Math.Sin(x_omega * t - x_omega0)); else x = x0 + (int)(x_radius * x_k_radius * t * Math.Sin(x_omega * t - x_omega0));
                    break;
            }

            switch (y_law)
            {
                case "steady":
                    y = y0;
                    break;

                case "line":
                    y_MoveLaw = MoveLaw.Line;
                    if (y_accel != 0.0) y = (int)(y0 + y_speed * t + y_accel * t * t); else y = (int)(y0 + y_speed * t);

                    break;

                case "sin":
                    y_MoveLaw = MoveLaw.Sin;
                    if (y_k_radius == 0.0) y = y0 + (int)(y_radius * Math.Sin(y_omega * t - y_omega0)); else y = y0 + (int)(y_radius * y_k_radius * t * Math.Sin(y_omega*t - y_omega0));

                    break;
            }


            // "time" compares elapsed milliseconds with end_value; the other cases compare the new
            // coordinate against end_value as an upper or lower bound. An unrecognised end type
            // never ends the move.
            switch (end_type)
            {
                case "time":
                    if ((int)(t * 1000) > end_value) end = true;
                    break;

                case "x_pos_max":
                    if (x > end_value) end = true;
                    break;

                case "y_pos_max":
                    if (y > end_value) end = true;
                    break;

                case "x_pos_min":
                    if (x < end_value) end = true;
                    break;

                case "y_pos_min":
                    if (y < end_value) end = true;
                    break;
            }

            // Resetting the base makes the next call start the following move at t = 0.
            if (end) this.last_t = 0.0;

            return end;
        }

        /// <summary>
        /// Fills PosSequenceList by sampling every move of every trial in order, one entry every
        /// UpdateTime milliseconds, until each move's end condition is met. MaxCounter ends up as
        /// the total number of entries.
        /// </summary>
        private void CreatePosSequence()
        {
            XmlNodeList act_move_node;

            String x_law = "", y_law = "", end_type = ""; int tmp_x0 = 0, tmp_y0 = 0, end_value = 0;
            String id = "";
            double x_speed = 0.0, x_accel = 0.0, x_omega = 0.0, x_omega0 = 0.0, x_radius = 0.0, x_k_radius = 0.0;
            double y_speed = 0.0, y_accel = 0.0, y_omega = 0.0, y_omega0 = 0.0, y_radius = 0.0, y_k_radius = 0.0;
            int x0 = 0, y0 = 0;
            // t is the millisecond timestamp stored with each entry. It is never reset, so it
            // keeps counting across moves and trials; t_sec restarts at 0 for every move and
            // drives the formulas.
            int t = 0;
            int n_trials;
            int i;

            PosSequenceList.Clear();

            if (bTrainingMode ==true)  n_trials = TrainingTrials.Count; else  n_trials = Trials.Count;
            for (i = 0; i < n_trials; i++)
            {
                if (bTrainingMode)
                {
                    act_move_node = TrainingTrials[i].SelectNodes("Moves/Move");
                    id = TrainingTrials[i].SelectSingleNode("ID").InnerText;
                }
                else
                {
                    act_move_node = Trials[i].SelectNodes("Moves/Move");
                    id = Trials[i].SelectSingleNode("ID").InnerText;
                }


                for (int j = 0; j < act_move_node.Count; j++)
                {
                    bool end = false;
                    double t_sec = 0;
                    x_law = act_move_node[j].SelectSingleNode("X_Law").InnerText;//x-Moving law
                    y_law = act_move_node[j].SelectSingleNode("Y_Law").InnerText;//y-Moving law
                    end_type = act_move_node[j].SelectSingleNode("end_type").InnerText;//endin condition
                    tmp_x0 = int.Parse(act_move_node[j].SelectSingleNode("x0").InnerText);//inital x coord.
                    tmp_y0 = int.Parse(act_move_node[j].SelectSingleNode("y0").InnerText);//initial y coord
                    end_value = int.Parse(act_move_node[j].SelectSingleNode("end_value").InnerText);//end value (according to ending condition)

                    // Negative start values chain onto x and y as left by the previous move's last
                    // computed sample.
                    if (tmp_x0 < 0) x0 = x; else x0 = tmp_x0;
                    if (tmp_y0 < 0) y0 = y; else y0 = tmp_y0;



                    switch (x_law)
                    {
                        case "steady":
                            x_MoveLaw = MoveLaw.Steady;
                            break;

                        case "line":
                            x_MoveLaw = MoveLaw.Line;
                            x_speed = Double.Parse(act_move_node[j].SelectSingleNode("X_speed").InnerText);
                            x_accel = Double.Parse(act_move_node[j].SelectSingleNode("X_accel").InnerText);
                            break;

                        case "sin":
                            x_MoveLaw = MoveLaw.Sin;
                            x_radius = Double.Parse(act_move_node[j].SelectSingleNode("X_radius").InnerText);
                            x_k_radius = Double.Parse(act_move_node[j].SelectSingleNode("X_k_radius").InnerText);
                            x_omega = Double.Parse(act_move_node[j].SelectSingleNode("X_omega").InnerText);
                            x_omega0 = Double.Parse(act_move_node[j].SelectSingleNode("X_omega0").InnerText);
                            break;

                    }

                    switch (y_law)
                    {
                        case "steady":
                            y_MoveLaw = MoveLaw.Steady;
                            break;

                        case "line":
                            y_MoveLaw = MoveLaw.Line;
                            y_speed = Double.Parse(act_move_node[j].SelectSingleNode("Y_speed").InnerText);
                            y_accel = Double.Parse(act_move_node[j].SelectSingleNode("Y_accel").InnerText);
                            break;

                        case "sin":
                            y_MoveLaw = MoveLaw.Sin;
                            y_radius = Double.Parse(act_move_node[j].SelectSingleNode("Y_radius").InnerText);
                            y_k_radius = Double.Parse(act_move_node[j].SelectSingleNode("Y_k_radius").InnerText);
                            y_omega = Double.Parse(act_move_node[j].SelectSingleNode("Y_omega").InnerText);
                            y_omega0 = Double.Parse(act_move_node[j].SelectSingleNode("Y_omega0").InnerText);
                            break;

                    }

                    // Example: UpdateTime 20 and a "time" end of 1000 store samples at 0, 20 …
                    // 1000 ms (51 entries); the sample at 1020 ms ends the loop.
                    while (!end)
                    {

                        switch (x_law)
                        {
                            case "steady":
                                x = x0;
                                break;

                            case "line":
                                x_MoveLaw = MoveLaw.Line;
                                if (x_accel != 0.0) x = (int)(x0 + x_speed * t_sec + x_accel * t_sec * t_sec); else x = (int)(x0 + x_speed * t_sec);

                                break;

                            case "sin":
                                x_MoveLaw = MoveLaw.Sin;
                                if (x_k_radius == 0.0) x = x0 + (int)(x_radius * Math.Sin(x_omega * t_sec - x_omega0)); else x = x0 + (int)(x_radius * x_k_radius * t_sec * Math.Sin(x_omega * t_sec - x_omega0));
                                break;

                        }

                        switch (y_law)
                        {
                            case "steady":
                                y = y0;
                                break;

                            case "line":
                                y_MoveLaw = MoveLaw.Line;
                                if (y_accel != 0.0) y = (int)(y0 + y_speed * t_sec + y_accel * t_sec * t_sec); else y = (int)(y0 + y_speed * t_sec);


                                break;

                            case "sin":
                                y_MoveLaw = MoveLaw.Sin;
                                if (y_k_radius == 0.0) y = y0 + (int)(y_radius * Math.Sin(y_omega * t_sec - y_omega0)); else y = y0 + (int)(y_radius * y_k_radius * t_sec * Math.Sin(y_omega * t_sec - y_omega0));
                                break;
                        }

                        switch (end_type)
                        {
                            case "time":
                                if ((int)(t_sec * 1000) > end_value) end = true;
                                break;
                            case "x_pos_max":
                                if (x > end_value) end = true;
                                break;
                            case "y_pos_max":
                                if (y > end_value) end = true;
                                break;
                            case "x_pos_min":
                                if (x < end_value) end = true;
                                break;
                            case "y_pos_min":
                                if (y < end_value) end = true;
                                break;
                        }

                        // The sample that meets the end condition is not stored, but x and y keep
                        // it, and a following move with a negative start begins there.
                        if (!end)
                        {
                            PosSequenceList.Add(new PosSequenceElem(id, "", x, y , t));
                        }
                        // Both clocks advance by the same step: t by whole milliseconds, t_sec in
                        // seconds.
                        t = t + UpdateTime;
                        t_sec = t_sec + UpdateTime / 1000.0;
                    }
                    // Updated after each move, so the final value counts every entry of every
                    // trial.
                    MaxCounter = PosSequenceList.Count;
                }
            }
        }

        public override void StartPeriodicTimer()
        {
            // The first entry is loaded before the timer starts; the list indexer throws if the
            // list is empty.
            x = PosSequenceList[0].x;
            y = PosSequenceList[0].y;
            StartMotionTime = DateTime.Now;
            // The handler is attached on each start and detached in StopPeriodicTimer, so starts
            // and stops must come in pairs, or each tick runs the handler more than once.
            CoordUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.UpdateCoordTimerElapsedEvent);
            CoordUpdateTimer.Interval = UpdateTime;
            CoordUpdateTimer.Start();
            myLog.Log("SmoothPursuit Timer Started");
        }

        public override void StopPeriodicTimer()
        {
            CoordUpdateTimer.Stop();
            // Removal works with a new delegate because delegates compare equal by target and
            // method.
            CoordUpdateTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.UpdateCoordTimerElapsedEvent);
            myLog.Log("SmoothPursuit Timer Stoppped");
        }
    }
}
