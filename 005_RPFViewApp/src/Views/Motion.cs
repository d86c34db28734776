using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RPFView.App.Views;

// Shared motion helpers. Ease curves are frozen once; Rise creates its transform lazily
// on the element it animates, while Animate drives whatever target the caller passes in.
internal static class Motion
{
    // Frozen to give every caller an immutable, instance-shared curve.
    public static readonly IEasingFunction EaseOut = Frozen(new ExponentialEase
    {
        EasingMode = EasingMode.EaseOut, Exponent = 5
    });

    public static readonly IEasingFunction EaseIn = Frozen(new CubicEase
    {
        EasingMode = EasingMode.EaseIn
    });

    public static readonly IEasingFunction EaseInOut = Frozen(new SineEase
    {
        EasingMode = EasingMode.EaseInOut
    });

    public static readonly IEasingFunction Pop = Frozen(new BackEase
    {
        EasingMode = EasingMode.EaseOut, Amplitude = 0.4
    });

    // Reduced motion: when off, every call below is a no-op / instant-final-state.
    public static bool Enabled => SystemParameters.ClientAreaAnimation;

    // Fade + rise an element from below into its resting spot. The two discrete
    // frames hold the y offset through the delay; the eased key lands it.
    public static void Rise(UIElement element, double distance,
        TimeSpan duration, TimeSpan delay = default)
    {
        // With motion off, the element is left exactly as it is, which is already its resting
        // state.
        if (!Enabled)
        {
            return;
        }

        var at0 = KeyTime.FromTimeSpan(TimeSpan.Zero);
        var delayEnd = KeyTime.FromTimeSpan(delay);
        // For example, a 100 ms delay and a 300 ms duration put the delay frame at 100 ms and the
        // landing at 400 ms. With the default delay, both discrete frames sit at zero.
        var done = KeyTime.FromTimeSpan(delay + duration);

        var transform = element.RenderTransform as TranslateTransform;
        // Any other kind of RenderTransform, or none, is replaced by a new TranslateTransform.
        if (transform == null)
        {
            element.RenderTransform = transform = new TranslateTransform();
        }

        transform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new DiscreteDoubleKeyFrame(distance, at0),
                    new DiscreteDoubleKeyFrame(distance, delayEnd),
                    new EasingDoubleKeyFrame(0, done, EaseOut)
                }
            });
        // FillBehavior.Stop hands opacity back to its base value when the animation ends, so the
        // element's own opacity is what remains visible afterwards. The Y animation keeps the
        // default hold at 0.
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new DiscreteDoubleKeyFrame(0, at0),
                    new DiscreteDoubleKeyFrame(0, delayEnd),
                    new EasingDoubleKeyFrame(1, done, EaseOut)
                },
                FillBehavior = FillBehavior.Stop
            });
    }

    // Canonical one-off animate: to target with an eased curve.
    public static void Animate(IAnimatable target, DependencyProperty property,
        double to, TimeSpan duration, IEasingFunction ease)
    {
        if (!Enabled)
        {
            // Clearing any running animation first is required, because an active animation would
            // otherwise override the value set on the next line.
            target.BeginAnimation(property, null);
            ((DependencyObject)target).SetValue(property, to);
            return;
        }

        // With no From value, the animation starts from the current value, so a running animation
        // on this property is taken over without a jump.
        target.BeginAnimation(property, new DoubleAnimation(to, duration)
        {
            EasingFunction = ease
        });
    }

    // Freeze an ease once so every caller shares the same immutable instance.
    private static IEasingFunction Frozen(EasingFunctionBase ease)
    {
        ease.Freeze();
        return ease;
    }
}
