using System.Windows;
using System.Windows.Media.Animation;

namespace Wing;

public static class Loops
{
    /// <summary>
    /// Ties a looping animation to the element's visibility: a fresh animation starts
    /// whenever the element becomes visible, and it is removed whenever the element
    /// is hidden.
    /// </summary>
    public static T WhileVisible<T>(T element, IAnimatable target,
        DependencyProperty property, Func<AnimationTimeline?> make) where T : UIElement
    {
        // make() runs on each show, so every show starts a fresh timeline. Passing null removes
        // the animation and restores the base value.
        element.IsVisibleChanged += (_, _) =>
            target.BeginAnimation(property, element.IsVisible ? make() : null);
        // The event fires only on a change, so an element that is already visible must start its
        // animation here.
        if (element.IsVisible) target.BeginAnimation(property, make());
        return element;
    }
}
