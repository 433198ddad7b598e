// Stand-in for Silverlight's System.Windows.Input manipulation event arguments, as the phone's
// touch input fills them: translation and scale, velocities, inertia.
namespace System.Windows.Input
{
    public class ManipulationDelta
    {
        public Point Translation { get; set; }
        public Point Scale { get; set; }
    }

    public class ManipulationVelocities
    {
        public Point LinearVelocity { get; set; }
        public Point ExpansionVelocity { get; set; }
    }

    public class ManipulationStartedEventArgs : RoutedEventArgs
    {
        public UIElement ManipulationContainer { get; set; }
        public Point ManipulationOrigin { get; set; }
    }

    public class ManipulationDeltaEventArgs : RoutedEventArgs
    {
        public UIElement ManipulationContainer { get; set; }
        public Point ManipulationOrigin { get; set; }
        /// <summary>
        /// Public setters and default empty deltas let any caller fill these, unlike the phone,
        /// where these properties are read-only and come from touch input.
        /// </summary>
        public ManipulationDelta DeltaManipulation { get; set; } = new ManipulationDelta();
        public ManipulationDelta CumulativeManipulation { get; set; } = new ManipulationDelta();
        public ManipulationVelocities Velocities { get; set; } = new ManipulationVelocities();
        public bool IsInertial { get; set; }
    }

    public class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        public UIElement ManipulationContainer { get; set; }
        public Point ManipulationOrigin { get; set; }
        public ManipulationDelta TotalManipulation { get; set; } = new ManipulationDelta();
        public ManipulationVelocities FinalVelocities { get; set; } = new ManipulationVelocities();
        public bool IsInertial { get; set; }
    }
}
