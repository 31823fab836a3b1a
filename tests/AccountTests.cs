/*
 * Exercises the app's account flows through App.ParseMethods and the pages: email sign-up, log-in
 * and log-out, refused sign-ups and log-ins, password reset, changes of email and password, and
 * Google sign-in from the login and sign-up pages. Each test calls TheApp.Start, which launches
 * the app only once, and then signs out, so it does not rely on which account an earlier test left
 * signed in. NewEmail gives every test fresh addresses, so accounts made by earlier tests never
 * clash. Work posted to the main thread is let finish with TheApp.Idle before results are checked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Gms.Auth.Api.SignIn;
using Firebase.Auth;
using RunToRace.Droid;
using RunToRace.Login;
using Xamarin.Forms;
using Xunit;

namespace RunToRace.Tests
{
    public class AccountTests
    {
        static User NewUser(string email, string password)
        {
            User user = App.ParseMethods.getDefaultUser();
            user.Email = email;
            user.Password = password;
            return user;
        }

        static string NewEmail(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8) + "@Mail.example";

        /// <summary>
        /// Logs out only when someone is signed in, so it can be called at the start or end of a
        /// test whatever state came before.
        /// </summary>
        static async Task SignOut()
        {
            if (App.ParseMethods.IsUserLoggedIn())
                await App.ParseMethods.LogoutAsync();
        }

        /// <summary>Shows the page, taps its Google button and waits for the answer.</summary>
        static void TapGoogleSignIn<TPage>(GoogleSignInPage<TPage> page) where TPage : GoogleSignInPage<TPage>
        {
            // The first Idle lets the page switch finish before the click is posted; the second
            // waits for the sign-in answer to reach the page's Feedback label, which the tests
            // then read.
            Device.BeginInvokeOnMainThread(() => Application.Current.MainPage = page);
            TheApp.Idle();
            Device.BeginInvokeOnMainThread(() => page.GoogleButton.SendClicked());
            TheApp.Idle();
        }

        [Fact]
        public async Task SignUpLogInAndLogOutWithEmail()
        {
            TheApp.Start();
            await SignOut();
            string email = NewEmail("Runner");

            LoginFeedBack signUp = await App.ParseMethods.SignUpUserAsync(NewUser(email, "secret1"));
            TheApp.Idle();

            // errorCode 0 marks success; the auth account holds the address lower-cased, while the
            // users/<uid>/emailAddress record and GetEmail keep it as typed.
            Assert.Equal(0, signUp.errorCode);
            Assert.True(signUp.bNewUser);
            string uid = App.ParseMethods.getParseUserID();
            Assert.Equal(email.ToLower(), FirebaseAuth.Instance.CurrentUser.Email);
            Assert.Contains(FirebaseAuth.SentMails, m => m.Kind == "verify" && m.Email == email.ToLower());
            Assert.Equal(email, await Db.Read("users/" + uid + "/emailAddress"));
            Assert.Equal(email, App.ParseMethods.GetEmail());

            await App.ParseMethods.LogoutAsync();
            Assert.False(App.ParseMethods.IsUserLoggedIn());
            // After logout the user ID reads as an empty string, not null.
            Assert.Equal(string.Empty, App.ParseMethods.getParseUserID());

            LoginFeedBack login = await App.ParseMethods.LoginUserAsync(NewUser(email, "secret1"));
            Assert.Equal(0, login.errorCode);
            Assert.True(App.ParseMethods.IsUserLoggedIn());
            Assert.Equal(uid, App.ParseMethods.getParseUserID());
            // An email log-in counts as direct; after a Google sign-in the same check is false, as
            // the Google test asserts.
            Assert.True(App.ParseMethods.IsLoginDirect());
            await SignOut();
        }

        [Fact]
        public async Task TakenEmailAndWrongPasswordAnswerTheAccountServicesMessage()
        {
            TheApp.Start();
            await SignOut();
            string email = NewEmail("taken");
            Assert.Equal(0, (await App.ParseMethods.SignUpUserAsync(NewUser(email, "secret1"))).errorCode);
            // Signing out first makes the repeated sign-up and the wrong log-in start with nobody
            // signed in, which the last assertion relies on to show that neither of them signed
            // anyone in.
            await SignOut();

            LoginFeedBack again = await App.ParseMethods.SignUpUserAsync(NewUser(email, "other12"));
            LoginFeedBack wrong = await App.ParseMethods.LoginUserAsync(NewUser(email, "wrong12"));

            // Both failures give errorCode -1 and pass on the account service's own message text
            // as errorMessage.
            Assert.Equal(-1, again.errorCode);
            Assert.Equal("The email address is already in use by another account.", again.errorMessage);
            Assert.Equal(-1, wrong.errorCode);
            Assert.False(wrong.bNewUser);
            Assert.Equal("The password is invalid or the user does not have a password.", wrong.errorMessage);
            Assert.False(App.ParseMethods.IsUserLoggedIn());
        }

        [Fact]
        public async Task ForgottenPasswordAndChangedEmailAndPassword()
        {
            TheApp.Start();
            await SignOut();
            string email = NewEmail("Some");
            Assert.Equal(0, (await App.ParseMethods.SignUpUserAsync(NewUser(email, "secret1"))).errorCode);

            LoginFeedBack reset = await App.ParseMethods.ForgotPassword(email);
            TheApp.Idle();
            // ForgotPassword reports success through errorMessage, not through a null message as
            // the change calls below do.
            Assert.Equal("Reset Password Email Sent", reset.errorMessage);
            Assert.Contains(FirebaseAuth.SentMails, m => m.Kind == "reset" && m.Email == email.ToLower());

            string newEmail = NewEmail("Moved");
            // These two calls act on the account still signed in from the sign-up; a null
            // errorMessage means each succeeded.
            Assert.Null((await App.ParseMethods.ChangeEmailAddress(newEmail)).errorMessage);
            Assert.Null((await App.ParseMethods.ChangePassword("newsecret")).errorMessage);
            await App.ParseMethods.refreshUser();
            await App.ParseMethods.LogoutAsync();

            // After the changes only the new address with the new password logs in: the old
            // address fails, and so does the new address with the old password.
            Assert.Equal(-1, (await App.ParseMethods.LoginUserAsync(NewUser(email, "secret1"))).errorCode);
            Assert.Equal(-1, (await App.ParseMethods.LoginUserAsync(NewUser(newEmail, "secret1"))).errorCode);
            Assert.Equal(0, (await App.ParseMethods.LoginUserAsync(NewUser(newEmail, "newsecret"))).errorCode);
            await SignOut();
        }

        [Fact]
        public async Task GoogleSignInFromTheLoginAndSignUpPages()
        {
            TheApp.Start();
            await SignOut();
            try
            {
                string account = NewEmail("google").ToLower();
                SignInScreen.AnswerEmail = account;
                TapGoogleSignIn(App.myLoginPage);
                Assert.Equal("Signed in: new user", App.myLoginPage.Feedback.Text);
                Assert.Equal(account, FirebaseAuth.Instance.CurrentUser.Email);
                await SignOut();

                // The first sign-in saved the new account's profile, so it is no longer new.
                TapGoogleSignIn(App.myLoginPage);
                Assert.Equal("Signed in", App.myLoginPage.Feedback.Text);
                await SignOut();

                // The answer goes to the page that asked, only.
                SignInScreen.AnswerEmail = NewEmail("google").ToLower();
                App.myLoginPage.Feedback.Text = null;
                // The sign-up page gets the answer, and the login page's Feedback, cleared just
                // before, stays null.
                TapGoogleSignIn(App.mySignUpPage);
                Assert.Equal("Signed in: new user", App.mySignUpPage.Feedback.Text);
                Assert.Null(App.myLoginPage.Feedback.Text);
                Assert.False(App.ParseMethods.IsLoginDirect());
                await SignOut();

                // With no email answered, the status code alone decides the message: 12501 gives
                // the cancelled text and 7 the network error, and neither signs anyone in.
                SignInScreen.AnswerEmail = null;
                SignInScreen.AnswerStatusCode = 12501;
                TapGoogleSignIn(App.myLoginPage);
                Assert.Equal("User cancelled Sign in process. Please try again.", App.myLoginPage.Feedback.Text);
                SignInScreen.AnswerStatusCode = 7;
                TapGoogleSignIn(App.myLoginPage);
                Assert.Equal("Network Error", App.myLoginPage.Feedback.Text);
                Assert.False(App.ParseMethods.IsUserLoggedIn());
            }
            finally
            {
                // Runs even when an assertion fails, so SignInScreen's answers and the main page
                // are put back for the tests that follow.
                SignInScreen.AnswerEmail = null;
                SignInScreen.AnswerStatusCode = 12501;
                Device.BeginInvokeOnMainThread(() => Application.Current.MainPage = App.myLoginPage);
                TheApp.Idle();
            }
        }
    }
}
