/*
 * Gives an Android entry's soft keyboard a Next action and runs the Forms entry's ReturnCommand
 * when the user presses it. OnAttached adds an EditorAction handler to the native EditText only
 * when the entry has a ReturnCommand and is not drawn with the Material text-input layout, and
 * OnDetached removes that same handler.
 */
using System;
using Android.Views.InputMethods;
using Plugin.CurrentActivity;
using RunToRace.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportEffect(typeof(EntryMoveNextEffectDroid), "EntryMoveNextEffect")]
namespace RunToRace.Droid
{
    public class EntryMoveNextEffectDroid : PlatformEffect
    {
        /// <summary>
        /// Kept so that OnDetached can remove the exact delegate added in OnAttached. It stays null
        /// when OnAttached adds nothing.
        /// </summary>
        EventHandler<Android.Widget.TextView.EditorActionEventArgs> editorAction;

        protected override void OnAttached()
        {
            var xfControl = Element as Entry;

            if (xfControl != null &&
                xfControl.ReturnCommand != null)
            {
                // Under the Material visual the control is a layout wrapper, not an EditText, so
                // the cast below would fail.
                if (Control is Xamarin.Forms.Material.Android.MaterialFormsTextInputLayout)
                    return;

                var editText = (Android.Widget.EditText)Control;
                editText.ImeOptions = Android.Views.InputMethods.ImeAction.Next;
                editText.EditorAction += editorAction = (object sender, Android.Widget.TextView.EditorActionEventArgs args) =>
                {
                    if (xfControl != null)
                    {
                        if (xfControl.ReturnCommand != null)
                        {
                            // we have a return command to fire!
                            xfControl.ReturnCommand.Execute(null);
                        }
                        else
                        {                            
                            // we don't have anything to do here, just dismiss the entry
                            var context = CrossCurrentActivity.Current.AppContext;
                            // With no command, the keyboard is hidden for the focused view's
                            // window. A null token is passed when nothing has focus, and nothing
                            // is done without an activity.
                            Android.App.Activity activity = CrossCurrentActivity.Current.Activity;
                            if (context.GetSystemService(Android.Content.Context.InputMethodService) is InputMethodManager inputMethodManager
                                        && activity != null)
                                inputMethodManager.HideSoftInputFromWindow(activity.CurrentFocus == null ? null : activity.CurrentFocus.WindowToken, HideSoftInputFlags.None);
                        }
                    }
                };
            }
        }
        
        /// <summary>
        /// Takes off the EditorAction handler added in OnAttached.
        /// </summary>
        protected override void OnDetached()
        {
            // The pattern check skips controls that are not an EditText, such as the Material
            // wrapper.
            if (Control is Android.Widget.EditText editText)
            {
                editText.EditorAction -= editorAction;
            }
        }
    }
}
