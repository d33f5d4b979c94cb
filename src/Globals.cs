/*
 * Shared static screen size, 1280 by 1024 until Space records its real size, plus one shared
 * Random.
 */
using System;
using System.Windows.Controls;

namespace IxtaVel
{
    public class Globals
    {
        public static double ScreenWidth = 1280;
        public static double ScreenHeight = 1024;
        public static Random Random = new Random();
    }
}
