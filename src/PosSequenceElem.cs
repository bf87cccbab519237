/*
 * Holds one timed position: a trial identifier, a tag, x and y coordinates, and a time in
 * milliseconds, all set by the constructor.
 */
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
namespace dralaRo
{
    public class PosSequenceElem
    {
        public string TrialID;
        public string tag;
        public int x, y;
        public int t_ms;

        public PosSequenceElem(string _id, string _tag, int _x, int _y, int _t)
        {
            TrialID = _id;
            tag = _tag;
            x = _x;
            y = _y;
            t_ms = _t;
        }
    }
}
