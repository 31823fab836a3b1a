/*
 * Xamarin.Forms effect, registered as "NoShiftEffect", that makes a bottom navigation bar label
 * every item. It expects the container's first child to be a ViewGroup whose second child is the
 * BottomNavigationView, and silently does nothing otherwise.
 */
using Android.Content;

using Android.Views;
using Google.Android.Material.BottomNavigation;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Essentials;

[assembly: ExportEffect(typeof(RunToRace.Droid.NoShiftEffectDroid), "NoShiftEffect")]
namespace RunToRace.Droid
{
    public class NoShiftEffectDroid : PlatformEffect
    {
        protected override void OnAttached()
        {
            var containerChild = Container.GetChildAt(0) as ViewGroup;

            if (containerChild == null)
                return;

            var botNavView = containerChild.GetChildAt(1) as BottomNavigationView;

            if (botNavView == null)
                return;

            botNavView.LabelVisibilityMode = LabelVisibilityMode.LabelVisibilityLabeled;
        }

        /// <summary>
        /// Nothing is undone on detach, so the bar keeps labelled mode.
        /// </summary>
        protected override void OnDetached()
        {
           
        }
    }

}
