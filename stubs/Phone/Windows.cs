// Stand-in for Silverlight for Windows Phone's System.Windows types that the widget uses:
// Point, RoutedEventArgs, UIElement and Deployment.Current (the application's dispatcher).
using System.Windows.Threading;

namespace System.Windows
{
    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    public class UIElement
    {
    }

    public class Deployment
    {
        private static Deployment s_Current = new Deployment();

        public static Deployment Current { get { return s_Current; } }

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}
