/*
 * Holds one star's position, depth, brightness, precomputed speed and Ellipse shape as public
 * fields, with no behavior.
 */
using System.Windows;
using System.Windows.Shapes;

namespace IxtaVel
{
    public class Star
    {
        #region Public Fields

        public double Brightness;
        public Ellipse It;
        public double X;
        public double Y;
        public double Z;
        public double PrecomputedSpeed;

        #endregion Public Fields

        public Star()
        {
        }
    }
}
