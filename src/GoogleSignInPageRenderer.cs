/*
 * Runs Google sign-in for the login and sign-up pages and passes the outcome back to whichever
 * page asked for it. A page sends "GoogleSignInRequest", and the renderer records which page sent
 * it, hooks a one-shot listener onto MainActivity's ActivityResult and starts Google's sign-in
 * activity. The listener stores the parsed result in GoogleResult and sends "GoogleResult". Its
 * handler turns a success into a Firebase credential for ParseStorage's login and turns a failure
 * into a LoginFeedBack. Each outcome reaches the requesting page as a "loginresult" message, and
 * the subscriptions stay in place from OnElementChanged until the view leaves the window.
 */
using System;
using Android.App;
using Android.Content;
using Android.Gms.Auth.Api;
using Android.Gms.Auth.Api.SignIn;
using Android.OS;
using Firebase.Auth;
using Plugin.CurrentActivity;
using RunToRace.Droid;
using Xamarin.Auth;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(RunToRace.Login.ParseLoginPage), typeof(GoogleSignInPageRenderer))]
[assembly: ExportRenderer(typeof(RunToRace.Login.SignUpPage), typeof(GoogleSignInPageRenderer))]
namespace RunToRace.Droid
{
    public class GoogleSignInPageRenderer : PageRenderer
    {
        #region Google Signin Members
        /// <summary>
        /// Written by ActivityResultListener just before it sends "GoogleResult", and read by
        /// HandleGoogleResult.
        /// </summary>
        public GoogleSignInResult GoogleResult;
        GoogleSignInClient mGoogleSignInClient;
        int googleSigninId;

        /// <summary>
        /// Tags for WhichReturn. It starts as LoginPage and each request overwrites it, and it
        /// decides which page receives "loginresult".
        /// </summary>
        private static int LoginPage = 1;
        private static int SignUpPage = 2;
        private int WhichReturn = LoginPage;
        #endregion

        public GoogleSignInPageRenderer(Android.Content.Context context) : base(context)
        {
            mGoogleSignInClient = null;
            googleSigninId = 0;
        }

