/*
 * Holds a rectangle, a pen width and a pen color to outline, plus flags that forms read when
 * painting.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;


namespace dralaRo 
{
    public class AreaToHighlight
    {
        public int x ;
        public int y ;
        public int w ;
        public int h ;
        public int pen_size ;
        public Color pen_color ;
        public bool toHighlight=false ;
        public bool PersistenceTimerStarted=false ;

    }


}
