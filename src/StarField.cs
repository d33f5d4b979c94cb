using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace IxtaVel
{
    /// <summary>
    /// The moving background of Space: small white stars on a canvas, each at a depth Z that sets
    /// its size, brightness and speed (near stars are bigger, brighter and faster). They drift
    /// to the left and come back at the right edge, within Globals.ScreenWidth/ScreenHeight.
    /// </summary>
    public class StarField
    {
        const int StarCount = 150;
        /// <summary>Pixels per second of the nearest stars.</summary>
        const double MaxSpeed = 60;

        readonly Canvas _canvas;
        readonly List<Star> _stars = new List<Star>();

        public StarField(Canvas canvas)
        {
            _canvas = canvas;
            for (int i = 0; i < StarCount; i++)
            {
                Star star = new Star();
                star.Z = 0.1 + 0.9 * Globals.Random.NextDouble();
                star.X = Globals.Random.NextDouble() * Globals.ScreenWidth;
                star.Y = Globals.Random.NextDouble() * Globals.ScreenHeight;
                star.Brightness = 0.3 + 0.7 * star.Z;
                star.PrecomputedSpeed = MaxSpeed * star.Z;

                double size = 1 + 2 * star.Z;
                star.It = new Ellipse();
                star.It.Width = size;
                star.It.Height = size;
                star.It.Fill = new SolidColorBrush(Colors.White);
                star.It.Opacity = star.Brightness;

                _stars.Add(star);
                _canvas.Children.Add(star.It);
                Place(star);
            }
        }

        /// <summary>
        /// Moves every star by its speed over the elapsed milliseconds.
        /// </summary>
        public void UpdateStars(double milliseconds)
        {
            foreach (Star star in _stars)
            {
                star.X -= star.PrecomputedSpeed * milliseconds / 1000;
                if (star.X < 0)
                {
                    // Back in at the right edge, on a new row.
                    star.X += Globals.ScreenWidth;
                    star.Y = Globals.Random.NextDouble() * Globals.ScreenHeight;
                }
                Place(star);
            }
        }

        /// <summary>
        /// Takes every star off the canvas.
        /// </summary>
        public void ClearStars()
        {
            foreach (Star star in _stars)
                _canvas.Children.Remove(star.It);
            _stars.Clear();
        }

        static void Place(Star star)
        {
            Canvas.SetLeft(star.It, star.X);
            Canvas.SetTop(star.It, star.Y);
        }
    }
}