        /// <summary>
        /// Exceptions thrown while the base renderer disposes are logged instead of passed on.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);
            }
            catch (System.Exception ex)
            {
                App.ParseMethods.LogException(ex);
            }
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            // A null Element means the page is being taken off, so no listeners are set up.
            if (Element == null)
            {
                return;
            }
            try
            {
                SetupListeners();
            }
            catch (System.Exception ex)
            {
                App.ParseMethods.LogException(ex);
            }
        }

        private void SetupListeners()
        {
            // The type of the sending page sets WhichReturn before sign-in starts, so every later
            // reply for this attempt goes to that page.
            MessagingCenter.Subscribe<RunToRace.Login.ParseLoginPage>(this, "GoogleSignInRequest", (sender) =>
            {
                WhichReturn = LoginPage;
                GoogleSignIn();
            });
            MessagingCenter.Subscribe<RunToRace.Login.SignUpPage>(this, "GoogleSignInRequest", (sender) =>
            {
                WhichReturn = SignUpPage;
                GoogleSignIn();
            });

            MessagingCenter.Subscribe<GoogleSignInPageRenderer>(this, "GoogleResult", (sender) =>
            {
                HandleGoogleResult();
            });
        }

        private void GoogleSignIn()
        {

            // Precondition: the renderer's context must be MainActivity, or this cast throws.
            MainActivity myActivity = (MainActivity)Context;
            // The listener is not stored. Its handler on ActivityResult keeps it alive until the
            // first result arrives.
            new ActivityResultListener(myActivity, this);

            // Requests the user's email and an ID token for the web client id resource.
            // HandleGoogleResult builds the Firebase credential from that token.
            GoogleSignInOptions gso = new GoogleSignInOptions.Builder(GoogleSignInOptions.DefaultSignIn).RequestEmail().RequestIdToken(myActivity.GetString(Resource.String.default_web_client_id)).Build();
            mGoogleSignInClient = Android.Gms.Auth.Api.SignIn.GoogleSignIn.GetClient(Context, gso);
            Intent signInIntent = mGoogleSignInClient.SignInIntent;
            ((FormsAppCompatActivity)Context).StartActivityForResult(signInIntent, 9001);

            googleSigninId++;

        }
        
        private void Signin_CallbackEvent(object sender, LoginFeedBack e)
        {
            // Removed first, so each login reply is handled once and a later login does not add a
            // second delivery through this handler.
            ParseStorage.Default.SignInEventHandler -= Signin_CallbackEvent;
            if (WhichReturn == LoginPage)
            {
                MessagingCenter.Send(App.myLoginPage, "loginresult", e);
            }
            else
            {
                MessagingCenter.Send(App.mySignUpPage, "loginresult", e);
            }
        }

        private void HandleGoogleResult()
        {
            try
            {
                // The failure paths set three error codes: -1 when Google reports failure, -3 when
                // building the credential or starting the login throws, and -2 when reading the
                // result itself throws.
                if (GoogleResult.IsSuccess)
                {
                    try
                    {
                        // Only the ID token is passed, and the access-token argument is null.
                        AuthCredential credential = GoogleAuthProvider.GetCredential(GoogleResult.SignInAccount.IdToken, null);
                        // The handler takes itself off when the login answers.
                        ParseStorage.Default.SignInEventHandler += Signin_CallbackEvent;
                        // The login is not awaited. Its outcome comes back through
                        // SignInEventHandler to Signin_CallbackEvent.
                        ParseStorage.Default.LoginUserAsync( credential);
                    }
                    catch (System.Exception gex)
                    {
                        App.ParseMethods.LogException( gex);
                        Android.Util.Log.Debug("SIGNIN", gex.ToString());
                        string errorMessage = "Error, please contact support code : 99";
                        LoginFeedBack nFeedback = new LoginFeedBack
                        {
                            errorCode = -3,
                            bNewUser = false,
                            errorMessage = errorMessage
                        };

                        if (WhichReturn == LoginPage)
                        {
                            MessagingCenter.Send(App.myLoginPage, "loginresult", nFeedback);
                        }
                        else
                        {
                            MessagingCenter.Send(App.mySignUpPage, "loginresult", nFeedback);
                        }
                    }

                }
                else
                {
                    LoginFeedBack nFeedback = new LoginFeedBack
                    {
                        errorCode = -1,
                        bNewUser = false // this means we aren't creating a new user and we should push them to  page.
                    };
                    // The Google status code picks the message. Codes with no case, and codes 9,
                    // 11, 12 and 13, keep "Unknown Error". For example, status 7 gives "Network
                    // Error".
                    int statusVal = GoogleResult.Status.StatusCode;
                    string errorMessage = "Unknown Error";
                    switch (statusVal)
                    {
                        case 17: errorMessage = "Error, please contact support code : 19"; break;
                        case 16: errorMessage = "Signin cancelled, please try again"; break;
                        case 10: errorMessage = "Error, please contact support code : 12"; break;
                        case 8: errorMessage = "Internal Google Error, Please try again."; break;
                        case 14: errorMessage = "Google Sign In Interrupted, please try again."; break;
                        case 5: errorMessage = "Invalid account, please try again with different account."; break;
                        case 7: errorMessage = "Network Error"; break;
                        case 9: break;
                        case 11: break;
                        case 12: break;
                        case 6: errorMessage = "Error, please contact support code : 42"; break;
                        case 12501: errorMessage = "User cancelled Sign in process. Please try again."; break;
                        case 12500: errorMessage = "Signin Failed. Please try again."; break;
                        case 13: break;
                        case 4: errorMessage = "Signin required, please try again."; break;
                        case 15: errorMessage = "Timeout"; break;
                    }
                    nFeedback.errorMessage = errorMessage;

                    if (WhichReturn == LoginPage)
                    {
                        MessagingCenter.Send(App.myLoginPage, "loginresult", nFeedback);
                    }
                    else
                    {
                        MessagingCenter.Send(App.mySignUpPage, "loginresult", nFeedback);
                    }
                }
            }
            catch (System.Exception gex)
            {
                App.ParseMethods.LogException( gex);
                Android.Util.Log.Debug("SIGNINCA", gex.ToString());
                // errorMessage starts as the exception text, but below it is replaced with a
                // page-specific support code before sending.
                LoginFeedBack nFeedback = new LoginFeedBack
                {
                    errorCode = -2,
                    bNewUser = false, // this means we aren't creating a new user and we should push them to  page.
                    errorMessage = gex.ToString()
                };
                if (WhichReturn == LoginPage)
                {
                    string errorMessage = "Error, please contact support code : 88";
                    nFeedback.errorMessage = errorMessage;
                    MessagingCenter.Send(App.myLoginPage, "loginresult", nFeedback);
                }
                else
                {
                    string errorMessage = "Error, please contact support code : 78";
                    nFeedback.errorMessage = errorMessage;
                    MessagingCenter.Send(App.mySignUpPage, "loginresult", nFeedback);
                }
            }
        }

        /// <summary>
        /// Connects MainActivity's ActivityResult event to the renderer for a single sign-in
        /// attempt.
        /// </summary>
        private class ActivityResultListener
        {
            GoogleSignInPageRenderer thisPage;
            MainActivity myActivity;
            public ActivityResultListener(MainActivity activity, GoogleSignInPageRenderer mainPage)
            {
                myActivity = activity;
                myActivity.ActivityResult += OnActivityResult;
                thisPage = mainPage;
            }

            private void OnActivityResult(int requestCode, Result resultCode, Intent data)
            {
                // It unhooks at once, so it handles exactly one result. requestCode and resultCode
                // are not checked, and data is read as a sign-in result whichever activity
                // returned.
                myActivity.ActivityResult -= OnActivityResult;
                thisPage.GoogleResult = Android.Gms.Auth.Api.Auth.GoogleSignInApi.GetSignInResultFromIntent(data);
                // The message runs HandleGoogleResult through the subscription made in
                // SetupListeners.
                MessagingCenter.Send(thisPage, "GoogleResult");
            }
        }

        private void DeleteListeners()
        {
            MessagingCenter.Unsubscribe<RunToRace.Login.ParseLoginPage>(this, "GoogleSignInRequest");
            MessagingCenter.Unsubscribe<RunToRace.Login.SignUpPage>(this, "GoogleSignInRequest");
            MessagingCenter.Unsubscribe<GoogleSignInPageRenderer>(this, "GoogleResult");
        }

        /// <summary>
        /// Leaving the window removes all three subscriptions, so a detached renderer stops
        /// answering sign-in requests.
        /// </summary>
        protected override void OnDetachedFromWindow()
        {
            base.OnDetachedFromWindow();
            DeleteListeners();
        }
    }
}
