// Stands in for MVVM Light's GalaSoft.MvvmLight.Threading.DispatcherHelper (platform part, Silverlight build).
using System.Windows;
using System.Windows.Threading;

namespace GalaSoft.MvvmLight.Threading
{
    public static class DispatcherHelper
    {
        public static Dispatcher UIDispatcher { get; private set; }

        // Called once on the UI thread at start-up: remembers the UI thread's dispatcher.
        public static void Initialize()
        {
            if (UIDispatcher == null) UIDispatcher = Deployment.Current.Dispatcher;
        }
    }
}
