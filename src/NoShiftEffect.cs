/*
 * Platform effect that, when attached, finds a BottomNavigationView at a fixed spot in the
 * container and makes all its tabs show labels.
 */
using Android.Support.Design.Widget;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace RunToRace.Droid
{
  public class NoShiftEffect : PlatformEffect
  {
    protected override void OnAttached()
    {
      ViewGroup containerChild = (Container.GetChildAt(0) as ViewGroup);

      if (containerChild == null)
      {
        return;
      }

      // A wrong layout makes either cast return null, so the effect does nothing.
      BottomNavigationView navTabs = (containerChild.GetChildAt(1) as BottomNavigationView);
      
      if (navTabs == null)
      {
        return;
      }

      navTabs.LabelVisibilityMode = LabelVisibilityMode.LabelVisibilityLabeled;
    }

    protected override void OnDetached()
    {
      
    }
  }
}
