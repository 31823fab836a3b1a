/*
 * An Android platform effect, registered as "Slider.RedSliderEffect", turns a slider's native
 * SeekBar red. SrcIn keeps each drawable's shape but replaces its color.
 */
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
    public class RedSliderEffectDroid : PlatformEffect
    {
        protected override void OnAttached()
        {
            var seekBar = (SeekBar)Control;
            seekBar.ProgressDrawable.SetColorFilter(Android.Graphics.Color.Red, Android.Graphics.PorterDuff.Mode.SrcIn);
            seekBar.Thumb.SetColorFilter(Android.Graphics.Color.Red, Android.Graphics.PorterDuff.Mode.SrcIn);
        }

        /// <summary>
        /// Nothing is undone here, so the red tint stays after detaching.
        /// </summary>
        protected override void OnDetached()
        {
        }
    }
    
}
