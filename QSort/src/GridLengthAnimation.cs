using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace QSort
{
    /// <summary>
    /// Animates a GridLength, such as a column's Width or a row's Height, from From to To. The
    /// value moves in a straight line over the clock's progress and is given in To's unit.
    /// </summary>
    public class GridLengthAnimation : AnimationTimeline
    {
        public static readonly DependencyProperty FromProperty =
            DependencyProperty.Register("From", typeof(GridLength), typeof(GridLengthAnimation));

        public static readonly DependencyProperty ToProperty =
            DependencyProperty.Register("To", typeof(GridLength), typeof(GridLengthAnimation));

        public GridLength From
        {
            get { return (GridLength)GetValue(FromProperty); }
            set { SetValue(FromProperty, value); }
        }

        public GridLength To
        {
            get { return (GridLength)GetValue(ToProperty); }
            set { SetValue(ToProperty, value); }
        }

        public override Type TargetPropertyType
        {
            get { return typeof(GridLength); }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new GridLengthAnimation();
        }

        /// <summary>
        /// For example From 1 star, To 0.01 star, half way gives 0.505 star.
        /// </summary>
        public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue, AnimationClock animationClock)
        {
            double from = From.Value;
            double to = To.Value;
            double progress = animationClock.CurrentProgress.Value;

            return new GridLength(from + (to - from) * progress, To.GridUnitType);
        }
    }
}
