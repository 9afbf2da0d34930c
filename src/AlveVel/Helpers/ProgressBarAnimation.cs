/*
 * Provides attached properties that animate a ProgressBar's Value. Setting AnimatedValue starts an
 * ease-out animation from the bar's current value to the new one, lasting Duration, which is two
 * seconds unless set. Duration is read when each animation starts, so set it before changing
 * AnimatedValue.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace AlveVel.Helpers
{
    public static class ProgressBarAnimation
    {
        /// <summary>
        /// The change callback runs only when the value actually differs, so setting the same
        /// target twice does not restart the animation.
        /// </summary>
        public static readonly DependencyProperty AnimatedValueProperty =
            DependencyProperty.RegisterAttached(
                "AnimatedValue",
                typeof(double),
                typeof(ProgressBarAnimation),
                new PropertyMetadata(0.0, OnAnimatedValueChanged));

        public static readonly DependencyProperty DurationProperty =
            DependencyProperty.RegisterAttached(
                "Duration",
                typeof(Duration),
                typeof(ProgressBarAnimation),
                new PropertyMetadata(new Duration(TimeSpan.FromSeconds(2))));

        public static double GetAnimatedValue(DependencyObject o) =>
            (double)o.GetValue(AnimatedValueProperty);

        public static void SetAnimatedValue(DependencyObject o, double v) =>
            o.SetValue(AnimatedValueProperty, v);

        public static Duration GetDuration(DependencyObject o) =>
            (Duration)o.GetValue(DurationProperty);

        public static void SetDuration(DependencyObject o, Duration v) =>
            o.SetValue(DurationProperty, v);

        private static void OnAnimatedValueChanged(DependencyObject d,
                                                   DependencyPropertyChangedEventArgs e)
        {
            // Only ProgressBar targets animate; on any other element the value is stored with no
            // visible effect.
            if (d is not ProgressBar pb) return;
            // With no From, the animation starts from the bar's current value, including one still
            // mid-animation. Retargeting from 30 to 80 while at 50 therefore eases from 50 to 80.
            var anim = new DoubleAnimation
            {
                To = (double)e.NewValue,
                Duration = GetDuration(pb),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // BeginAnimation replaces any animation already running on Value, so only the latest
            // target is pursued.
            pb.BeginAnimation(RangeBase.ValueProperty, anim);
        }
    }
}
