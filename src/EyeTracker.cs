/*
 * Wraps the EyeLink COM library: it opens the link and sends coordinates and trial messages to the
 * tracker. It also runs calibration and drift correction, starts and stops recording, returns the
 * newest gaze sample and copies the recorded data file back. The tracker object, utility object
 * and chosen eye are static, so all instances share one link. UpdateGaze yields coordinates only
 * after CalibrateEyelink or StartRecording has chosen the eye. StopRecording can copy the data
 * file only after ConnectEyelink or SuperInitialize has opened it and stored its name.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;

namespace dralaRo
{
    public class EyeTracker
    {
        //Variabili Eyelink
        public static SREYELINKLib.EL_EYE eye;                        // tracked eye
        /// <summary>
        /// Tracker clock value taken when recording starts.
        /// </summary>
        public double st;                        // starting time
        public static SREYELINKLib.EyeLinkUtil elutil;        // util instance
        /// <summary>
        /// Static, so constructing another EyeTracker replaces the objects every other instance
        /// uses.
        /// </summary>
        public static SREYELINKLib.EyeLink el;                // el instance
        public Logger myLog;
        /// <summary>
        /// Name of the data file opened on the tracker; StopRecording copies this same file.
        /// </summary>
        private string myEDFFilename;

        //Costruttore
        public EyeTracker(Logger _Log)
        {
            myLog = _Log;
            try
            {
                // EL_EYE_NONE until calibration; UpdateGaze returns no coordinates until
                // CalibrateEyelink or StartRecording sets the eye.
                eye = SREYELINKLib.EL_EYE.EL_EYE_NONE;
                // If creation fails, the error is only shown, and el and elutil keep whatever they
                // held before, which is null on the first construction.
                elutil = new SREYELINKLib.EyeLinkUtilClass();
                el = new SREYELINKLib.EyeLinkClass();
            }
            catch (Exception err)
            {
                MessageBox.Show("EyeTracker error:" + err.Message + " " + err.Source.ToString());
            }
        }
        public void ClearScreen()
        {
            el.sendCommand("clear_screen 7");
        }
        public void SendCommand(string s)
        {
            el.sendCommand(s);
        }
        public void SendMessage(string s)
        {
            el.sendMessage(s);
        }
        /// <summary>
        /// Probes the link by opening it, recording for about 300 ms and stopping without saving.
        /// It then reads the connection state and closes the link again; any exception gives false.
        /// </summary>
        public bool TestEyelinkConnection()
        {
            bool result = false;

            try
            {
                myLog.Log("Open Eyelink Connection");
                el.open("100.1.1.1", 0);
                StartRecording();
                Thread.Sleep(300);
                StopRecording(false, "test.edf");
                Thread.Sleep(200);
                // Read before close so the result reflects the live link.
                result = el.isConnected();
                el.close();
                return result;
            }
            catch (Exception err)
            {
                myLog.Log("TestEyelinkConnection error:" + err.Message + " " + err.Source.ToString());
                return false;
            }

        }
        /// <summary>
        /// Opens the link without configuring it. It returns the connection state, or false after
        /// logging an exception.
        /// </summary>
        public bool ET_OpenEyelinkConnection()
        {
            try
            {
                myLog.Log("Open Eyelink Connection");
                el.open("100.1.1.1", 0);
                return el.isConnected();
            }
            catch (Exception err)
            {
                myLog.Log("OpenLinkConnection error:" + err.Message + " " + err.Source.ToString());
                return false;
            }
        }
        public bool IsConnected()
        {
            return el.isConnected();
        }
        public void Close()
        {
            el.close();
        }
        /// <summary>
        /// Opens, calibrates and drift-corrects in one go. Unlike ConnectEyelink it ignores
        /// EDFFilename (the data file is twt01.edf) and has no exception handling, so a link
        /// failure propagates to the caller.
        /// </summary>
        public void SuperInitialize(Form myWindowForm, string EDFFilename, int ScreenWidth, int ScreenHeight, bool IsSaccade, int ActualTrialNumber)
        {

            myLog.Log("trying el.open");
            el.open("100.1.1.1", 0);

            myLog.Log("trying openDataFile");
            // Sets myEDFFilename to the file opened on the tracker, so StopRecording later copies
            // the same file.
            el.openDataFile("twt01.edf");
            myEDFFilename = "twt01.edf";

            myLog.Log("trying el.sendCommand(''link_sample_data  = LEFT,RIGHT,GAZE'');");
            el.sendCommand("link_sample_data  = LEFT,RIGHT,GAZE");

            myLog.Log("trying el.sendCommand - screen_pixel_coord= 0,0," + (ScreenWidth - 1).ToString() + "," + (ScreenHeight - 1).ToString());
            el.sendCommand("screen_pixel_coords = 0 0 " + (ScreenWidth - 1).ToString() + "," + (ScreenHeight - 1).ToString());

            el.sendMessage("DISPLAY_COORDS 0 0 " + (ScreenWidth - 1).ToString() + "," + (ScreenHeight - 1).ToString());

            el.sendCommand("record_status_message '" + ActualTrialNumber + "'");
            el.sendMessage("TRIALID " + ActualTrialNumber);

            Thread.Sleep(100);

            myLog.Log("trying el.sendMessage (twt01)");
            el.sendMessage("twt01");

            Thread.Sleep(100);

            myLog.Log("trying SREYELINKLib.ELGDICal cal = elutil.getGDICal();");
            SREYELINKLib.ELGDICal cal = elutil.getGDICal();

            myLog.Log("trying cal.setCalibrationWindow(this.Handle.ToInt32());");
            // Calibration graphics are drawn into the given form's window.
            cal.setCalibrationWindow(myWindowForm.Handle.ToInt32());

            cal.setCalibrationTargetSize(4, 8);
            cal.setCalibrationColors(0x00FFFFFF, 0x00000000);

            cal.clearCalibrationDisplay();

            myLog.Log("cal.enableKeyCollection(true);");
            // Key collection is switched on only around doTrackerSetup and doDriftCorrect, and off
            // again after each of them.
            cal.enableKeyCollection(true);

            Console.WriteLine("SuperInitialize - stiamo per entrare nel doTrackerSetup()");
            myLog.Log("el.doTrackerSetup();");
            el.doTrackerSetup();
            Console.WriteLine("SuperInitialize - usciti dal doTrackerSetup()");

            myLog.Log("cal.enableKeyCollection(false);");
            cal.enableKeyCollection(false);

            myLog.Log("cal.enableKeyCollection(true);");
            cal.enableKeyCollection(true);

            myLog.Log("el.doDriftCorrect(" + ((short)(ScreenWidth / 2)).ToString() + "," + ((short)(ScreenHeight / 2)).ToString() + ", true, true)");
            // The drift-correction target sits at screen centre; 1920×1080 gives (960, 540). The
            // cast to short limits each coordinate to 32767.
            el.doDriftCorrect((short)(ScreenWidth / 2), (short)(ScreenHeight / 2), true, true);

            myLog.Log("cal.enableKeyCollection(false);");
            cal.enableKeyCollection(false);

            el.sendCommand("clear_screen 7");
        }
        /// <summary>
        /// Opens the link only if it is closed, opens the named data file and sends coordinates and
        /// trial labels. It returns true only if every call succeeded; otherwise it logs, shows the
        /// error and returns false.
        /// </summary>
        public bool ConnectEyelink(string EDFFilename, int ScreenWidth, int ScreenHeight, bool IsSaccade, int ActualTrialNumber)
        {
            bool result = false;
            try
            {
                if (!el.isConnected())
                {
                    myLog.Log("trying el.open");
                    el.open("100.1.1.1", 0);
                }

                myLog.Log("trying openDataFile :" + EDFFilename);
                el.openDataFile(EDFFilename);
                myEDFFilename = EDFFilename;

                myLog.Log("trying el.sendCommand(''link_sample_data  = LEFT,RIGHT,GAZE'');");
                el.sendCommand("link_sample_data  = LEFT,RIGHT,GAZE");

                myLog.Log("trying el.sendCommand - screen_pixel_coord= 0,0," + (ScreenWidth - 1).ToString() + "," + (ScreenHeight - 1).ToString());

                // The pixel range runs from 0 to size minus 1, so 1920×1080 sends
                // "screen_pixel_coords = 0 0 1919 1079".
                el.sendCommand("screen_pixel_coords = 0 0 " + (ScreenWidth - 1).ToString() + " " + (ScreenHeight - 1).ToString());
                el.sendMessage("DISPLAY_COORDS 0 0 " + (ScreenWidth - 1).ToString() + " " + (ScreenHeight - 1).ToString());
                el.sendCommand("record_status_message 'Trial ID=" + ActualTrialNumber.ToString() + "'");
                // Saccade runs declare three trial variable labels; other runs declare one.
                if (IsSaccade) el.sendMessage("TRIAL_VAR_LABELS SubjectID Type Delay"); else el.sendMessage("TRIAL_VAR_LABELS SubjectID");
                el.sendMessage("TRIALID " + ActualTrialNumber.ToString());
                el.sendMessage("!V TRIAL_VAR " + ActualTrialNumber.ToString());
                result = true;
            }
            catch (Exception err)
            {
                myLog.Log("ConnectToEyelink error: " + err.Message.ToString() + "\r\n" + err.StackTrace);
                MessageBox.Show("ConnectToEyelink error: " + err.Message.ToString() + "\r\n" + err.StackTrace);
                result = false;
            }

            return result;
        }
        /// <summary>
        /// Runs tracker setup and drift correction in the window given by FormHandle, using the
        /// given colours, and then reads which eye is available. Errors are logged and shown, not
        /// rethrown, so eye may keep its earlier value.
        /// </summary>
        public void CalibrateEyelink(int FormHandle, Color bkgrnd, Color frgrnd, int ScreenWidth, int ScreenHeight)
        {

            try
            {
                Thread.Sleep(100);

                myLog.Log("trying SREYELINKLib.ELGDICal cal = elutil.getGDICal();");
                SREYELINKLib.ELGDICal cal = elutil.getGDICal();

                myLog.Log("trying cal.setCalibrationWindow(this.Handle.ToInt32());");
                cal.setCalibrationWindow(FormHandle);

                cal.setCalibrationTargetSize(4, 8);

                uint bk = ColorToIntRGB(bkgrnd);
                uint tr = ColorToIntRGB(frgrnd);
                // frgrnd becomes the target colour and bkgrnd the background, in that argument
                // order.
                cal.setCalibrationColors(tr, bk);

                cal.clearCalibrationDisplay();

                myLog.Log("cal.enableKeyCollection(true);");
                cal.enableKeyCollection(true);

                myLog.Log("el.doTrackerSetup();");
                el.doTrackerSetup();

                myLog.Log("cal.enableKeyCollection(false);");
                cal.enableKeyCollection(false);

                myLog.Log("cal.enableKeyCollection(true);");
                cal.enableKeyCollection(true);

                myLog.Log("el.doDriftCorrect(" + ((short)(ScreenWidth / 2)).ToString() + "," + ((short)(ScreenHeight / 2)).ToString() + ", true, true)");
                el.doDriftCorrect((short)(ScreenWidth / 2), (short)(ScreenHeight / 2), true, true);

                myLog.Log("cal.enableKeyCollection(false);");
                cal.enableKeyCollection(false);

                el.sendCommand("clear_screen 7");

                // Sets the eye that UpdateGaze reads; until this or StartRecording runs, eye stays
                // EL_EYE_NONE and UpdateGaze returns false.
                eye = (SREYELINKLib.EL_EYE)el.eyeAvailable();

                Thread.Sleep(100);


            }
            catch (Exception err)
            {
                myLog.Log("CalibrateEyelink Error: " + err.Message.ToString() + "\r\n" + err.StackTrace);
                MessageBox.Show("CalibrateEyelink Error: " + err.Message.ToString());
            }
        }
        /// <summary>
        /// Leaves act_x/act_y untouched and returns false when there is no sample or no eye
        /// selected. For binocular data the right eye is used.
        /// </summary>
        public bool UpdateGaze(ref int act_x, ref int act_y)
        {
            // Get new value
            SREYELINKLib.Sample newestsample = el.getNewestSample();
            if (newestsample != null)
            {
                if (eye == SREYELINKLib.EL_EYE.EL_LEFT)
                {
                    // Gaze values are floating point, and the casts to int drop the fraction.
                    act_x = (int)newestsample.get_gx(SREYELINKLib.EL_EYE.EL_LEFT);
                    act_y = (int)newestsample.get_gy(SREYELINKLib.EL_EYE.EL_LEFT);
                }
                else
                {
                    if ((eye == SREYELINKLib.EL_EYE.EL_RIGHT) || (eye == SREYELINKLib.EL_EYE.EL_BINOCULAR))
                    {
                        act_x = (int)newestsample.get_gx(SREYELINKLib.EL_EYE.EL_RIGHT);
                        act_y = (int)newestsample.get_gy(SREYELINKLib.EL_EYE.EL_RIGHT);
                    }
                }
            }
            return newestsample != null && eye != SREYELINKLib.EL_EYE.EL_EYE_NONE;
        }
        /// <summary>
        /// Opens the link, clears the tracker's screen with iColorCounter and draws a 3×3 grid of
        /// 100-pixel boxes on it. Each box uses colour index j*3+i, from 0 to 8.
        /// </summary>
        public void TestEyelinkCalibration(int ScreenWidth, int ScreenHeight, int iColorCounter)
        {
            try
            {
                myLog.Log("trying el.open");
                el.open("100.1.1.1", 0);

                myLog.Log("trying el.sendCommand - screen_pixel_coord= 0,0," + ScreenWidth + "," + ScreenHeight);
                el.sendCommand("screen_pixel_coords = 0 0 " + (ScreenWidth - 1).ToString() + " " + (ScreenHeight - 1).ToString());
                el.sendMessage("DISPLAY_COORDS 0 0 " + (ScreenWidth - 1).ToString() + " " + (ScreenHeight - 1).ToString());
                el.sendCommand("record_status_message 'Test Calibration'");

                el.sendCommand("clear_screen " + iColorCounter.ToString());
                if (++iColorCounter > 15) iColorCounter = 0;

                int siz = 100;
                int marg = 30;
                // Step between box origins: on a 1920-wide screen, (1920 - 300 - 60) / 3 = 520, so
                // boxes start at x 30, 550 and 1070 and end 100 pixels later.
                int step = (ScreenWidth - 3 * siz - 2 * marg) / 3;
                int stepy = (ScreenHeight - 3 * siz - 2 * marg) / 3;

                for (int j = 0; j < 3; j++)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        int x = i * step + marg;
                        int y = j * stepy + marg;
                        int ex = x + siz;
                        int ey = y + siz;
                        int col = j * 3 + i;

                        string cmd = "draw_filled_box " + x.ToString() + " " + y.ToString() + " " + ex.ToString() + " " + ey.ToString() + " " + col.ToString() + "";
                        el.sendCommand(cmd);
                    }
                }
            }
            catch (Exception err)
            {
                myLog.Log("TestEyelinkCalibration error: " + err.Message.ToString() + "\r\n" + err.StackTrace);
                MessageBox.Show("TestEyelinkCalibration error: " + err.Message.ToString() + "\r\n" + err.StackTrace);
            }
        }
        /// <summary>
        /// When the link is down this only logs, so st and eye keep their previous values.
        /// </summary>
        public void StartRecording()
        {
            if (el.isConnected())
            {
                myLog.Log("el.startRecording(true, true, true, true);");
                el.startRecording(true, true, true, true);

                myLog.Log("st = elutil.currentTime();");
                st = elutil.currentTime();

                // Chosen here too, since calibration can be skipped.
                eye = (SREYELINKLib.EL_EYE)el.eyeAvailable();
            }
            myLog.Log("Start Recording Trial Data");
        }
        /// <summary>
        /// Errors during the stop or the file copy are logged and shown, not rethrown; nothing is
        /// sent when the link is closed.
        /// </summary>
        public void StopRecording(bool bSaveFile, string Filename)
        {
            myLog.Log("Stop Recording Trial Data");
            if (el.isConnected())
            {
                try
                {
                    el.stopRecording();
                    // Copies the data file opened in ConnectEyelink or SuperInitialize to Filename
                    // on this machine; this needs one of them to have run first.
                    if (bSaveFile) el.receiveDataFile(myEDFFilename, Filename);
                }
                catch (Exception err)
                {
                    myLog.Log("StopRecording Error: " + err.Message.ToString() + "\r\n" + err.StackTrace);
                    MessageBox.Show("StopREcording Error: " + err.Message.ToString() + "\r\n" + err.StackTrace);
                }
            }
        }
        /// <summary>
        /// Closes only a connected link; close errors are only logged.
        /// </summary>
        public void CloseEyetrackerConnection()
        {
            try
            {
                if (el.isConnected()) el.close();
            }
            catch (Exception err)
            {
                myLog.Log("CloseConnection Error: " + err.Message + " " + (err.InnerException != null ? err.InnerException.ToString() : ""));
            }
        }
        /// <summary>
        /// Packs R, G and B into 0xRRGGBB and drops alpha; for example, R 255, G 128, B 0 gives
        /// 16744448 (0xFF8000).
        /// </summary>
        public uint ColorToIntRGB(Color c)
        {
            uint lresult = 0;

            lresult = (lresult + ((uint)c.R << 16));
            lresult = (lresult + ((uint)c.G << 8));
            lresult += c.B;
            return lresult;
        }

    }
}
