// Stand-in for Silverlight's System.Windows.Controls.UserControl: the manipulation events that the
// phone's touch input raises, with Raise methods for the host (a test, the example) to raise them.
// As the phone does, the control is the original source and the container where the host names none.
using System.Windows.Input;

namespace System.Windows.Controls
{
    public class UserControl : UIElement
    {
        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;
        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;
        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

        /// <summary>
        /// Handlers run only on this control and nothing bubbles to its parents, unlike
        /// Silverlight, where manipulation events are routed.
        /// </summary>
        public void RaiseManipulationStarted(ManipulationStartedEventArgs e)
        {
            e.OriginalSource = e.OriginalSource ?? this;
            e.ManipulationContainer = e.ManipulationContainer ?? this;
            ManipulationStarted?.Invoke(this, e);
        }

        public void RaiseManipulationDelta(ManipulationDeltaEventArgs e)
        {
            e.OriginalSource = e.OriginalSource ?? this;
            e.ManipulationContainer = e.ManipulationContainer ?? this;
            ManipulationDelta?.Invoke(this, e);
        }

        public void RaiseManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            e.OriginalSource = e.OriginalSource ?? this;
            e.ManipulationContainer = e.ManipulationContainer ?? this;
            ManipulationCompleted?.Invoke(this, e);
        }
    }
}
