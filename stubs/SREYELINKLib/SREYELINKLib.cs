// Stand-in for the SR Research EyeLink COM interop library (SREYELINKLib). The tracker is a
// device and is not rebuilt here: the link is only marked open, no address is contacted, the
// pointer position stands for the gaze (as in the tracker's mouse-simulation mode), messages go
// to an in-memory data record and receiveDataFile writes that record out as text.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SREYELINKLib
{
    public enum EL_EYE
    {
        EL_EYE_NONE = -1,
        EL_LEFT = 0,
        EL_RIGHT = 1,
        EL_BINOCULAR = 2
    }

    public class Sample
    {
        private float gx;
        private float gy;

        public Sample(float _gx, float _gy)
        {
            gx = _gx;
            gy = _gy;
        }

        /// <summary>
        /// The eye argument is ignored, so every eye gives the same pointer value, whereas the
        /// EyeLink library returns the gaze of the eye asked for.
        /// </summary>
        public float get_gx(EL_EYE _eye)
        {
            return gx;
        }

        public float get_gy(EL_EYE _eye)
        {
            return gy;
        }
    }

    public class EyeLink
    {
        private bool bConnected = false;
        private StringBuilder DataRecord = new StringBuilder();

        public void open(string address, int busy)
        {
            bConnected = true;
        }

        public void close()
        {
            bConnected = false;
        }

        public bool isConnected()
        {
            return bConnected;
        }

        public void openDataFile(string name)
        {
            DataRecord = new StringBuilder();
        }

        public void sendCommand(string command)
        {
        }

        public void sendMessage(string message)
        {
            DataRecord.AppendLine("MSG " + Environment.TickCount.ToString() + " " + message);
        }

        public void doTrackerSetup()
        {
        }

        public void doDriftCorrect(short x, short y, bool draw, bool allowSetup)
        {
        }

        /// <summary>
        /// This stub always reports the right eye, whereas the EyeLink tracker reports the eye or
        /// eyes it is actually tracking.
        /// </summary>
        public int eyeAvailable()
        {
            return (int)EL_EYE.EL_RIGHT;
        }

        public Sample getNewestSample()
        {
            if (!bConnected)
                return null;
            return new Sample(Cursor.Position.X, Cursor.Position.Y);
        }

        public void startRecording(bool fileSamples, bool fileEvents, bool linkSamples, bool linkEvents)
        {
        }

        public void stopRecording()
        {
        }

        public void receiveDataFile(string src, string dest)
        {
            File.WriteAllText(dest, DataRecord.ToString());
        }
    }

    public class EyeLinkClass : EyeLink
    {
    }

    public class ELGDICal
    {
        public void setCalibrationWindow(int handle)
        {
        }

        public void setCalibrationTargetSize(int outer, int inner)
        {
        }

        public void setCalibrationColors(uint target, uint background)
        {
        }

        public void clearCalibrationDisplay()
        {
        }

        public void enableKeyCollection(bool enable)
        {
        }
    }

    public class EyeLinkUtil
    {
        public ELGDICal getGDICal()
        {
            return new ELGDICal();
        }

        public double currentTime()
        {
            return Environment.TickCount;
        }
    }

    public class EyeLinkUtilClass : EyeLinkUtil
    {
    }
}
