/*
 * Drives BRARIBEXGesture by raising manipulation started, delta and completed events on a bare
 * UserControl, and records in order which gesture events it fires. The constructor subscribes one
 * handler per event, and every handler appends to the same list, so each test asserts the exact
 * sequence that its Touch calls produced. The pinch test varies the cumulative scale and the
 * inertial flag, and the flick rows vary the final velocity. The swipe rows vary the end point
 * against a threshold and a bandwidth written straight into the gesture's fields.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRARIBEX.Events.Gesture;
using Xunit;

namespace StockWidget.Tests
{
    public class GestureTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so the page, the gesture and the
        /// event list all start empty in every test.
        /// </summary>
        private UserControl m_Page = new UserControl();
        private BRARIBEXGesture m_Gesture;
        private List<string> m_Events = new List<string>();

        public GestureTests()
        {
            m_Gesture = new BRARIBEXGesture(m_Page);
            m_Gesture.Pinch += (s, e) => m_Events.Add("Pinch");
            m_Gesture.RevPinch += (s, e) => m_Events.Add("RevPinch");
            m_Gesture.FlickUp += (s, e) => m_Events.Add("FlickUp");
            m_Gesture.FlickDown += (s, e) => m_Events.Add("FlickDown");
            m_Gesture.FlickLeft += (s, e) => m_Events.Add("FlickLeft");
            m_Gesture.FlickRight += (s, e) => m_Events.Add("FlickRight");
            m_Gesture.SwipeUp += (s, e) => m_Events.Add("SwipeUp");
            m_Gesture.SwipeDown += (s, e) => m_Events.Add("SwipeDown");
            m_Gesture.SwipeLeft += (s, e) => m_Events.Add("SwipeLeft");
            m_Gesture.SwipeRight += (s, e) => m_Events.Add("SwipeRight");
        }

        // one touch: started at (200, 400), one delta, then completed
        private void Touch(Point ptDeltaOrigin, Point ptScale, bool bInertial, Point ptVelocity)
        {
            m_Page.RaiseManipulationStarted(new ManipulationStartedEventArgs { ManipulationOrigin = new Point(200, 400) });
            // The delta and the completion both use ptDeltaOrigin, so the two report the same end
            // position.
            ManipulationDeltaEventArgs delta = new ManipulationDeltaEventArgs { ManipulationOrigin = ptDeltaOrigin };
            delta.CumulativeManipulation.Scale = ptScale;
            m_Page.RaiseManipulationDelta(delta);
            ManipulationCompletedEventArgs completed = new ManipulationCompletedEventArgs { ManipulationOrigin = ptDeltaOrigin, IsInertial = bInertial };
            completed.FinalVelocities.LinearVelocity = ptVelocity;
            m_Page.RaiseManipulationCompleted(completed);
        }

        [Fact]
        public void PinchAndRevPinchPastTheThresholdOnANonInertialCompletion()
        {
            Touch(new Point(200, 400), new Point(0.7, 0.7), false, new Point(0, 0));
            Touch(new Point(200, 400), new Point(1.3, 1.3), false, new Point(0, 0));
            Touch(new Point(200, 400), new Point(1.1, 0.9), false, new Point(0, 0));
            Touch(new Point(200, 400), new Point(0.5, 0.5), true, new Point(0, 0));
            // scaled along one axis only
            Touch(new Point(200, 400), new Point(1, 0.7), false, new Point(0, 0));
            Touch(new Point(200, 400), new Point(1.3, 1), false, new Point(0, 0));

            // Six touches give four events. The inertial completion adds nothing, and neither does
            // (1.1, 0.9), whose axes stay within 0.1 of 1. One axis at 0.7 or at 1.3 is enough on
            // its own to fire.
            Assert.Equal(new[] { "Pinch", "RevPinch", "Pinch", "RevPinch" }, m_Events);
        }

        /// <summary>
        /// The direction follows the final velocity, not the movement: the last row ends up at
        /// (200, 300), yet it fires FlickRight because vx is 500.
        /// </summary>
        [Theory]
        [InlineData(200, 300, 0, -500, "FlickUp")]
        [InlineData(200, 500, 0, 500, "FlickDown")]
        [InlineData(100, 400, -500, 0, "FlickLeft")]
        [InlineData(300, 400, 500, 0, "FlickRight")]
        [InlineData(200, 300, 500, 0, "FlickRight")]
        public void FlickFollowsTheFinalVelocityAlongTheMovement(double x, double y, double vx, double vy, string szEvent)
        {
            // A scale of (1, 1) keeps pinch out of play, so only the flick can fire.
            Touch(new Point(x, y), new Point(1, 1), true, new Point(vx, vy));

            Assert.Equal(new[] { szEvent }, m_Events);
        }

        [Theory]
        [InlineData(200, 100, "SwipeUp")]
        [InlineData(210, 700, "SwipeDown")]
        [InlineData(20, 400, "SwipeLeft")]
        [InlineData(380, 390, "SwipeRight")]
        [InlineData(300, 300, null)]
        public void SwipePastTheThresholdWithinTheBandwidth(double x, double y, string szEvent)
        {
            // Worked against the start point (200, 400): (380, 390) moves 180 right, past 150, and
            // 10 up, within 50, so it fires SwipeRight. (300, 300) moves 100 on each axis, under
            // both 150 and 250, so nothing fires.
            m_Gesture.m_ptThresholdSwipe = new Point(150, 250);
            m_Gesture.m_ptBandwidthSwipe = new Point(50, 50);

            Touch(new Point(x, y), new Point(1, 1), false, new Point(0, 0));

            Assert.Equal(szEvent == null ? new string[0] : new[] { szEvent }, m_Events);
        }
    }
}
