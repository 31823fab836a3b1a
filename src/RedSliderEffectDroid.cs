using Android;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Widget;
using RunToRace;
using RunToRace.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ResolutionGroupName("Slider")]
[assembly: ExportEffect(typeof(RedSliderEffectDroid), "RedSliderEffect")]
namespace RunToRace.Droid

{
    /// <summary>
    /// Registered as "Slider.RedSliderEffect", the group name joined to the export id.
    /// </summary>
    public class RedSliderEffectDroid : PlatformEffect
    {
        protected override void OnDetached()
        {
        }
    }
    
}
