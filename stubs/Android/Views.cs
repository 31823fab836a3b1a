// Stand-in for Mono.Android's views and widgets: objects in a tree that keep what is set on them.
using System;
using System.Collections.Generic;
using System.Text;
using Android.Content;

namespace Android.OS
{
    public interface IBinder { }

    public class Binder : Java.Lang.Object, IBinder { }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        readonly OS.Binder windowToken = new OS.Binder();

        public View(Context context) { Context = context; }

        public Context Context { get; }
        /// <summary>
        /// This stub always gives the system Resources, unlike Android, where a view gets the
        /// resources of its context.
        /// </summary>
        public Content.Res.Resources Resources => Content.Res.Resources.System;
        public ViewGroup Parent { get; internal set; }
        /// <summary>
        /// This stub always gives the same binder, unlike Android, where a view that is not
        /// attached to a window has a null token.
        /// </summary>
        public OS.IBinder WindowToken => windowToken;
        public bool IsFocused { get; private set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public void Layout(int l, int t, int r, int b)
        {
            Left = l;
            Top = t;
            Width = r - l;
            Height = b - t;
        }

        /// <summary>
        /// This stub always takes focus and returns true, and first clears the focus of every view
        /// in the tree. In Android, a view that cannot take focus returns false.
        /// </summary>
        public bool RequestFocus()
        {
            View root = this;
            while (root.Parent != null)
                root = root.Parent;
            root.ClearFocusBelow();
            IsFocused = true;
            return true;
        }

        internal virtual void ClearFocusBelow() { IsFocused = false; }
        internal virtual View FindFocus() => IsFocused ? this : null;

        protected virtual void OnDetachedFromWindow() { }
        internal virtual void DetachFromWindow() { OnDetachedFromWindow(); }

        /// <summary>The view and what it keeps, one line, for printing the screen.</summary>
        protected virtual string Describe() => "";

        public string Dump()
        {
            var text = new StringBuilder();
            Dump(text, 0);
            return text.ToString();
        }

        internal virtual void Dump(StringBuilder text, int depth)
        {
            text.Append(' ', depth * 2).Append(GetType().Name);
            string what = Describe();
            if (what.Length > 0)
                text.Append(' ').Append(what);
            text.Append('\n');
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        /// <summary>
        /// This stub moves a child that already has a parent. Android throws in that case and needs
        /// removeView on the old parent first.
        /// </summary>
        public void AddView(View child)
        {
            child.Parent?.RemoveView(child);
            children.Add(child);
            child.Parent = this;
        }

        public void RemoveView(View child)
        {
            if (children.Remove(child))
                child.Parent = null;
        }

        internal override void ClearFocusBelow()
        {
            base.ClearFocusBelow();
            foreach (var child in children)
                child.ClearFocusBelow();
        }

        internal override View FindFocus()
        {
            foreach (var child in children)
                if (child.FindFocus() is View found)
                    return found;
            return base.FindFocus();
        }

        internal override void DetachFromWindow()
        {
            foreach (var child in children)
                child.DetachFromWindow();
            base.DetachFromWindow();
        }

        internal override void Dump(StringBuilder text, int depth)
        {
            base.Dump(text, depth);
            foreach (var child in children)
                child.Dump(text, depth + 1);
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6 }

    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

    public class InputMethodManager : Java.Lang.Object
    {
        /// <summary>The window the keyboard was last hidden for.</summary>
        public OS.IBinder HiddenFor { get; private set; }
        public int HideCount { get; private set; }

        /// <summary>
        /// This stub only records the token and counts the call. No keyboard is hidden.
        /// </summary>
        public bool HideSoftInputFromWindow(OS.IBinder windowToken, HideSoftInputFlags flags)
        {
            HiddenFor = windowToken;
            HideCount++;
            return true;
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb) { Argb = argb; }
        public int Argb { get; }
        public static Color Red => new Color(unchecked((int)0xFFFF0000));
        public override string ToString() => "#" + Argb.ToString("X8");
    }

    public static class PorterDuff
    {
        public enum Mode { SrcIn = 5, SrcAtop = 9, Multiply = 13 }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Color? FilterColor { get; private set; }
        public PorterDuff.Mode FilterMode { get; private set; }

        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            FilterColor = color;
            FilterMode = mode;
        }
    }
}

namespace Android.Widget
{
    public class FrameLayout : Views.ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
    }

    public class TextView : Views.View
    {
        public TextView(Context context) : base(context) { }

        public string Text { get; set; }
        public Views.InputMethods.ImeAction ImeOptions { get; set; }
        public event EventHandler<EditorActionEventArgs> EditorAction;

        /// <summary>What the keyboard calls when its action key is pressed.</summary>
        public void OnEditorAction(Views.InputMethods.ImeAction actionCode)
        {
            EditorAction?.Invoke(this, new EditorActionEventArgs(false, actionCode));
        }

        protected override string Describe() => (Text != null ? "\"" + Text + "\" " : "") + (ImeOptions != 0 ? "ime=" + ImeOptions : "");

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, Views.InputMethods.ImeAction actionId)
            {
                Handled = handled;
                ActionId = actionId;
            }

            public bool Handled { get; set; }
            public Views.InputMethods.ImeAction ActionId { get; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class SeekBar : Views.View
    {
        public SeekBar(Context context) : base(context) { }

        /// <summary>
        /// Max starts at 1000 in this stub, unlike Android, where a progress bar's maximum defaults
        /// to 100.
        /// </summary>
        public int Max { get; set; } = 1000;
        public int Progress { get; set; }
        public Graphics.Drawables.Drawable ProgressDrawable { get; } = new Graphics.Drawables.Drawable();
        public Graphics.Drawables.Drawable Thumb { get; } = new Graphics.Drawables.Drawable();

        protected override string Describe() => ProgressDrawable.FilterColor is Graphics.Color c ? "colour=" + c : "";
    }
}

namespace Google.Android.Material.BottomNavigation
{
    public enum LabelVisibilityMode { LabelVisibilityAuto = -1, LabelVisibilitySelected = 0, LabelVisibilityLabeled = 1, LabelVisibilityUnlabeled = 2 }

    public class BottomNavigationView : global::Android.Widget.FrameLayout
    {
        public BottomNavigationView(global::Android.Content.Context context) : base(context) { }

        public LabelVisibilityMode LabelVisibilityMode { get; set; } = LabelVisibilityMode.LabelVisibilityAuto;

        protected override string Describe() => "labels=" + LabelVisibilityMode;
    }
}

namespace Android.Support.Design.Widget
{
    // The support library's bottom bar, which the Material one replaced.
    public enum LabelVisibilityMode { LabelVisibilityAuto = -1, LabelVisibilitySelected = 0, LabelVisibilityLabeled = 1, LabelVisibilityUnlabeled = 2 }

    public class BottomNavigationView : global::Android.Widget.FrameLayout
    {
        public BottomNavigationView(global::Android.Content.Context context) : base(context) { }

        public LabelVisibilityMode LabelVisibilityMode { get; set; } = LabelVisibilityMode.LabelVisibilityAuto;
    }
}
