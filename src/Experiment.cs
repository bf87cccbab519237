/*
 * Runs a screen-based choice experiment. Settings and trial lists come from an XML file,
 * instructions are drawn, and then trials run one by one. During a trial a periodic timer samples
 * the mouse, touch or gaze position and feeds it to a region list; when that list reports a region
 * held long enough, the overridable SelectionHandler runs, and a second timer ends trials that run
 * out of time. In P300 speller mode no timers run: UDP messages pause and resume an external
 * speller, each selection it sends is confirmed with arrow keys and Return, and Space resumes the
 * speller. Calls go constructor, optionally setTranspLayer and StartUDPListening, then
 * StartExperiment, StartTrials, DoNextTrial per trial, and finally EndOfTest or StopExperiment,
 * which write the collected results to a semicolon-separated CSV file.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using SREYELINKLib;
using System.Collections.Generic;
using System.Globalization;

using System.Net;
using System.Net.Sockets;

using dralaRo.Properties;

namespace dralaRo
{
    /// <summary>
    /// State lives in public fields shared by the UI thread, the System.Timers callbacks and the
    /// socket callbacks. Window updates from those other threads go through Invoke, and the region
    /// list is locked wherever it is read or rebuilt.
    /// </summary>
    public class Experiment
    {
        /// <summary>
        /// Calls the Win32 Beep function with a frequency in hertz and a duration in milliseconds.
        /// The call blocks its thread for that time, so each countdown digit waits an extra 300 ms
        /// when sounds are on.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "Beep")]
        public static extern bool Beep(UInt32 frequency, UInt32 duration); 

        protected System.Threading.Mutex UpdateCanvasMtx = new Mutex();
        
        /// <summary>
        /// Constructor used under a control window. It borrows that window's logger, sizes the
        /// canvas to the experiment screen and loads the sound cues, but leaves the input mode and
        /// data path to be set through SetInputMode and SetDataPath.
        /// </summary>
        public Experiment(TestControlWindow _tcw, ExperimentMainForm _expw)
        {
            try
            {
                this.myTCW = _tcw;
                this.myExpW = _expw;

                // WorkingArea leaves out the taskbar. With bMultiMonitor the second entry of
                // AllScreens is used, so at least two screens must be attached; a 1920 by 1040
                // working area gives a canvas of that size.
                Screen[] sc = Screen.AllScreens;
                if (myExpW.bMultiMonitor)
                {
                    ScreenWidth = sc[1].WorkingArea.Width;
                    ScreenHeight = sc[1].WorkingArea.Height;
                }
                else
                {
                    ScreenWidth = sc[0].WorkingArea.Width;
                    ScreenHeight = sc[0].WorkingArea.Height;
                }

                myLog = myTCW.myLog;

                // Each player is built once from an embedded resource and kept for the instance's
                // lifetime. TimeoutTimer_Elapsed plays SPTimeout; the other three are public for
                // use elsewhere.
                SPTimeout = new System.Media.SoundPlayer(Resources.timeout_future);
                SPSelection = new System.Media.SoundPlayer(Resources.selection);
                SPGambleWin = new System.Media.SoundPlayer(Resources.Applause);
                SPGambleLose = new System.Media.SoundPlayer(Resources.ohh_noo);

                WorkingCanvas = new Bitmap(ScreenWidth, ScreenHeight);
                // Holds one start time per trial. SaveCSVFile pairs entry i of this list with
                // result i, so each trial must add exactly one time here.
                TrialStartTimeList = new List<DateTime>();

            }
            catch (Exception error)
            {
                myLog.Log("ExperimentWindow error : " + error.Message + " " + error.Source);

                MessageBox.Show("ExperimentWindow error : " + error.Message + " " + error.Source);
            }
        }

        /// <summary>
        /// Standalone constructor, with no control window. The input mode comes from a free-text
        /// string checked in a fixed order, so "touch-bci" becomes P300Speller, because "bci" is
        /// tested before "touch". The constructor also creates its own logger and a data folder
        /// named after the current date.
        /// </summary>
        public Experiment(ExperimentMainForm _expw, string datapath, string logpath, string sInputMode)
        {
            try
            {

                myTCW = null;
                bStandAlone = true;

                // The checks run in this order; "et" on its own also means eye tracker. If nothing
                // matches, the mode stays at the enum default, MouseEmulation.
                if (sInputMode.ToLower().Contains("eyetracking") || sInputMode.ToLower().Contains("eyetracker") || sInputMode.ToLower() == "et")
                {
                    ExpInputMode = InputMode.Eyetracker;
                }
                else if (sInputMode.ToLower().Contains("mouse"))
                {
                    ExpInputMode = InputMode.MouseEmulation;
                }
                else if (sInputMode.ToLower().Contains("bci") || sInputMode.ToLower().Contains("speller") || sInputMode.ToLower().Contains("p300"))
                {
                    ExpInputMode = InputMode.P300Speller;
                }
                else if (sInputMode.ToLower().Contains("touch"))
                {
                    ExpInputMode = InputMode.Touch;
                }

                this.myExpW = _expw;
                TrialStartTimeList = new List<DateTime>();
                

                // In speller mode key presses on the main form drive OnKeyDown, and the lists for
                // Space times and speller selections are created. These lists exist only in this
                // mode, and SaveCSVFile reads them only when the mode is P300Speller.
                if (ExpInputMode == InputMode.P300Speller)
                {
                    SpaceKeyPressTimeList = new List<DateTime>();
                    BCISelectionList = new List<string>();
                    myExpW.KeyDown += new KeyEventHandler(this.OnKeyDown);
                    myExpW.P300SpellerMode = true;
                    

                }
                
                
                Screen[] sc = Screen.AllScreens;

                if (myExpW.bMultiMonitor)
                {
                    ScreenWidth = sc[1].WorkingArea.Width;
                    ScreenHeight = sc[1].WorkingArea.Height;
                }
                else
                {
                    ScreenWidth = sc[0].WorkingArea.Width;
                    ScreenHeight = sc[0].WorkingArea.Height;
                }

                

                // The logger's Prefix later becomes the last part of FileNameResults.
                myLog = new Logger("-.log", logpath);

                // Appends a folder named from the four-digit year, a hyphen, then the two-digit
                // month and two-digit day run together, and ends the path with a separator.
                // SaveCSVFile later appends a file name to this path.
                sDataPath = datapath + Path.DirectorySeparatorChar + DateTime.Now.Year.ToString("0000") + "-" + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + Path.DirectorySeparatorChar;

                // CreateDirectory also creates any missing parent folders, so a datapath that does
                // not yet exist is created as a whole.
                if (!Directory.Exists(sDataPath))
                    Directory.CreateDirectory(sDataPath);


                SPTimeout = new System.Media.SoundPlayer(Resources.timeout_future);
                SPSelection = new System.Media.SoundPlayer(Resources.selection);
                SPGambleWin = new System.Media.SoundPlayer(Resources.Applause);
                SPGambleLose = new System.Media.SoundPlayer(Resources.ohh_noo);
                
                WorkingCanvas = new Bitmap(ScreenWidth, ScreenHeight);
            
            }
            catch (Exception error)
            {
                myLog.Log("ExperimentWindow error : " + error.Message + " " + error.Source);

                MessageBox.Show("ExperimentWindow error : " + error.Message + " " + error.Source);
            }
        }

        /// <summary>
        /// Keeps the current overlay when passed null. The overlay must be set before a speller
        /// selection arrives, because the key-handover methods and TurnOffTransparentLayer use it
        /// without checking.
        /// </summary>
        public void setTranspLayer(ref TransparentLayer mytl)
        {
            if (mytl!=null)
                myTranspLayer = mytl;               
        }

        /// <summary>
        /// Binds one socket on port 9050 and one on port 9052, both on all interfaces, and points
        /// the sending client at port 9051 on the loopback address. Only the 9050 receive is
        /// started here; each callback then arms the next receive itself. Both sockets fill the
        /// same databuffer.
        /// </summary>
        public void StartUDPListening()
        {
            IPEndPoint ipepConnOut = new IPEndPoint(IPAddress.Any, 9050);
            SkFromConnOut.Bind(ipepConnOut);

            IPEndPoint ipepConnDestAddr = new IPEndPoint(IPAddress.Any, 9052);
            SkFromDestAddr.Bind(ipepConnDestAddr);


            UDPClientToConnIn = new UdpClient("127.0.0.1", 9051);

            // An endpoint of Any with port 0 only receives the sender's address and does not
            // filter incoming datagrams.
            EndPoint Remote = new IPEndPoint(IPAddress.Any, 0);
           
            SkFromConnOut.BeginReceiveFrom(databuffer, 0, databuffer.Length, SocketFlags.None, ref Remote, new AsyncCallback(OnReceiveFromConnectorOutput), SkFromConnOut);
            
        }
        /// <summary>
        /// Runs on a thread-pool thread. The first datagram of any content starts the session: it
        /// takes over the speller graphics, pauses the speller, runs StartTrials, highlights the
        /// window, waits for Space and arms the selection socket. Later datagrams containing
        /// "PauseApplication 0" arm the selection socket again; anything else just re-arms this
        /// socket.
        /// </summary>
        private void OnReceiveFromConnectorOutput(IAsyncResult ar)
        {
            EndPoint Remote;
            int len;
            string s_msg;

            try
            {
                
                Remote = new IPEndPoint(IPAddress.Any, 0);
                len = SkFromConnOut.EndReceiveFrom(ar, ref Remote);

                // Only the first len bytes are decoded, because databuffer still holds bytes left
                // over from longer earlier messages.
                s_msg = System.Text.Encoding.ASCII.GetString(databuffer, 0, len);


                // bWaitingForFirstData starts true and is cleared only here, so this start-up
                // branch runs once per instance.
                if (bWaitingForFirstData)
                {
                    bWaitingForFirstData = false;

                    

                    myExpW.Invoke(new EventHandler(delegate
                    {
                        myExpW.HijackP3SpellerGraphics();
                    }));
                    
                    // The pause goes out before StartTrials, so the speller stays held through the
                    // countdown and the first drawing until Space is pressed. In this mode
                    // DoNextTrial starts no timers.
                    SendUDPString(PauseOn);
                    StartTrials(false);


                    myExpW.Invoke(new EventHandler(delegate
                    {
                        myExpW.SetFrontWindow();
                        myExpW.HightlightBorder();
                    }));

                    // From here OnKeyDown accepts only Space, which records a time and resumes the
                    // speller.
                    bWaitForSpaceKey = true;

                    Remote = new IPEndPoint(IPAddress.Any, 0);
                    SkFromDestAddr.BeginReceiveFrom(databuffer, 0, databuffer.Length, SocketFlags.None, ref Remote, new AsyncCallback(OnReceiveFromDestinationAddress), SkFromDestAddr);
                }
                else
                {
                    if (s_msg.Contains("PauseApplication 0"))
                    {
                        Remote = new IPEndPoint(IPAddress.Any, 0);
                        SkFromDestAddr.BeginReceiveFrom(databuffer, 0, databuffer.Length, SocketFlags.None, ref Remote, new AsyncCallback(OnReceiveFromDestinationAddress), SkFromDestAddr);
                    }
                    else
                    {
                        Remote = new IPEndPoint(IPAddress.Any, 0);
                        SkFromConnOut.BeginReceiveFrom(databuffer, 0, databuffer.Length, SocketFlags.None, ref Remote, new AsyncCallback(OnReceiveFromConnectorOutput), SkFromConnOut);
                    }

                }
                
                
            }
            catch (Exception e)
            {
                // After an error no receive is re-armed on either socket, so no further messages
                // are handled.
                MessageBox.Show(e.Message + " " + e.Source, "BCI2000_dralaRoBridge - OnReceiveFromConnectorOutput", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }
        /// <summary>
        /// The pause is sent before anything is parsed, so the speller stays paused while the user
        /// checks the choice. In other input modes nothing else happens, and the received datagram
        /// is not read. For the speller, the trailing newline is trimmed and, if a space is
        /// present, the second token is used; "P 4\n" gives "4", which is index 4 if the region
        /// list has more than four entries.
        /// </summary>
        private void OnReceiveFromDestinationAddress(IAsyncResult ar)
        {
            try
            {
                SendUDPString(PauseOn);

                System.Net.Sockets.Socket socket = (Socket)ar.AsyncState;
                EndPoint Remote = new IPEndPoint(IPAddress.Any, 0);

                if (ExpInputMode == InputMode.P300Speller)
                {
                    int len = socket.EndReceiveFrom(ar, ref Remote);

                    string s_msg = System.Text.Encoding.ASCII.GetString(databuffer, 0, len);

                    string[] s_tokens;

                    string sTempBuffer;
                    sTempBuffer = s_msg.TrimEnd('\n');
                    
                    if (sTempBuffer.Contains(" "))
                    {
                        s_tokens = sTempBuffer.Split(' ');

                        if (s_tokens.Length>0)
                        {
                            sTempBuffer = s_tokens[1];
                        }
                        else
                        {
                            sTempBuffer = sTempBuffer.Trim();
                        }
                    }

                    int iSelected;
                    // A single letter from the speller maps to its position in this 21-letter
                    // string, so "a" is 0 and "c" is 2. Anything else is parsed as a number, and a
                    // token that is not one is out of range. An empty token is contained in any
                    // string, so it maps to index 0.
                    if ("abcdefghilmnopqrstuvz".Contains(sTempBuffer.ToLower()))
                        iSelected = "abcdefghilmnopqrstuvz".IndexOf(sTempBuffer.ToLower());
                    else if (!int.TryParse(sTempBuffer, out iSelected))
                        iSelected = -1;

                    // An out-of-range selection is dropped and the speller resumed as after a
                    // space key, so that the pause-off echo re-arms the destination socket.
                    // Without that, no further speller selections would ever arrive.
                    if (iSelected < 0 || iSelected >= myROIList.myRoiList.Count)
                    {
                        SendUDPString(PauseOff);
                        Remote = new IPEndPoint(IPAddress.Any, 0);
                        SkFromConnOut.BeginReceiveFrom(databuffer, 0, databuffer.Length, SocketFlags.None, ref Remote, new AsyncCallback(OnReceiveFromConnectorOutput), SkFromConnOut);
                        return;
                    }

                    // The selection is stored for SelectionHandler and for the arrow keys, which
                    // start from this index when the user corrects it.
                    ROI_Selected = iSelected;


                    // Adds one entry per accepted selection. SaveCSVFile reads this list with its
                    // own running index, one entry per result row.
                    BCISelectionList.Add(myROIList.myRoiList[ROI_Selected].sItem);



                    // SelectionHandler runs on the socket thread, so any override that touches the
                    // forms has to use Invoke.
                    SelectionHandler();
                                        
                    SetKeyDownControlToTransparentLayer();

                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + " " + e.Source + "\n" + e.StackTrace, "OnReceiveFromDestinationAddress", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }
        /// <summary>
        /// A new delegate with the same target and method compares equal to the one added earlier,
        /// so the -= really removes the main form's subscription. The flags switch OnKeyDown from
        /// waiting for Space to verifying the selection.
        /// </summary>
        public void SetKeyDownControlToTransparentLayer()
        {
            myExpW.KeyDown -= new KeyEventHandler(this.OnKeyDown);
            myTranspLayer.KeyDown += new KeyEventHandler(this.OnKeyDown);

            bWaitForSpaceKey = false;
            bWaitForSelectionVerify = true;

        }
        /// <summary>
        /// Moves only the subscription. The key-mode flags are set by the Return branch of
        /// OnKeyDown, which calls this.
        /// </summary>
        public void SetKeyDownControlToExpMainForm()
        {
            myTranspLayer.KeyDown -= new KeyEventHandler(this.OnKeyDown);
            myExpW.KeyDown += new KeyEventHandler(this.OnKeyDown);
        }
        /// <summary>
        /// Empty strings are skipped. Send failures, including a call made before StartUDPListening
        /// has created the client, end in a message box and are not rethrown.
        /// </summary>
        public void SendUDPString(string s_tosend)
        {
            if (s_tosend != "")
            {
                try
                {
                    byte[] buffer = Encoding.ASCII.GetBytes(s_tosend);
                    UDPClientToConnIn.Send(buffer, buffer.Length);
                }
                catch (Exception e)
                {
                    MessageBox.Show("SendUDPString error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs in one of two states. While verifying, Left and Right step ROI_Selected through
        /// min_ROI_ID to max_ROI_ID inclusive with wrap-around: with 0 and 5, Right at 5 gives 6,
        /// which wraps to 0, and Left at 0 gives -1, which wraps to 5. Return confirms the choice.
        /// Otherwise only Space is acted on, and only while bWaitForSpaceKey is set.
        /// </summary>
        public void OnKeyDown(object sender, KeyEventArgs e) 
        {
            if (bWaitForSelectionVerify)
            {
                switch (e.KeyCode)
                {
                    case Keys.Left:
                        if (--ROI_Selected < min_ROI_ID) ROI_Selected = max_ROI_ID;
                        // Invoke runs the redraw on the main form's thread. When the caller is
                        // already on that thread, the delegate runs at once.
                        myExpW.Invoke(new EventHandler(delegate
                        {
                            myTranspLayer.UpdateSelectedArea(ROI_Selected);
                        }));

                        break;
                    case Keys.Right:
                        if (++ROI_Selected > max_ROI_ID) ROI_Selected = min_ROI_ID;
                        
                        myExpW.Invoke(new EventHandler(delegate
                        {
                            myTranspLayer.UpdateSelectedArea(ROI_Selected);
                        }));

                        break;
                    case Keys.Up:
                        break;
                    // Clearing the verify flag first makes repeated Return presses do nothing. In
                    // speller mode the overlay goes behind the main form, and DoEvents lets that
                    // reorder be processed before the keys move back to the main form;
                    // PerformSelection then runs.
                    case Keys.Return:
                        bWaitForSelectionVerify = false;

                        if (ExpInputMode == InputMode.P300Speller)
                        {
                            myExpW.Invoke(new EventHandler(delegate
                            {

                                myTranspLayer.SendToBack();
                            }));

                            myExpW.Invoke(new EventHandler(delegate
                            {

                                myExpW.SetFrontWindow();
                            }));

                            Application.DoEvents();

                            SetKeyDownControlToExpMainForm();
                        }

                        PerformSelection();

                        Thread.Sleep(100);

                        // After the last trial EndOfTest has closed the form.
                        if (!EndOfTrials)
                            myExpW.Invoke(new EventHandler(delegate
                            {
                                myExpW.HightlightBorder();
                            }));
                        
                        // This is set even after the last trial. A later Space then still records
                        // a time, but because EndOfTrials is set it sends nothing.
                        bWaitForSpaceKey = true;
                        break;
                        
                }



            }
            else
            { 

                if (bWaitForSpaceKey)
                {
                    if (e.KeyCode == Keys.Space)
                    {
                        // Each Space press adds one time here. SaveCSVFile subtracts the trial's
                        // start time from it to get the reasoning-time column.
                        SpaceKeyPressTimeList.Add(DateTime.Now);

                        bWaitForSpaceKey = false;

                        myExpW.Invoke(new EventHandler(delegate
                        {

                            myExpW.ClearHighlightBorder();
                            myExpW.Refresh();
                        }));

                        



                        // Resuming the speller and re-arming the first socket lets the
                        // "PauseApplication 0" message come back through
                        // OnReceiveFromConnectorOutput, which then re-arms the selection socket.
                        if (!EndOfTrials)
                        {
                            SendUDPString(PauseOff); //resume the trial

                            EndPoint Remote = new IPEndPoint(IPAddress.Any, 0);
                            SkFromConnOut.BeginReceiveFrom(databuffer, 0, databuffer.Length, SocketFlags.None, ref Remote, new AsyncCallback(OnReceiveFromConnectorOutput), SkFromConnOut);
                            
                        }
                        
                    }
                }

            }

        }

        /// <summary>
        /// Runs on the overlay's own thread. It drops TopMost, restores the window and sends it
        /// behind the others, so the experiment window can take the front again.
        /// </summary>
        public void TurnOffTransparentLayer()
        {
            myTranspLayer.Invoke(new EventHandler(delegate 
            {
                myTranspLayer.TopMost = false;
                myTranspLayer.WindowState = FormWindowState.Normal;
                myTranspLayer.SendToBack();
            }));
        }


        /// <summary>
        /// MouseEmulation is member 0, so an ExpInputMode that is never assigned acts as mouse
        /// input.
        /// </summary>
        public enum InputMode
        {
            MouseEmulation,
            Touch,
            Eyetracker,
            P300Speller
        }

        /// <summary>
        /// StartTrials checks for Ending and skips the first trial when it finds it.
        /// </summary>
        public enum ExperimentStatus
        {
            Init,
            BlackScreen,
            Calibration,
            DisplayTaskInstructions,
            DisplayTrainingResults,
            CountDown,
            DoingTrials,
            SaveResults,
            Ending,
            UpdatingGraphics,
            Error
        }
        
        /// <summary>
        /// LoadXML sets the type by an exact, case-sensitive match of the XML Type text against the
        /// member names; text with no matching case gives Unknown.
        /// </summary>
        public enum _ExperimentType
        {
            Unknown,
            Saccade,
            MultipleChoice,
            VisualSearch,
            SmoothPursuit,
            CardGambling,
            Token,
            Wisconsin,
            AAC_VirtualKeyboard
        }
        
        public enum TrialStatus
        {
            Zero,
            PreRun,
            Execution,
            WaitingForAcknowledge,
            Timeout,
            PostRun,
            Error
        }

        //*********************************************************
        //**** to override ********************************************

        public virtual void CustomInit()
        { }

        /// <summary>
        /// Runs at the end of LoadXML with the same document, after the base settings,
        /// ExperimentType and trial lists are set, so overrides can read extra nodes and rely on
        /// those values.
        /// </summary>
        public virtual void CustomXMLLoad(XmlDocument xmldoc)
        { }

        /// <summary>
        /// Called in StartTrials before the first trial and in Custom_DoNextTrial for every trial.
        /// </summary>
        public virtual void UpdateCanvas()
        { }

        /// <summary>
        /// Called once per trial from the coordinate-timer thread, after both timers are stopped,
        /// and from the UDP thread when the speller delivers a selection.
        /// </summary>
        public virtual void SelectionHandler()
        { }
        /// <summary>
        /// Called from OnKeyDown when Return confirms a speller selection, on the thread that
        /// raised the key event.
        /// </summary>
        public virtual void PerformSelection()
        { }

        /// <summary>
        /// Reads AudioCue from the current trial of whichever list is active and joins it to
        /// sAudioPath by plain concatenation, so the path needs its trailing separator. PlaySync
        /// blocks until the sound ends, so in DoNextTrial the timers and the recorded start time
        /// come only after the cue.
        /// </summary>
        public virtual void PlayCue()
        {
            string cuefile;

            if (bTrainingMode)
                cuefile = TrainingTrials.Item(ActualTrialNumber).SelectSingleNode("AudioCue").InnerText;
            else
                cuefile = Trials.Item(ActualTrialNumber).SelectSingleNode("AudioCue").InnerText;    

            cuefile = sAudioPath + cuefile;

            SpeechPlayer.SoundLocation = cuefile;
            SpeechPlayer.PlaySync();
        }

        /// <summary>
        /// Draws the trial, queues a repaint of the main form and, under a control window, mirrors
        /// the canvas there.
        /// </summary>
        public virtual void Custom_DoNextTrial() {
            UpdateCanvas();
            myExpW.Invalidate();

            if (!bStandAlone) PaintCanvasOnTCW();
        }

        /// <summary>
        /// Each call adds the handler once and each StopPeriodicTimer removes it once, so starts
        /// and stops must stay paired or ticks run more than once. The timer repeats every
        /// ScanPeriodMs on thread-pool threads.
        /// </summary>
        public virtual void StartPeriodicTimer() {
            CoordUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.UpdateCoordTimerElapsedEvent);
            CoordUpdateTimer.Interval = ScanPeriodMs;
            CoordUpdateTimer.Start();
        }

        public virtual void StopPeriodicTimer() {
            CoordUpdateTimer.Stop();
            CoordUpdateTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.UpdateCoordTimerElapsedEvent);

        }

        /// <summary>
        /// Records a timeout result built from 0, "T" and "Timeout", counts it, stops both timers,
        /// reports result 0 to a connected tracker and moves on. With 3 training trials, a timeout
        /// on index 2 raises the index to 3, which is at least the count, so FromTrainingToTrials
        /// runs. With 10 main trials a timeout on index 9 ends the test.
        /// </summary>
        public virtual void TimeoutTimer_Elapsed(object obj, EventArgs e)
        {
            myResultList.Add(new ResultListElement(0, "T", "Timeout"));

            NumOfTimeout++;
            TimeoutTimer.Stop();
            StopPeriodicTimer();

            myLog.Log("Trial " + ActualTrialNumber.ToString() + " Timout : ");

            if (bUseSounds)
            {
                SPTimeout.Play();
            }

            if (bEyelinkConnected)
                ET.SendCommand("TRIAL_RESULT 0");

            if (bTrainingMode)
            {
                ActualTrialNumber++;
                if (ActualTrialNumber >= TrainingTrials.Count)
                {
                    FromTrainingToTrials();
                }
                else
                {
                    DoNextTrial();
                }
            }
            else
            {
                ActualTrialNumber++;
                if (ActualTrialNumber >= Trials.Count)
                {
                    // Clamping keeps ActualTrialNumber a valid index into Trials for code that
                    // runs after the end.
                    ActualTrialNumber = Trials.Count - 1;
                    EndOfTrials = true;
                    EndOfTest();
                }
                else
                {

                    DoNextTrial();
                }
            }
        }
        
        /// <summary>
        /// Runs on every tick. It reads a position for the current input mode, leaving 0,0 when no
        /// case applies, and asks the region list whether that position has settled on a region.
        /// The first hit in a trial stops the timers and runs SelectionHandler; otherwise the
        /// region under the position is outlined.
        /// </summary>
        public virtual void UpdateCoordTimerElapsedEvent(Object sender, EventArgs e)
        {
            int current_gaze_x = 0;
            int current_gaze_y=0;

            switch (ExpInputMode)
            {
            case InputMode.MouseEmulation:

                current_gaze_x = Cursor.Position.X;
                current_gaze_y = Cursor.Position.Y;

                // With two monitors the cursor is given in virtual-screen coordinates, and the
                // form's offset is subtracted so X is measured like the region coordinates.
                if (myExpW.bMultiMonitor)
                    current_gaze_x = current_gaze_x - myExpW.offset;

                break;
            case InputMode.Eyetracker:


                try
                {
                    ET.UpdateGaze(ref current_gaze_x, ref current_gaze_y);

                }
                catch (Exception err)
                {
                    myLog.Log("MyTimerElapsedEvent Error: " + err.Message.ToString() + "\r\n" + err.StackTrace);
                    MessageBox.Show("MyTimerElapsedEvent Error: " + err.Message.ToString() + "\r\n" + err.StackTrace);
                }


                break;
            // A touch moves the pointer and holds the left button down, so the pointer is read
            // as in mouse emulation while the button is held; otherwise the coordinates stay 0,0.
            case InputMode.Touch:
                if ((Control.MouseButtons & MouseButtons.Left) == MouseButtons.Left)
                    goto case InputMode.MouseEmulation;
                break;

            }

            ActualGazePoint.X = current_gaze_x;
            ActualGazePoint.Y = current_gaze_y;

            lock (myROIList)
            {
                // Locked because UpdateConstantROIList and UpdateVariableROIList rebuild the list
                // on other threads. The list was configured in LoadXML with SelectionTimeWindowMs
                // / ScanPeriodMs samples; 1500 / 50 gives 30.
                ROI_Selected = myROIList.IsSustainedInROI(current_gaze_x, current_gaze_y);
            }
            
            // The flag is set before the timers stop, so ticks that follow skip this branch, and
            // only the first hit in a trial calls SelectionHandler.
            if (!bROISelected && ROI_Selected >= 0)
            {
                bROISelected = true;
                TimeoutTimer.Stop();
                StopPeriodicTimer();
                SelectionHandler();

            }
            else
            {
                //High-lighting the ROIs

                lock (myROIList)
                {
                        // bHighlighted makes turning the outline off happen once when the position
                        // leaves a region, instead of on every tick.
                        if (myROIList.ROI_to_highlight != RoiList.NO_ROI)
                        {
                            bHighlighted = true;
                            myExpW.UpdateInROIArea(myROIList.GD_AreaCovered.x, myROIList.GD_AreaCovered.y, myROIList.GD_AreaCovered.w, myROIList.GD_AreaCovered.h, HighlightColor, iHighlightSize, 0);
                            myExpW.Invalidate();

                        }
                        else
                        {
                            if (bHighlighted)
                            {
                                myExpW.TurnOffInROIArea();
                                myExpW.Invalidate();

                                bHighlighted = false;
                            }
                        }
                }

            }

        }
        
        //*********************************************************
        //********** Usefulls ***************************************

        public void Pause()
        {

            // Pause and UnPause change only the Enabled flags. UnPause turns both timers on
            // whether or not they were running before, and a re-enabled System.Timers timer starts
            // a full interval again.
            if (CoordUpdateTimer.Enabled) CoordUpdateTimer.Enabled = false;
            if (TimeoutTimer.Enabled) TimeoutTimer.Enabled = false;
        }

        public void UnPause()
        {
            if (!CoordUpdateTimer.Enabled) CoordUpdateTimer.Enabled = true;
            if (!TimeoutTimer.Enabled) TimeoutTimer.Enabled = true;
        }

        public void SetInputMode(InputMode _im)
        {
            ExpInputMode = _im;
        }

        /// <summary>
        /// Prepares a run. It resets the results, runs CustomInit before LoadXML, stores the start
        /// time that all CSV times are measured from, connects and calibrates the eye tracker when
        /// that mode is set, arms the timeout timer and shows the instructions. Trials start later
        /// through StartTrials. Errors are logged and shown, not rethrown.
        /// </summary>
        public void StartExperiment(string ExpFileName, Boolean _do_sound, Boolean _do_countdown)
        {
            // This local is set to true and never changed, so the TopMost steps around calibration
            // always run.
            bool bUseSkipTechnique = true;

            try
            {
                exp_status = ExperimentStatus.Init;

                bUseSounds = _do_sound;
                bDoCountdown = _do_countdown;


                // The list is reused across runs, so results from an earlier run do not carry into
                // the new CSV.
                if (myResultList == null) myResultList = new List<ResultListElement>();
                else myResultList.Clear();
                TrialStartTimeList.Clear();


                CustomInit();

                LoadXML(ExpFileName);

                ExperimentStartTime = DateTime.Now;
                if (ExpInputMode == InputMode.Eyetracker)
                {
                    // The tracker comes from the control window; a standalone session makes its
                    // own, which shares the same static link.
                    ET = bStandAlone ? new EyeTracker(myLog) : myTCW.myET;

                    // ActualTrialNumber is 0 here because LoadXML resets it for all but
                    // alphabet-type experiments. The returned flag gates every tracker command
                    // sent during trials.
                    bEyelinkConnected = ET.ConnectEyelink(EDFFilename, ScreenWidth, ScreenHeight, ExperimentType == _ExperimentType.Saccade, ActualTrialNumber);

                    if (bUseSkipTechnique)
                    {
                        // The calibrating flag and TopMost keep the experiment window above the
                        // others while calibration runs; only TopMost is dropped afterwards.
                        myExpW.calibrating = true;
                        myExpW.TopMost = true;
                        myExpW.TopLevel = true;
                    }

                    if (!SkipETCalibration)
                        ET.CalibrateEyelink(myExpW.myHandle, bkgrnd, frgrnd, ScreenWidth, ScreenHeight);

                    myExpW.calibrating = false;

                    if (bUseSkipTechnique)
                    {
                        myExpW.TopMost = false;
                    }
                }

                // Training is offered only when the XML has at least one Training/Trial node, and
                // the flag is passed to the control window's start prompt.
                if (TrainingTrials != null)
                    if (TrainingTrials.Count > 0)
                        bTrainingAvailable = true;

                // Timeout is in seconds, so a TrialTimeout of 10 in the XML gives 10000 ms. The
                // Elapsed handler is added on every call; StopExperiment and EndOfTest remove it.
                TimeoutTimer.Interval = Timeout * 1000;
                TimeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.TimeoutTimer_Elapsed);

                // Forces a full collection and waits for finalizers here, before any trial timing
                // begins.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                ShowInitialInstructions();


                myExpW.Invoke(new EventHandler(delegate { myExpW.Refresh(); })); //need to attract focus
                if (!bStandAlone)
                    PaintCanvasOnTCW();

                if (!bStandAlone)
                    myTCW.Invoke(new EventHandler(delegate { myTCW.PromptToStartTrials(bTrainingAvailable); }));
            }
            catch (Exception e)
            {
                myLog.Log("StartExperiment Error: " + e.Message.ToString() + " - " + e.Source.ToString());
                MessageBox.Show("StartExperiment Error: " + e.Message.ToString() + " - " + e.Source.ToString());
            }
        }

        /// <summary>
        /// Closes the tracker connection only in eye tracker mode; other modes hold no tracker.
        /// </summary>
        public void EndOfExperiment()
        {

            if (ExpInputMode == InputMode.Eyetracker)
            {
                ET.CloseEyetrackerConnection();
            }

        }

        public virtual void Custom_StartTrials() {
        }

        /// <summary>
        /// Resets the counters, runs the Custom_StartTrials hook and an optional 3-second
        /// countdown, then draws the first canvas and starts tracker recording. The first
        /// DoNextTrial runs in the finally block, and only if no step threw. ActualTrialNumber is
        /// not reset here; it keeps the 0 set by LoadXML or FromTrainingToTrials.
        /// </summary>
        public virtual void StartTrials(Boolean TrainingMode)
        {
            Boolean bDoNextTrial = false;
            try
            {
                
                CumSumTiming = 0;
                NumOfTimeout = 0;
                TrialScore = 0;
                bTrainingMode = TrainingMode;

                if (!bStandAlone)
                {
                    if (bTrainingMode)
                        myTCW.updateTrialsNumbers(0, TrainingTrials.Count);
                    else
                        myTCW.updateTrialsNumbers(0, Trials.Count);
                }

                Custom_StartTrials();
                

                ExperimentStopped = false;

                if (bDoCountdown)
                {
                    // Three digits at 800 ms each. When sounds are on, each digit also blocks for
                    // a 300 ms beep, and a 500 ms beep follows the last digit.
                    CountDown(3, 800);

                    if (bUseSounds) Beep(2000, 500);
                }

                UpdateCanvas();
                myExpW.ClearScreen(bkgrnd);//because counter coundown alter the display for instructions
                myExpW.HighlightEnabled = true;
                myExpW.Invalidate();
                if (!bStandAlone)
                    PaintCanvasOnTCW();

                EndOfTrials = false;

                if (ExpInputMode == InputMode.Eyetracker)
                {

                    // Sends the current region boxes to the tracker's host display before
                    // recording starts; with constant regions this is the only time they are sent.
                    UpdateHostROI();
                    ET.StartRecording();

                }


                myExpW.SetSmoothPursuitMode(ExperimentType == _ExperimentType.SmoothPursuit);

                bDoNextTrial = true;

            }
            catch (Exception e)
            {
                myLog.Log("StartTrials error: " + e.Message.ToString() + " - " + e.Source.ToString());
                MessageBox.Show("StartTrials error: " + e.Message.ToString() + " - " + e.Source.ToString());

                bDoNextTrial = false;
            }
            finally
            {
                if (bDoNextTrial)
                {
                    // CountDown pumps messages with DoEvents, so StopExperiment can set Ending
                    // during the countdown, and then the first trial is not started.
                    if (exp_status != ExperimentStatus.Ending) DoNextTrial();
                }
            }
        }



        /// <summary>
        /// Shows the 1-based trial number on the control window (index 0 shows as 1), draws the
        /// trial, labels it for the tracker, plays the optional blocking cue, and starts the timers
        /// outside speller mode. The start time is recorded last, so CSV times begin after the cue.
        /// </summary>
        public virtual void DoNextTrial() {
            try {
                myLog.Log("DoNextTrial: trial = " + ActualTrialNumber.ToString());
                if (!bStandAlone)
                {
                    // The control window's counters are updated through the main form's Invoke, so
                    // the call runs on that form's thread.
                    if (bTrainingMode)
                        myExpW.Invoke(new EventHandler(delegate { myTCW.updateTrialsNumbers(ActualTrialNumber + 1, TrainingTrials.Count); }));
                    else
                        myExpW.Invoke(new EventHandler(delegate { myTCW.updateTrialsNumbers(ActualTrialNumber + 1, Trials.Count); }));
                }

                Custom_DoNextTrial();

                if (!bStandAlone)
                    myExpW.Invoke(new EventHandler(delegate { myTCW.updateTrialFigures(TrialScore, NumOfTimeout); }));

                if ((ExpInputMode == InputMode.Eyetracker) && bEyelinkConnected)
                {
                    if (!bConstantRois) UpdateHostROI();
                    ET_LabelTrial();
                }

                
                    exp_status = ExperimentStatus.DoingTrials;
                    
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                if (ExperimentType != _ExperimentType.SmoothPursuit)
                    myExpW.Invoke(new EventHandler(delegate { myExpW.Refresh(); }));
                
                if (bUseAudioCues) PlayCue();

                // In speller mode no timer runs; selections arrive over UDP, and only Space and
                // Return move the session forward.
                if (ExpInputMode != InputMode.P300Speller)
                {
                    if (ExperimentType != _ExperimentType.SmoothPursuit)
                    {
                        TimeoutTimer.Start();
                    }

                    StartPeriodicTimer();

                }


                TrialStartTimeList.Add(DateTime.Now);


            }
            catch (Exception e)
            {
                myLog.Log("DoNextTrial error: " + e.Message.ToString() + " - " + e.StackTrace);
                MessageBox.Show("DoNextTrial error: " + e.Message.ToString() + " - " + e.StackTrace);
            }
        }

        /// <summary>
        /// Draws the instructions into the shared canvas copy while holding its lock. The lock is
        /// released in finally even when drawing fails. The frame is inset by a tenth and spans
        /// eight tenths of each side: a 1920 by 1080 screen gives 192, 108, 1536, 864. A font size
        /// of 0 or less falls back to 22.
        /// </summary>
        public void ShowInitialInstructions()
        {
            try
            {
                exp_status = ExperimentStatus.DisplayTaskInstructions;

                myExpW.LockCanvasUserCopy();
                myExpW.HighlightEnabled = false;

                int x; int y; int w; int h;
                string text_to_display;

                Graphics g = Graphics.FromImage(myExpW.CanvasUserCopy);

                x = ScreenWidth/10;
                y = ScreenHeight / 10;

                w = ScreenWidth*8/10;
                h = ScreenHeight*8/10;

                Font fnt;
                if (InstructionsFontSize > 0)
                    fnt = new Font("Arial", InstructionsFontSize);
                else
                    fnt = new Font("Arial", 22);

                Brush bsh = new SolidBrush(frgrnd);

                g.Clear(bkgrnd);
                g.DrawRectangle(new Pen(frgrnd), x, y, w, h);

                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Center;

                if (bTrainingMode)
                    text_to_display = sInstructionsHeader + "   (Training) \r\n\r\n" + sInstructions;
                else
                    text_to_display = sInstructionsHeader + "\r\n\r\n" + sInstructions;

                g.DrawString(text_to_display, fnt, bsh, new Rectangle(x, y, w, h), sf);

                if (bUseInstructionsImages)
                {
                    string fn;
                    int wi; int hi;
                    string _x; string _y;
                    int _xi; int _yi;
                    Image img;
                    // Image x and y give the image centre as a percent of the screen, and a bare
                    // number is read as a percent too. "50%" with width 200 on a 1920-wide screen
                    // gives 50*1920/100 - 100 = 860. Each image is disposed after drawing so its
                    // file is not held open.
                    foreach (XmlElement ie in InstructionsImages)
                    {
                        fn = ie.SelectSingleNode("filename").InnerText.ToString();
                        wi = int.Parse(ie.SelectSingleNode("w").InnerText.ToString());
                        hi = int.Parse(ie.SelectSingleNode("h").InnerText.ToString());
                        _x = ie.SelectSingleNode("x").InnerText.ToString();
                        _y = ie.SelectSingleNode("y").InnerText.ToString();
                        _xi = int.Parse(_x.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                        _yi = int.Parse(_y.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                        _xi = (_xi * ScreenWidth / 100) - (wi / 2);
                        _yi = (_yi * ScreenHeight / 100) - (hi / 2);

                        img = Image.FromFile(sImagePath + fn);
                        g.DrawImage(img, _xi, _yi, wi, hi);
                        img.Dispose();

                    }

                }


                g.Dispose();


                myExpW.CopyCanvas();

                // Play returns at once, so the spoken instructions run while the control window
                // prompt waits.
                if (bUseAudioInstructions)
                {
                    SpeechPlayer.SoundLocation = sAudioPath + AudioInstructionsFilename;
                    SpeechPlayer.Play();
                }

            }
            catch (Exception e)
            {
                myLog.Log("ShowInitialInstructions error : " + e.Message + " " + e.Source);

                MessageBox.Show("ShowInitialInstructions error : " + e.Message + " " + e.Source);
            }
            finally
            {
                myExpW.UnlockCanvasUserCopy();
            }

        }

        /// <summary>
        /// Reads required nodes in a fixed order. A missing node makes InnerText throw, so every
        /// setting after it keeps its earlier value and the error is only logged and shown.
        /// bool.Parse accepts True or False in any case, and int.Parse uses the current culture.
        /// </summary>
        public void LoadXML(string filename)
        {
            try
            {
                myLog.Log("LoadXML: begin");

                XmlDocument xml_settings = new XmlDocument();
                xml_settings.Load(filename);

                ExperimentName = xml_settings.SelectSingleNode("Experiment/Name").InnerText.ToString();

                sExperimentType = xml_settings.SelectSingleNode("Experiment/Type").InnerText.ToString();

                switch (sExperimentType)
                {
                    case "Saccade":
                        ExperimentType = _ExperimentType.Saccade;
                        break;
                    case "MultipleChoice":
                        ExperimentType = _ExperimentType.MultipleChoice;
                        break;
                    case "VisualSearch":
                        ExperimentType = _ExperimentType.VisualSearch;
                        break;
                    case "SmoothPursuit":
                        ExperimentType = _ExperimentType.SmoothPursuit;
                        break;
                    case "CardGambling":
                        ExperimentType = _ExperimentType.CardGambling;
                        break;
                    case "Token":
                        ExperimentType = _ExperimentType.Token;
                        break;
                    case "Wisconsin":
                        ExperimentType = _ExperimentType.Wisconsin;
                        break;
                    default:
                        ExperimentType = _ExperimentType.Unknown;
                        break;
                }

                // ScanPeriod must not be 0, because it divides the selection window below. The
                // division is integer, so 1000 / 30 gives 33 samples.
                ScanPeriodMs = int.Parse(xml_settings.SelectSingleNode("Experiment/ScanPeriod").InnerText.ToString());

                SelectionTimeWindowMs = int.Parse(xml_settings.SelectSingleNode("Experiment/SelectionTimeWindow").InnerText.ToString());

                SelectionTimePerc = int.Parse(xml_settings.SelectSingleNode("Experiment/SelectionTimePerc").InnerText.ToString());

                // The region list is created on the first load and reused afterwards. A reload
                // clears it, forgets the selection and applies the new window and percentage.
                if (myROIList == null)
                    myROIList = new RoiList(SelectionTimeWindowMs/ScanPeriodMs, SelectionTimePerc);
                else
                {
                    myROIList.Clear();
                    ROI_Selected = RoiList.NO_ROI;
                    myROIList.UpdateParameters(SelectionTimeWindowMs / ScanPeriodMs, SelectionTimePerc);
                }

                Timeout = int.Parse(xml_settings.SelectSingleNode("Experiment/TrialTimeout").InnerText.ToString());

                bkgrnd = Color.FromName(xml_settings.SelectSingleNode("Experiment/Background").InnerText.ToString());
                myExpW.BackColor = bkgrnd;

                frgrnd = Color.FromName(xml_settings.SelectSingleNode("Experiment/Foreground").InnerText.ToString());

                bHighlightChoice = bool.Parse(xml_settings.SelectSingleNode("Experiment/HighlightChoice").InnerText.ToString());
                HighlightColor = Color.FromName(xml_settings.SelectSingleNode("Experiment/HighlightColor").InnerText.ToString());
                iHighlightSize = int.Parse(xml_settings.SelectSingleNode("Experiment/HighlightSizePx").InnerText.ToString());
                bHighlightSelection = bool.Parse(xml_settings.SelectSingleNode("Experiment/HighlightSelection").InnerText.ToString());
                HighlightSelectionColor = Color.FromName(xml_settings.SelectSingleNode("Experiment/HighlightSelectionColor").InnerText.ToString());
                iHighlightSelectionSize = int.Parse(xml_settings.SelectSingleNode("Experiment/HighlightSelectionSizePx").InnerText.ToString());
                HighlightSelectionTime = int.Parse(xml_settings.SelectSingleNode("Experiment/HighlightSelectionTime").InnerText.ToString());
              

                bConstantRois = bool.Parse(xml_settings.SelectSingleNode("Experiment/ConstantROIs").InnerText.ToString());
                bConstantROIImages = bool.Parse(xml_settings.SelectSingleNode("Experiment/ConstantROIImages").InnerText.ToString());


                
                sInstructionsHeader = xml_settings.SelectSingleNode("Experiment/InstructionsHeader").InnerText;
                sInstructions = xml_settings.SelectSingleNode("Experiment/InstructionsText").InnerText;


                InstructionsFontSize = int.Parse(xml_settings.SelectSingleNode("Experiment/InstructionsFontSize").InnerText);



                bUseInstructionsImages = bool.Parse(xml_settings.SelectSingleNode("Experiment/UseInstructionsImages").InnerText.ToString());

                // The image node list is read only when images are on, and ShowInitialInstructions
                // reads it only under the same flag.
                if (bUseInstructionsImages)
                {
                    InstructionsImages = xml_settings.SelectNodes("Experiment/InstructionsImages/Image");
                }

                bShowTrainingScore = bool.Parse(xml_settings.SelectSingleNode("Experiment/ShowTrainingScore").InnerText.ToString());

                // The three score labels are read only when the training score is shown, which is
                // the only place they are used.
                if (bShowTrainingScore)
                {
                    CorrectScoreString = xml_settings.SelectSingleNode("Experiment/CorrectScoreText").InnerText.ToString();
                    ErrorScoreString = xml_settings.SelectSingleNode("Experiment/ErrorScoreText").InnerText.ToString();
                    TimeoutScoreString = xml_settings.SelectSingleNode("Experiment/TimeoutScoreText").InnerText.ToString();
                }

                // The audio and image paths are later joined to file names by plain concatenation,
                // so they need trailing separators.
                sAudioPath = xml_settings.SelectSingleNode("Experiment/AudioPath").InnerText;


                bUseAudioInstructions = bool.Parse(xml_settings.SelectSingleNode("Experiment/UseAudioInstructions").InnerText.ToString());
                if (bUseAudioInstructions)
                    AudioInstructionsFilename = xml_settings.SelectSingleNode("Experiment/AudioInstructionFilename").InnerText;

                bUseAudioCues = bool.Parse(xml_settings.SelectSingleNode("Experiment/UseAudioCues").InnerText.ToString());

                sImagePath = xml_settings.SelectSingleNode("Experiment/ImagePath").InnerText;

                bNextButton = bool.Parse(xml_settings.SelectSingleNode("Experiment/NextTrialButton").InnerText.ToString());

                SkipETCalibration = bool.Parse(xml_settings.SelectSingleNode("Experiment/SkipETCalibration").InnerText);

                // Alphabet-type experiments read only font and layout values here: no ROIs or
                // trial lists, and the trial index is not reset. The other branch reads the shared
                // region layout, reads the trial lists except for CardGambling, and restarts at
                // trial 0.
                if (ExperimentType == _ExperimentType.AAC_VirtualKeyboard)
                {
                    
                    bAlphabetTypeROIs = true;

                    AlphabetFont = new Font(xml_settings.SelectSingleNode("Experiment/Alphabet/FontName").InnerText.ToString(), int.Parse(xml_settings.SelectSingleNode("Experiment/Alphabet/FontSize").InnerText.ToString()));

                    
                    BorderSize = int.Parse(xml_settings.SelectSingleNode("Experiment/Alphabet/BorderSize").InnerText.ToString());
                    WritingBarHeight = int.Parse(xml_settings.SelectSingleNode("Experiment/Alphabet/WritingBarHeight").InnerText.ToString());
                    
                }
                else
                {
                    bAlphabetTypeROIs = false;
                    ROIs = xml_settings.SelectNodes("Experiment/ROIs/ROI");

                    if (ExperimentType != _ExperimentType.CardGambling)
                    {
                        Trials = xml_settings.SelectNodes("Experiment/Trials/Trial");
                        TrainingTrials = xml_settings.SelectNodes("Experiment/Training/Trial");
                    }

                    ActualTrialNumber = 0;
                }

                CustomXMLLoad(xml_settings);

                // A sSubjectID that has not been set joins as empty text. With the name Search and
                // subject S01 the result starts "Search-S01-", followed by the logger prefix.
                FileNameResults = ExperimentName + "-" + sSubjectID + "-" + myLog.Prefix;

            }
            catch (Exception e)
            {
                myLog.Log("LoadXML error : " + e.Message + " " + e.Source.ToString());

                MessageBox.Show("LoadXML error : " + e.Message + " " + e.Source.ToString());
            }
        }

        /// <summary>
        /// Ends a run early. It clears the screen, stops tracker recording without saving its file,
        /// saves the CSV except for SmoothPursuit, stops both timers, removes their handlers and
        /// tells the control window. Refresh is called directly, so this must run on the main
        /// form's thread.
        /// </summary>
        public void StopExperiment()
        {
            
            ClearCanvas();
            myExpW.Refresh();

            exp_status = ExperimentStatus.SaveResults;

            
            if (ExpInputMode == InputMode.Eyetracker) ET.StopRecording(false, "");

            if (ExperimentType != _ExperimentType.SmoothPursuit) SaveCSVFile(sDataPath + "\\" + FileNameResults);

            exp_status = ExperimentStatus.Ending;

            TimeoutTimer.Stop();
            StopPeriodicTimer();

            // Removing the handlers lets the next StartExperiment and StartPeriodicTimer add them
            // without doubling.
            TimeoutTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.TimeoutTimer_Elapsed);
            CoordUpdateTimer.Stop();
            CoordUpdateTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.UpdateCoordTimerElapsedEvent);
            myLog.Log("Timer Stopped");

            if (!bStandAlone) myTCW.ExperimentStopped();
            
        }
        
        /// <summary>
        /// Normal end after the last trial. It may run on the timeout timer's thread, so window
        /// work goes through Invoke. Tracker recording stops and its data is saved next to the CSV
        /// with the .edf extension, and the speller is told to stop. Then the control window is
        /// told, or the standalone form ends the experiment.
        /// </summary>
        public void EndOfTest()
        {

            myExpW.HighlightEnabled = false;

            ClearCanvas();
            if (!bStandAlone) myExpW.Invoke(new EventHandler(delegate { myTCW.updateTrialFigures(TrialScore, NumOfTimeout); }));

            myExpW.Invoke(new EventHandler(delegate { myExpW.Refresh(); }));


            exp_status = ExperimentStatus.SaveResults;


            if (ExpInputMode == InputMode.Eyetracker)  ET.StopRecording(true, sDataPath + "\\" + FileNameResults + ".edf");

            if (ExperimentType != _ExperimentType.SmoothPursuit) SaveCSVFile(sDataPath + "\\" + FileNameResults);

            exp_status = ExperimentStatus.Ending;

            // Only the handler is removed here; stopping the timeout timer is left to the caller,
            // as TimeoutTimer_Elapsed does before calling this.
            TimeoutTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.TimeoutTimer_Elapsed);

            if (ExpInputMode == InputMode.P300Speller)
            {
                SendUDPString(sEnd);
                myExpW.ClearScreen();
            }
            else
            {
                CoordUpdateTimer.Stop();
                CoordUpdateTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.UpdateCoordTimerElapsedEvent);
                myLog.Log("Timer Stopped");

            }

            if (!bStandAlone)
                myTCW.Invoke(new EventHandler(delegate { myTCW.ExperimentCompleted(); }));

            if (bStandAlone)
            {
                myExpW.Invoke(new EventHandler(delegate { myExpW.EndOfExperiment(); }));
            }
        }





        /// <summary>
        /// SaveCSVFile appends "\\" and FileNameResults to this path.
        /// </summary>
        public void SetDataPath(string _newpath)
        { 
            sDataPath = _newpath;
        }
        public void SetSubjectID(string _new_ID)
        {
            sSubjectID = _new_ID;
        }


        /// <summary>
        /// Writes nothing when there are no results. Otherwise it overwrites filename plus ".csv",
        /// or results.csv in the working folder when filename is empty. Times are whole
        /// milliseconds padded to six digits, so 12345.6 ms gives "012346". The value column is
        /// rounded half to even, so 7.6 gives "008" and 2.5 gives "002".
        /// </summary>
        public void SaveCSVFile(string filename)
        {
            TextWriter st = null;
            int sq = 0;
            int iq = 0;
            try
            {
                if (myResultList.Count > 0)
                {

                    if (filename == "")
                        st = new StreamWriter("results.csv");
                    else
                        st = new StreamWriter(filename + ".csv");


                    if (ExpInputMode == InputMode.P300Speller)
                        st.WriteLine("Time (ms); Reasoning Time (ms); Selection Time (ms); Choice; Value; BCI Choice; Note");   
                    else
                        st.WriteLine("Time (ms); Selection Time (ms); Choice; Value; Note");

                    
                    int del = 0;

                    foreach (ResultListElement rle in myResultList)
                    {
                        // Result i is paired with trial start i, and each entry must have a start
                        // time at the same index; otherwise indexing throws and the catch below
                        // ends the file early. In speller mode the Space-press and selection lists
                        // are also read in step, one entry per row.
                        TimeSpan _debtrial = TrialStartTimeList[iq] - ExperimentStartTime;
                        TimeSpan _delchoice = rle.dt - TrialStartTimeList[iq];

                        string _s_debtrial = _debtrial.TotalMilliseconds.ToString("000000");
                        string _s_delchoice = _delchoice.TotalMilliseconds.ToString("000000");

                        string _s_reasoningtime;

                        string _s_val = Math.Round(rle.d_value, 0).ToString("000");


                        if (ExpInputMode == InputMode.P300Speller)
                        {
                            TimeSpan _reasoningtime = (SpaceKeyPressTimeList[sq++] - TrialStartTimeList[iq]);
                            _s_reasoningtime = _reasoningtime.TotalMilliseconds.ToString("000000");

                            st.WriteLine(_s_debtrial + "; " + _s_reasoningtime + ";" + _s_delchoice + "; " + rle.s_value + ";" + _s_val + "; " + BCISelectionList[del++] + "; " + rle.s_note);
                        }
                        else
                        {
                            st.WriteLine(_s_debtrial + "; " + _s_delchoice + "; " + rle.s_value + ";" + _s_val + "; " + rle.s_note);
                        }


                        iq++;

                    }
                    st.Close();
                }
            }
            catch (Exception err)
            {
                // The rows written so far are kept.
                if (st != null) st.Close();
                MessageBox.Show("Save CSV file error: " + err.Message);
            }
        }

        /// <summary>
        /// Geometry, active flag, item and ID come from the shared ROIs list; only the value comes
        /// from the current trial's ROI at the same position i, so each trial needs at least as
        /// many ROI nodes. A coordinate with a percent sign is a centre in percent ("25%", w 200 on
        /// 1920 gives 380); a bare one is a centre in pixels ("500" gives 400). An empty value
        /// counts as 0.
        /// </summary>
        public virtual void UpdateConstantROIList()
        {
            try
            {
                if (bTrainingMode)
                    ActROIs = TrainingTrials.Item(ActualTrialNumber).SelectNodes("ROIs/ROI");
                else
                    ActROIs = Trials.Item(ActualTrialNumber).SelectNodes("ROIs/ROI");

                int x0; int y0; int w; int h; bool active; string value; string image; string ABtype;
                string sx, sy;
                int _x, _y;

                lock (myROIList)
                {
                    myROIList.myRoiList.Clear();
                }


                for (int i = 0; i < ROIs.Count; i++)
                {
                    w = int.Parse(ROIs.Item(i).SelectSingleNode("w").InnerText.ToString());
                    h = int.Parse(ROIs.Item(i).SelectSingleNode("h").InnerText.ToString());


                    sx = ROIs.Item(i).SelectSingleNode("x").InnerText.ToString();
                    sy = ROIs.Item(i).SelectSingleNode("y").InnerText.ToString();

                    if (sx.Contains(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol))
                    {
                        _x = int.Parse(sx.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                        x0 = (_x * ScreenWidth / 100) - (w / 2);
                    }
                    else
                        x0 = int.Parse(sx) - (w / 2);


                    if (sy.Contains(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol))
                    {
                        _y = int.Parse(sy.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                        y0 = (_y * ScreenHeight / 100) - (h / 2);
                    }
                    else
                        y0 = int.Parse(sy) - (h / 2);

                    active = bool.Parse(ROIs.Item(i).SelectSingleNode("active").InnerText.ToString());

                    ABtype = ROIs.Item(i).SelectSingleNode("item").InnerText.ToString();

                    if (ActROIs.Item(i).SelectSingleNode("value").InnerText.ToString() != "")
                    value = ActROIs.Item(i).SelectSingleNode("value").InnerText.ToString();
                    else
                    value = "0";


                    image = ROIs.Item(i).SelectSingleNode("ID").InnerText;

                    lock (myROIList)
                    {
                        myROIList.AddElement(x0, y0, w, h, active, image, ABtype, int.Parse(value));
                    }
                }

            }
            catch (Exception err)
            {
                MessageBox.Show("UpdateConstantROIList error: " + err.Message + " - " + err.StackTrace);

            }

        }

        /// <summary>
        /// All fields come from the current trial's own ROI nodes. x and y are always read as
        /// percent centres, with a bare number taken as a percent: y "50%" with h 100 on a 1080
        /// screen gives 540 - 50 = 490.
        /// </summary>
        public virtual void UpdateVariableROIList()
        {
            try
            {
                if (bTrainingMode)
                    ActROIs = TrainingTrials.Item(ActualTrialNumber).SelectNodes("ROIs/ROI");
                else
                    ActROIs = Trials.Item(ActualTrialNumber).SelectNodes("ROIs/ROI");

                int x0; int y0; int w; int h; bool active; string value; string image; string ABtype;
                string sx, sy;
                int _x, _y;

                lock (myROIList)
                {
                    myROIList.myRoiList.Clear();
                }


                for (int i = 0; i < ActROIs.Count; i++)
                {
                    w = int.Parse(ActROIs.Item(i).SelectSingleNode("w").InnerText.ToString());
                    h = int.Parse(ActROIs.Item(i).SelectSingleNode("h").InnerText.ToString());

                    sx = ActROIs.Item(i).SelectSingleNode("x").InnerText.ToString();
                    sy = ActROIs.Item(i).SelectSingleNode("y").InnerText.ToString();

                    _x = int.Parse(sx.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));
                    _y = int.Parse(sy.Replace(CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, ""));

                    x0 = (_x * ScreenWidth / 100) - (w / 2);
                    y0 = (_y * ScreenHeight / 100) - (h / 2);
                    

                    active = bool.Parse(ActROIs.Item(i).SelectSingleNode("active").InnerText.ToString());

                    ABtype = ActROIs.Item(i).SelectSingleNode("item").InnerText.ToString();

                    if (ActROIs.Item(i).SelectSingleNode("value").InnerText.ToString() != "")
                        value = ActROIs.Item(i).SelectSingleNode("value").InnerText.ToString();
                    else
                        value = "0";


                    image = ActROIs.Item(i).SelectSingleNode("ID").InnerText;

                    lock (myROIList)
                    {
                        myROIList.AddElement(x0, y0, w, h, active, image, ABtype, int.Parse(value));
                    }
                }

            }
            catch (Exception err)
            {
                MessageBox.Show("UpdateVariableROIList error: " + err.Message + " - " + err.StackTrace);

            }

        }

        /// <summary>
        /// Fills the canvas copy with the background colour and copies it to the display canvas
        /// while holding the lock.
        /// </summary>
        public void ClearCanvas()
        {
            try
            {
                myExpW.LockCanvasUserCopy();

                Graphics g = Graphics.FromImage(myExpW.CanvasUserCopy);

                g.Clear(bkgrnd);

                g.Dispose();

                myExpW.CopyCanvas();
                myExpW.UnlockCanvasUserCopy();

            }
            catch (Exception err)
            {
                MessageBox.Show("ClearCanvas error:" + err.Message + " - " + err.StackTrace);

            }
        }

        /// <summary>
        /// Clears the tracker's host screen, then draws one box per region from its corners and
        /// writes the item at the box centre: corners 100,200 and 300,400 put the text at 200,300.
        /// </summary>
        public void UpdateHostROI()
        {
            ET.SendCommand("clear_screen 7");
            
            for (int i = 0; i < myROIList.myRoiList.Count; i++)
            {
                int _x0 = myROIList.myRoiList[i].x0;
                int _y0 = myROIList.myRoiList[i].y0;
                int _x1 = myROIList.myRoiList[i].x1;
                int _y1 = myROIList.myRoiList[i].y1;

                int txtx = _x0 + (_x1 - _x0) / 2;
                int txty = _y0 + (_y1 - _y0) / 2;

                ET.SendCommand("draw_box " + _x0.ToString() + " " + _y0.ToString() + " " + _x1.ToString() + " " + _y1.ToString() + "  0");

                ET.SendCommand("draw_text " + txtx.ToString() + " " + txty.ToString() + " 0 " + myROIList.myRoiList[i].sItem);

            }

        }

        /// <summary>
        /// Tags the next recorded trial with its 0-based index. Saccade runs declare two extra
        /// variable labels.
        /// </summary>
        public virtual void ET_LabelTrial()
        {
            ET.SendCommand("record_status_message 'Trial ID=" + ActualTrialNumber.ToString() + "'");

            if (ExperimentType != _ExperimentType.Saccade)
                ET.SendMessage("TRIAL_VAR_LABELS SubjectID");
            else
                ET.SendMessage("TRIAL_VAR_LABELS SubjectID Type Delay");

            ET.SendMessage("TRIALID " + ActualTrialNumber.ToString());
        }

        /// <summary>
        /// Runs on the control window's thread. It refreshes the canvas copy from the display, then
        /// shows it in pictureBox1 while holding the copy's lock.
        /// </summary>
        public void PaintCanvasOnTCW()
        {
            try
            {
                myTCW.Invoke(new EventHandler(delegate 
                { 
                    myExpW.CopyBackCanvas();
                    myExpW.LockCanvasUserCopy();
                    myTCW.pictureBox1.Image = myExpW.CanvasUserCopy;
                    myExpW.UnlockCanvasUserCopy();
                    myTCW.Invalidate();
                }));

            }
            catch (Exception err)
            {
                MessageBox.Show("PaintCanvasOnTCW error: " + err.Message + " - " + err.Source.ToString());
            }
        }
        /// <summary>
        /// Draws the current digit centred in a box inset by a fifth with six tenths of each side:
        /// 1280 by 1024 gives 256, 204, 768, 614.
        /// </summary>
        public void PaintCountdown()
        {
            int x; int y; int w; int h;

            x = ScreenWidth/5;
            y = ScreenHeight / 5;

            w = ScreenWidth*6/10;
            h = ScreenHeight*6/10; ;


            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;

            myExpW.LockCanvasUserCopy();
            Graphics g = Graphics.FromImage(myExpW.CanvasUserCopy);

            g.Clear(bkgrnd);
            
            g.DrawString(sCountDown, new Font("Arial", 300), new SolidBrush(frgrnd), new Rectangle(x, y, w, h), sf);

            g.Dispose();

            myExpW.CopyCanvas();
            myExpW.UnlockCanvasUserCopy();

        }

        /// <summary>
        /// Called after the last training trial. Training mode is cleared before redrawing, so the
        /// instructions show without the "(Training)" tag. It stops the periodic timer and tracker
        /// recording, prompts for the main trials and resets the index to 0 only after the score
        /// has been drawn.
        /// </summary>
        public void FromTrainingToTrials()
        {
            bTrainingMode = false;
            StopPeriodicTimer();
            if (ExpInputMode == InputMode.Eyetracker)
            {
                ET.StopRecording(false, "");
            }

            if (bShowTrainingScore)
            {
                ShowTrainingScore();
                myExpW.Invoke(new EventHandler(delegate { myExpW.Refresh(); }));
            }
            else
            {
                ShowInitialInstructions();
                myExpW.Invoke(new EventHandler(delegate { myExpW.Refresh(); }));
            }


            if (!bStandAlone)
                PaintCanvasOnTCW();

            if (!bStandAlone)
                myTCW.Invoke(new EventHandler(delegate { myTCW.PromptToStartTrials(bTrainingAvailable); }));

            ActualTrialNumber = 0;

        }

        /// <summary>
        /// The error count is ActualTrialNumber minus TrialScore, which includes timeouts. After 10
        /// training trials with score 6 and 2 timeouts it shows 6, 4 and 2. This works because
        /// FromTrainingToTrials calls it before resetting the index.
        /// </summary>
        public void ShowTrainingScore()
        {
            try
            {
                exp_status = ExperimentStatus.DisplayTrainingResults;

                myExpW.LockCanvasUserCopy();
                myExpW.HighlightEnabled = false;

                int x; int y; int w; int h;
                string text_to_display;

                Graphics g = Graphics.FromImage(myExpW.CanvasUserCopy);

                x = ScreenWidth / 10;
                y = ScreenHeight / 3;

                w = ScreenWidth * 8 / 10;
                h = ScreenHeight * 8 / 10;

                Font fnt;
                if (InstructionsFontSize > 0)
                    fnt = new Font("Arial", InstructionsFontSize);
                else
                    fnt = new Font("Arial", 22);

                Brush bsh = new SolidBrush(frgrnd);

                g.Clear(bkgrnd);

                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Center;

                text_to_display = CorrectScoreString + " = " + TrialScore.ToString() + Environment.NewLine;
                text_to_display += ErrorScoreString + " = " + (ActualTrialNumber - TrialScore).ToString() + Environment.NewLine;
                text_to_display += TimeoutScoreString + " = " + NumOfTimeout.ToString();

                g.DrawString(text_to_display, fnt, bsh, new Rectangle(x, y, w, h), sf);

                g.Dispose();


                myExpW.CopyCanvas();
                myExpW.UnlockCanvasUserCopy();

            }
            catch (Exception e)
            {
                myLog.Log("ShowTrainingScore error : " + e.Message + " " + e.Source);

                MessageBox.Show("ShowTrainingScore error : " + e.Message + " " + e.Source);
            }

        }

        /// <summary>
        /// Each digit from NumberToCount down to 1 is drawn and then held for ten sleeps of
        /// period_ms / 10, with DoEvents after each so the UI stays responsive. For 3 and 800 that
        /// is 80 ms ten times per digit. A period under 10 gives sleeps of 0.
        /// </summary>
        public void CountDown(int NumberToCount, int period_ms)
        {
            int nb_iters;
            int ms_per_iter;


            sCountDown = NumberToCount.ToString();

            exp_status = ExperimentStatus.CountDown;

            ms_per_iter = period_ms / 10;

            for (int i = NumberToCount; i > 0; i--)
            {
                sCountDown = i.ToString();
                PaintCountdown();
                myExpW.Invoke(new EventHandler(delegate { myExpW.Refresh(); }));
                if (bUseSounds) Beep(1000, 300);

                for (nb_iters = 0; nb_iters < 10; nb_iters++)
                {
                    Thread.Sleep(ms_per_iter);
                    Application.DoEvents();
                }

            }
        }

        /// <summary>
        /// Waits under 100 ms sleep plainly. From 100 to 999 ms the wait is split into 50 ms steps,
        /// and from 1000 ms on into 100 ms steps, pumping messages after each step. The total
        /// rounds up to a whole step: 120 gives 150 ms and 1050 gives 1100 ms. A value of -1 sleeps
        /// without end.
        /// </summary>
        public void AwakeWait(int num_ms)
        { 
            if (num_ms >= 100)
            {
                int cur_ms;


                if (num_ms < 1000)
                {
                    for (cur_ms = 0; cur_ms < num_ms; cur_ms += 50)
                    {
                        Thread.Sleep(50);
                        Application.DoEvents();
                    }
                }
                else
                {
                    for (cur_ms = 0; cur_ms < num_ms; cur_ms += 100)
                    {
                        Thread.Sleep(100);
                        Application.DoEvents();
                    }
                }
            }
            else
                Thread.Sleep(num_ms);
        }
        //*********************************************************
        //********** Variables **********************************

        public bool bStandAlone = false;
        public bool ExperimentStopped = false;

        /// <summary>
        /// Defaults only; both constructors replace them with the chosen screen's working area.
        /// </summary>
        public int ScreenWidth = 1024;
        public int ScreenHeight = 768;

        public int TriggerSide = 0;

        public Bitmap WorkingCanvas;
        public EyeTracker ET;

        public string sTrialOutcome;

        /// <summary>
        /// Stops a trial from running SelectionHandler twice; set on the first region hit in
        /// UpdateCoordTimerElapsedEvent.
        /// </summary>
        public Boolean bROISelected = false;
        public int iTrialValue;


        public Boolean bUseSounds = false;
        public Boolean bDoCountdown = false;
        public int iColorCounter = 0;

        public int last_x = -1000;

        public System.Timers.Timer DelayedStimulusTimer;

        
        /// <summary>
        /// These two flags select the OnKeyDown mode: Space to resume the speller, or arrows and
        /// Return to confirm a selection.
        /// </summary>
        public Boolean bWaitForSpaceKey = false;
        public Boolean bWaitForSelectionVerify = false;

        public string sDataPath;
        public string FileNameResults;
        

        public string sSubjectID;

        //********************** parsed xml variables
        public Boolean bUseInstructionsImages=false;
        public Boolean bShowTrainingScore=false;

        public Boolean bTrainingAvailable = false;
        public Boolean bTrainingMode = false;

        public Boolean bUseAudioCues = false;
        public Boolean bUseAudioInstructions = false;


        public TestControlWindow myTCW;
        public ExperimentMainForm myExpW;
        public TransparentLayer myTranspLayer;

        public System.Collections.Generic.List<ResultListElement> myResultList;

        public ExperimentStatus exp_status = ExperimentStatus.Init;

        /// <summary>
        /// Parsed from text in the standalone constructor, or set through SetInputMode.
        /// </summary>
        public InputMode ExpInputMode;

        public string ExperimentName;

        public string sExperimentType;

        public _ExperimentType ExperimentType;
        public DateTime ExperimentStartTime;

        public string sCountDown;

        /// <summary>
        /// ScanPeriodMs is the timer interval and the divisor for the selection window; Timeout is
        /// in seconds and is multiplied by 1000 for TimeoutTimer.
        /// </summary>
        public int ScanPeriodMs;
        public int SelectionTimeWindowMs;
        public int SelectionTimePerc;
        public int Timeout;

        public Color bkgrnd;

        public Color frgrnd;

        public Color HighlightColor;
        public Color HighlightSelectionColor;

        public Boolean bHighlightChoice;
        public Boolean bHighlightSelection;        
        
        public int HighlightSelectionTime;
        
        public Boolean bConstantRois;
        public Boolean bConstantROIImages;

        public Boolean bNextButton;


        public Boolean bAlphabetTypeROIs = false;

        public int BorderSize;
        public int WritingBarHeight;

        public int CumSumTiming;
        public int NumOfTimeout;

        public int TrialScore;

        public int delta_x=0;

        //Instructions
        public String sInstructions;
        public String sInstructionsHeader;

        public int InstructionsFontSize;

        XmlNodeList InstructionsImages;

        public String CorrectScoreString;
        public String ErrorScoreString;
        public String TimeoutScoreString;

        protected string sAudioPath;
        protected string AudioInstructionsFilename;

        public string sImagePath;

        public Point ActualGazePoint = new Point();

        public int UpdateTime;

        public int TargetSize;
        public string TargetShape;
        public string TargetImage;

        public int iHighlightSize;
        public int iHighlightSelectionSize;
        
        public Font AlphabetFont;

        public XmlNodeList ROIs;
        public XmlNodeList Trials;
        public XmlNodeList TrainingTrials;

        public XmlNodeList ActROIs; //can be training or not.

        public RoiList myROIList;


        public Logger myLog;


        public System.Media.SoundPlayer SPTimeout;
        public System.Media.SoundPlayer SPSelection;

        public System.Media.SoundPlayer SPGambleWin;
        public System.Media.SoundPlayer SPGambleLose;

        /// <summary>
        /// One player serves both the spoken instructions and the per-trial cues, each setting
        /// SoundLocation before playing.
        /// </summary>
        protected System.Media.SoundPlayer SpeechPlayer = new System.Media.SoundPlayer();

        public Boolean bHighlighted = false;



        /// <summary>
        /// 0-based index into Trials or TrainingTrials, depending on bTrainingMode.
        /// </summary>
        public int ActualTrialNumber = 0;

        /// <summary>
        /// Both timers keep AutoReset on, so they repeat until stopped; their handlers are added
        /// and removed as shown above.
        /// </summary>
        public System.Timers.Timer CoordUpdateTimer = new System.Timers.Timer();
        public System.Timers.Timer TimeoutTimer = new System.Timers.Timer();
        
        public Boolean bEyelinkConnected = false;
        /// <summary>
        /// Passed to ConnectEyelink when the tracker connection opens.
        /// </summary>
        public string EDFFilename = "dralaro-2.edf";
        public Boolean SkipETCalibration = false;

        public Boolean bTimeoutElapsed = false;

        public Boolean EndOfTrials = false;

        /// <summary>
        /// Holds the selected region index, or NO_ROI when none is selected.
        /// </summary>
        public int ROI_Selected = RoiList.NO_ROI;

        ////////////
        ///
        ///
        ///         StandAlone Variables Declarations
        /// 
        /// 
        //////////

        public List<System.DateTime> TrialStartTimeList;


        //P300

        //One UDPclient, two UDPListener
        private byte[] databuffer = new byte[1024];
        /// <summary>
        /// Created in StartUDPListening; SendUDPString uses it for every pause, resume and end
        /// message.
        /// </summary>
        private UdpClient UDPClientToConnIn;

        /// <summary>
        /// The first socket carries start-up and resume messages; the second carries selections.
        /// Both are bound in StartUDPListening.
        /// </summary>
        private Socket SkFromConnOut = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp), SkFromDestAddr = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
         
        public List<DateTime> SpaceKeyPressTimeList;
        public List<string> BCISelectionList;
        /// <summary>
        /// Marks that the session has not started; OnReceiveFromConnectorOutput clears it on the
        /// first datagram.
        /// </summary>
        private bool bWaitingForFirstData=true;

        /// <summary>
        /// Sent as-is, trailing newline included: PauseOn holds the speller during verification and
        /// PauseOff resumes it.
        /// </summary>
        public string PauseOn = "PauseApplication 1\n";
        public string PauseOff = "PauseApplication 0\n";

        public string sSpellerMenu = "SpellerMenu ";
        public string sGoto = "<GOTO ";

        /// <summary>
        /// Sent by EndOfTest in speller mode to stop the speller.
        /// </summary>
        public string sEnd = "Running 0\n";


        /// <summary>
        /// Inclusive bounds for the Left and Right wrap in OnKeyDown; both are 0 unless assigned.
        /// </summary>
        public int min_ROI_ID;
        public int max_ROI_ID;
    }

    
}
