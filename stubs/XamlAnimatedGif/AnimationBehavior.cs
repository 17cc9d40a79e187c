// Stand-in for the XamlAnimatedGif package, which the package registry does not serve. It keeps
// only the two members that the splash screen calls and shows the image without animating it.
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace XamlAnimatedGif;

public static class AnimationBehavior
{
    /// <summary>
    /// A still image has nothing to repeat, so the requested behaviour is accepted and not used.
    /// </summary>
    public static void SetRepeatBehavior(Image image, RepeatBehavior value) { }

    /// <summary>Shows the image at the URI in the Image; null clears it.</summary>
    public static void SetSourceUri(Image image, Uri? value) =>
        image.Source = value is null ? null : new BitmapImage(value);
}
