using System;
using Plugin.CurrentActivity;
using RunToRace.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace RunToRace.Droid
{
    public class FormsToNativeDroid
    {
        /// <summary>
        /// The view is laid out to the given size, and the renderer's tracker lays its native view
        /// out to match.
        /// </summary>
        public static Android.Views.View ConvertFormsToNative(Xamarin.Forms.View view, Rectangle size)
        {
            var context = CrossCurrentActivity.Current.Activity;
            // The renderer is built on the current activity, as views on the screen are.
            var vRenderer = Platform.CreateRendererWithContext(view, context);
            view.Layout(size);
            vRenderer.Tracker.UpdateLayout();

            return vRenderer.View;
        }
    }
}
