/*
 * Turns the touch manipulation events of one UserControl into named gesture events: pinch, reverse
 * pinch, and flicks and swipes in four directions. ManipulationStarted records the start point and
 * clears the per-gesture flags. ManipulationDelta latches at most one pinch direction and raises
 * at most one swipe. ManipulationCompleted raises a flick if the manipulation ended in inertia,
 * and otherwise the latched pinch. The start point and flags are shared by these three handlers,
 * so they assume started, delta and completed arrive in that order for one manipulation at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;
using BRARIBEX.Debug.Log;

namespace BRARIBEX.Events.Gesture
{

    public class BRARIBEXGesture
    {

        /// <summary>
        /// PINCH_FAIL means a scale was reported but did not pass the threshold on its dominant
        /// axis, while NONE means the scale was (0, 0) and carried no information.
        /// </summary>
        enum PinchMode { PINCH_FAIL = -1, NONE, PINCH_IN, PINCH_OUT };
        enum GestureDir { NONE, LEFT, RIGHT, UP, DOWN }

        //threshold for the pinch recongnition.
        private const double THRESHOLDPINCH = 0.2;
        //threshold for the flick recongnition.
        private const double THRESHOLDFLICK = 0;

        public delegate void GestureEventHandler(object sender, RoutedEventArgs e);
        public event GestureEventHandler Pinch;
        public event GestureEventHandler RevPinch;
        public event GestureEventHandler FlickUp;
        public event GestureEventHandler FlickDown;
        public event GestureEventHandler FlickLeft;
        public event GestureEventHandler FlickRight;
        public event GestureEventHandler SwipeUp;
        public event GestureEventHandler SwipeDown;
        public event GestureEventHandler SwipeLeft;
        public event GestureEventHandler SwipeRight;

        //threshold for the swipe recongnition.
        public Point m_ptThresholdSwipe = new Point(480, 800);
        //bandwidth for the swipe recongnition.
        public Point m_ptBandwidthSwipe = new Point(0, 0);
        //pich detection flag.
        bool m_bPinchIn = false;
        /// <summary>
        /// At most one of the two pinch flags is set per manipulation. Once one is set,
        /// ManipulationDelta stops testing the scale, so the first threshold crossing decides the
        /// pinch direction.
        /// </summary>
        bool m_bPinchOut = false;
        //the start point of the user gesture manipulation.
        Point m_ptGestureStart;
        //swipe detection flag.
        bool m_bIsSwiped = false;

        BRARIBEXLog m_log;
        UserControl page;

        //constructor
        public BRARIBEXGesture(UserControl sender) {

            // The gesture object stays tied to this control for its lifetime, because the three
            // handlers below are subscribed and never removed.
            page = sender;

            page.ManipulationStarted += new EventHandler<ManipulationStartedEventArgs>(CustomEvent_ManipulationStarted);
            page.ManipulationDelta += new EventHandler<ManipulationDeltaEventArgs>(CustomEvent_ManipulationDelta);
            page.ManipulationCompleted += new EventHandler<ManipulationCompletedEventArgs>(CustomEvent_ManipulationCompleted);

            m_log = new BRARIBEXLog("BRARIBEXGesture", BRARIBEXLog.SEVERITY_INFO);
            Assembly assem = Assembly.GetExecutingAssembly();
            m_log.Reg(assem.FullName);

        }

        //dealing with the gesture is started.
        public void CustomEvent_ManipulationStarted(object sender, ManipulationStartedEventArgs e) {

            // Setting the container to the page makes the origins reported for the rest of the
            // manipulation relative to the page, so the stored start point and later points share
            // one frame.
            e.ManipulationContainer = page;
            m_ptGestureStart = e.ManipulationOrigin;
            m_bPinchIn = false;
            m_bPinchOut = false;
            m_bIsSwiped = false;

            m_log.Info("[Started] OriginalSource = " + e.OriginalSource.ToString());
            m_log.Info("[Started] ManipulationContainer = " + e.ManipulationContainer.ToString());
            m_log.Info("[Started] ManipulationOrigin(" + e.ManipulationOrigin.X + ", " + e.ManipulationOrigin.Y + ")");

        }

        //dealing with the gesture is proceeding.
        public void CustomEvent_ManipulationDelta(object sender, ManipulationDeltaEventArgs e) {

            m_log.Info("[Delta] OriginalSource = " + e.OriginalSource.ToString());
            m_log.Info("[Delta] ManipulationContainer = " + e.ManipulationContainer.ToString());
            m_log.Info("[Delta] ManipulationOrigin(" + e.ManipulationOrigin.X + ", " + e.ManipulationOrigin.Y + ")");
            m_log.Info("[Delta] DeltaManipulation.Translation(" + e.DeltaManipulation.Translation.X + ", " + e.DeltaManipulation.Translation.Y + ")");
            m_log.Info("[Delta] CumulativeManipulation.Translation(" + e.CumulativeManipulation.Translation.X + ", " + e.CumulativeManipulation.Translation.Y + ")");
            m_log.Info("[Delta] DeltaManipulation.Scale(" + e.DeltaManipulation.Scale.X + ", " + e.DeltaManipulation.Scale.Y + ")");
            m_log.Info("[Delta] CumulativeManipulation.Scale(" + e.CumulativeManipulation.Scale.X + ", " + e.CumulativeManipulation.Scale.Y + ")");
            m_log.Info("[Delta] Velocities.LinearVelocity(" + e.Velocities.LinearVelocity.X + ", " + e.Velocities.LinearVelocity.Y + ")");
            m_log.Info("[Delta] Velocities.ExpansionVelocity(" + e.Velocities.ExpansionVelocity.X + ", " + e.Velocities.ExpansionVelocity.Y + ")");
            m_log.Info("[Delta] Inertial(" + e.IsInertial + ")");

            // A PINCH_FAIL or NONE result leaves both flags false, so the scale is tested again on
            // the next delta until it crosses the threshold.
            if (m_bPinchOut == false && m_bPinchIn == false) {
                // The cumulative scale is used, so a slow pinch spread over many small deltas
                // still reaches the threshold.
                PinchMode mode = CheckPinch(e.CumulativeManipulation.Scale, THRESHOLDPINCH);

                switch (mode) {
                    case PinchMode.PINCH_IN:
                        m_bPinchIn = true;
                        m_log.Info("[Delta] Pinch detected");
                        break;
                    case PinchMode.PINCH_OUT:
                        m_bPinchOut = true;
                        m_log.Info("[Delta] RevPinch detected");
                        break;
                    case PinchMode.PINCH_FAIL:
                        m_log.Info("[Delta] No Pinch and RevPinch detected");
                        break;
                    default:
                        m_log.Info("[Delta] No Scaling");
                        break;
                }
            }

            if (m_bIsSwiped == false) {
                // Compares the current origin with the point stored at start, so the swipe
                // distance is measured from where the touch began, not from the previous delta.
                GestureDir gd = CheckSwipe(e.ManipulationOrigin, m_ptGestureStart, m_ptBandwidthSwipe, m_ptThresholdSwipe);

                switch (gd) {
                    case GestureDir.LEFT:
                        OnSwipeLeft(sender, e);
                        break;
                    case GestureDir.RIGHT:
                        OnSwipeRight(sender, e);
                        break;
                    case GestureDir.UP:
                        OnSwipeUp(sender, e);
                        break;
                    case GestureDir.DOWN:
                        OnSwipeDown(sender, e);
                        break;
                    default:
                        break;
                }
                // Only a direction that is actually reported sets the flag, so a manipulation that
                // has not yet travelled far enough is checked again on the next delta.
                if (gd != GestureDir.NONE) {
                    m_bIsSwiped = true;
                }
            }

        }

        //dealing with the gesture is completed.
        public void CustomEvent_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e) {

            m_log.Info("[Completed] OriginalSource = " + e.OriginalSource.ToString());
            m_log.Info("[Completed] ManipulationContainer = " + e.ManipulationContainer.ToString());
            m_log.Info("[Completed] ManipulationOrigin(" + e.ManipulationOrigin.X + ", " + e.ManipulationOrigin.Y + ")");
            m_log.Info("[Completed] FinalVelocities.LinearVelocity(" + e.FinalVelocities.LinearVelocity.X + ", " + e.FinalVelocities.LinearVelocity.Y + ")");
            m_log.Info("[Completed] TotalManipulation.Translation(" + e.TotalManipulation.Translation.X + ", " + e.TotalManipulation.Translation.Y + ")");
            m_log.Info("[Completed] TotalManipulation.Scale(" + e.TotalManipulation.Scale.X + ", " + e.TotalManipulation.Scale.Y + ")");

            // Flick and pinch are exclusive on completion: an inertial ending is tested only as a
            // flick, and any latched pinch is dropped for that manipulation; ManipulationStarted
            // clears the flags for the next one.
            if (e.IsInertial == true) {
                m_log.Info("[Completed] Inertial");
                GestureDir gd = GestureDir.NONE;

                // The final velocities decide the flick direction, and the displacement from the
                // start point only decides which axis is tested first.
                gd = CheckFlick(e.ManipulationOrigin, m_ptGestureStart, e.FinalVelocities, THRESHOLDFLICK);

                switch (gd) {
                    case GestureDir.NONE:
                        break;
                    case GestureDir.LEFT:
                        OnFlickLeft(sender, e);
                        break;
                    case GestureDir.RIGHT:
                        OnFlickRight(sender, e);
                        break;
                    case GestureDir.UP:
                        OnFlickUp(sender, e);
                        break;
                    case GestureDir.DOWN:
                        OnFlickDown(sender, e);
                        break;
                    default:
                        break;
                }
            } else {
                m_log.Info("[Completed] Not inertial");
                // The pinch events are raised only here, after the fingers lift, and not when the
                // threshold is first crossed during the deltas. PINCH_OUT raises RevPinch and
                // PINCH_IN raises Pinch.
                if (m_bPinchOut) {
                    m_bPinchOut = false;
                    OnRevPinch(sender, e);
                } else if (m_bPinchIn) {
                    m_bPinchIn = false;
                    OnPinch(sender, e);
                }
            }
            m_bIsSwiped = false;
        }

        //raise pinch event.
        protected virtual void OnPinch(object sender, RoutedEventArgs e) {
            m_log.Info("Pinch happened");
            if (Pinch != null) {
                Pinch(sender, e);
            }
        }

        //raise revpinch event.
        protected virtual void OnRevPinch(object sender, RoutedEventArgs e) {
            m_log.Info("RevPinch happened");
            if (RevPinch != null) {
                RevPinch(sender, e);
            }
        }

        //raise flickup event.
        protected virtual void OnFlickUp(object sender, RoutedEventArgs e) {
            m_log.Info("FlickUp happened");
            if (FlickUp != null) {
                FlickUp(sender, e);
            }
        }

        //raise flickdown event.
        protected virtual void OnFlickDown(object sender, RoutedEventArgs e) {
            m_log.Info("FlickDown happened");
            if (FlickDown != null) {
                FlickDown(sender, e);
            }
        }

        //raise flickleft event.
        protected virtual void OnFlickLeft(object sender, RoutedEventArgs e) {
            m_log.Info("FlickLeft happened");
            if (FlickLeft != null) {
                FlickLeft(sender, e);
            }
        }

        //raise flickright event.
        protected virtual void OnFlickRight(object sender, RoutedEventArgs e) {
            m_log.Info("FlickRight happened");
            if (FlickRight != null) {
                FlickRight(sender, e);
            }
        }

        //raise swipeleft event.
        protected virtual void OnSwipeLeft(object sender, RoutedEventArgs e) {
            m_log.Info("SwipeLeft happened");
            if (SwipeLeft != null) {
                SwipeLeft(sender, e);
            }
        }

        //raise swiperight event.
        protected virtual void OnSwipeRight(object sender, RoutedEventArgs e) {
            m_log.Info("SwipeRight happened");
            if (SwipeRight != null) {
                SwipeRight(sender, e);
            }
        }

        //raise swipeup event.
        protected virtual void OnSwipeUp(object sender, RoutedEventArgs e) {
            m_log.Info("SwipeUp happened");
            if (SwipeUp != null) {
                SwipeUp(sender, e);
            }
        }

        //raise swipedown event.
        protected virtual void OnSwipeDown(object sender, RoutedEventArgs e) {
            m_log.Info("SwipeDown happened");
            if (SwipeDown != null) {
                SwipeDown(sender, e);
            }
        }


        /// <summary>
        /// Picks the axis with the larger absolute travel, requires the cross-axis travel to stay
        /// under the bandwidth, then requires the signed travel on the main axis to exceed the
        /// threshold. For example, with a start of (100, 100), a current point of (110, 950) and a
        /// bandwidth of (20, 20): |dy| = 850 is at least |dx| = 10, 10 &lt; 20, and 850 &gt; 800,
        /// so the result is DOWN, since Y grows downward.
        /// </summary>
        private GestureDir CheckSwipe( Point ptCurrent, Point ptStart, Point ptBandwidth, Point ptThreshold ) {
            GestureDir gd = GestureDir.NONE;

            // When the horizontal and vertical travel are equal, the vertical branch is taken.
            if( Math.Abs(ptCurrent.Y - ptStart.Y) >= Math.Abs(ptCurrent.X - ptStart.X) ) {
                if( Math.Abs(ptCurrent.X - ptStart.X) < ptBandwidth.X ) {
                    if( (ptCurrent.Y - ptStart.Y) > ptThreshold.Y ) {
                        gd = GestureDir.DOWN;
                    }else if( (ptStart.Y - ptCurrent.Y ) > ptThreshold.Y ) {
                        gd = GestureDir.UP;
                    }
                }
            } else {
                if( Math.Abs(ptCurrent.Y - ptStart.Y) < ptBandwidth.Y ) {
                    if( (ptCurrent.X - ptStart.X) > ptThreshold.X ) {
                        gd = GestureDir.RIGHT;
                    }else if( (ptStart.X - ptCurrent.X) > ptThreshold.X ) {
                        gd = GestureDir.LEFT;
                    }
                }
            }
            return gd;
	    }
        /// <summary>
        /// Chooses the axis to try first from the displacement, and takes the direction from the
        /// sign of the velocity on that axis. It falls back to the other axis only when the first
        /// axis's speed does not exceed the threshold. For example, with a displacement of (50, 10)
        /// and a velocity of (-300, 20), the horizontal axis is first, |-300| &gt; 0, and the
        /// result is LEFT.
        /// </summary>
        private GestureDir CheckFlick(Point ptCurrent, Point ptStart, ManipulationVelocities v, double dbThreshold) {
            GestureDir gd;

            // The early exit needs both speeds to be below the threshold; with a threshold of zero
            // this cannot happen, and the all-zero velocity case instead falls through to NONE
            // below.
            if (Math.Abs(v.LinearVelocity.X) < dbThreshold && Math.Abs(v.LinearVelocity.Y) < dbThreshold) {
                return GestureDir.NONE;
            }

            gd = GestureDir.NONE;

            if (Math.Abs(ptCurrent.Y - ptStart.Y) >= Math.Abs(ptCurrent.X - ptStart.X)) {
                if (Math.Abs(v.LinearVelocity.Y) > dbThreshold) {
                    if (v.LinearVelocity.Y > 0) {
                        gd = GestureDir.DOWN;
                    } else {
                        gd = GestureDir.UP;
                    }
                } else {
                    if (Math.Abs(v.LinearVelocity.X) > dbThreshold) {
                        if (v.LinearVelocity.X > 0) {
                            gd = GestureDir.RIGHT;
                        } else {
                            gd = GestureDir.LEFT;
                        }
                    }
                }
            } else {
                if (Math.Abs(v.LinearVelocity.X) > dbThreshold) {
                    if (v.LinearVelocity.X > 0) {
                        gd = GestureDir.RIGHT;
                    } else {
                        gd = GestureDir.LEFT;
                    }
                } else {
                    if (Math.Abs(v.LinearVelocity.Y) > dbThreshold) {
                        if (v.LinearVelocity.Y > 0) {
                            gd = GestureDir.DOWN;
                        } else {
                            gd = GestureDir.UP;
                        }
                    }
                }
            }
            return gd;
        }
        /// <summary>
        /// Tests the axis whose scale is further from 1 and classifies it as out, in or fail; on a
        /// tie the Y axis is tested. For example, with a scale of (1.5, 1.1), |1 - 1.1| = 0.1 is
        /// less than |1 - 1.5| = 0.5, so X is tested, and 1.5 &gt; 1.2 gives PINCH_OUT.
        /// </summary>
        private PinchMode CheckPinch(Point ptScale, double dbThreshold) {

            // A scale of (0, 0) is treated as no scaling reported and returns NONE instead of
            // counting as a shrink.
            if (ptScale.X == 0 && ptScale.Y == 0) {
                return PinchMode.NONE;
            }

            PinchMode pm = PinchMode.NONE;

            if (Math.Abs (1 - ptScale.Y) < Math.Abs(1 - ptScale.X)) {
                if (ptScale.X > (1 + dbThreshold)) {
                    pm = PinchMode.PINCH_OUT;
                } else if (ptScale.X < (1 - dbThreshold) && ptScale.X > 0) {
                    pm = PinchMode.PINCH_IN;
                } else {
                    pm = PinchMode.PINCH_FAIL;
                }
            } else {
                if (ptScale.Y < (1 - dbThreshold) && ptScale.Y > 0) {
                    pm = PinchMode.PINCH_IN;
                } else if (ptScale.Y > (1 + dbThreshold) ) {
                    pm = PinchMode.PINCH_OUT;
                } else {
                    pm = PinchMode.PINCH_FAIL;
                }
            }

            return pm;
        }
    }
}
