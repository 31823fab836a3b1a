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
        /// The size argument is not used; layout comes only from the renderer's tracker.
        /// </summary>
        public static Android.Views.View ConvertFormsToNative(Xamarin.Forms.View view, Rectangle size)
        {
            var context = CrossCurrentActivity.Current.AppContext;
            // The renderer is built on the application context rather than the current activity.
            var vRenderer = Platform.CreateRendererWithContext(view, context);
            vRenderer.Tracker.UpdateLayout();

            return vRenderer.View;
        }
    }
}
