/*
 * Builds the log-in and sign-up pages on one generic base. Each page's Google button sends a
 * "GoogleSignInRequest" message with the page as its sender. Each page listens for "loginresult"
 * messages whose sender is of its own type and writes the outcome into its Feedback label. The
 * self-typed parameter TPage keeps the two pages' requests and results apart.
 */
using Xamarin.Forms;

namespace RunToRace.Login
{
    /// <summary>
    /// A page with Google sign-in: its button sends "GoogleSignInRequest", and it shows what its
    /// "loginresult" message says.
    /// </summary>
    public abstract class GoogleSignInPage<TPage> : ContentPage where TPage : GoogleSignInPage<TPage>
    {
        public Button GoogleButton { get; } = new Button { Text = "Sign in with Google" };
        public Label Feedback { get; } = new Label();

        protected GoogleSignInPage(string title)
        {
            Title = title;
            GoogleButton.Clicked += (sender, e) => MessagingCenter.Send((TPage)this, "GoogleSignInRequest");
            MessagingCenter.Subscribe<TPage, LoginFeedBack>(this, "loginresult", (sender, result) =>
            {
                // On success the label says whether the account is new, and any non-zero code
                // shows errorMessage instead.
                if (result.errorCode == 0)
                {
                    Feedback.Text = result.bNewUser ? "Signed in: new user" : "Signed in";
                }
                else
                {
                    Feedback.Text = result.errorMessage;
                }
            });
            Content = new StackLayout { Children = { GoogleButton, Feedback } };
        }
    }

    public class ParseLoginPage : GoogleSignInPage<ParseLoginPage>
    {
        public ParseLoginPage() : base("Log In")
        {
        }
    }

    public class SignUpPage : GoogleSignInPage<SignUpPage>
    {
        public SignUpPage() : base("Sign Up")
        {
        }
    }
}
