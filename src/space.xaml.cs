/*
 * Animated starfield background. On each size change it stores the control's size in Globals, and
 * the first time it builds a StarField on panelStarfield and starts a 50 ms timer that advances
 * the stars. Unloading stops the timer, clears the stars and resets the init flag, so the next
 * size change starts the starfield again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace IxtaVel
{
	public partial class Space : UserControl
	{
		DateTime _lastUpdate = DateTime.Now;
		DispatcherTimer _timer;
		StarField _starField;
		public Space()
		{
			InitializeComponent();
			Unloaded += new RoutedEventHandler(Space_Unloaded);
		}

		void Space_Unloaded(object sender, RoutedEventArgs e)
		{
			if (_timer != null)
			{
				_timer.Stop();
				_timer = null;
				_starField.ClearStars();
				_starField = null;
				_initializedAfterScreenSizeChanged = false;
			}
		}

		private void InitIfNeededAfterScreenSizeIsKnown()
		{
			// Each Space starts its starfield once, and again after an Unloaded has stopped it.
			if (_initializedAfterScreenSizeChanged)
				return;
			_initializedAfterScreenSizeChanged = true;

			_starField = new StarField(panelStarfield);
			_lastUpdate = DateTime.Now;

			_timer = new DispatcherTimer();
			_timer.Interval = new TimeSpan(0, 0, 0, 0, 50);
			_timer.Start();
			_timer.Tick += new EventHandler(timer_Tick);
		}

		void timer_Tick(object sender, EventArgs e)
		{
			if (_starField != null)
				_starField.UpdateStars(50);
		}

		bool _initializedAfterScreenSizeChanged = false;

		private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The size is stored before initialization, so Globals already holds it when the
			// StarField is built.
			Globals.ScreenWidth = LayoutRoot.ActualWidth;
			Globals.ScreenHeight = LayoutRoot.ActualHeight;
			InitIfNeededAfterScreenSizeIsKnown();
		}
	}
}
