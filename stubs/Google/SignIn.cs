// Stand-in for Google sign-in (Play services auth), a sign-in service: a plain stand-in. The
// screen that SignInIntent opens answers as SignInScreen's settings say: an account's email
// (success, with an ID token for it) or a status code (failure).
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Gms.Common.Apis
{
    public class Statuses : Java.Lang.Object
    {
        public Statuses(int statusCode) { StatusCode = statusCode; }
        public int StatusCode { get; }
        /// <summary>
        /// Only code 0 succeeds here; Play services' Status also counts negative codes such as
        /// SUCCESS_CACHE as success.
        /// </summary>
        public bool IsSuccess => StatusCode == 0;
    }
}

namespace Android.Gms.Auth.Api.SignIn
{
    public class GoogleSignInOptions : Java.Lang.Object
    {
        public static readonly GoogleSignInOptions DefaultSignIn = new GoogleSignInOptions();

        public bool Email { get; private set; }
        public string IdTokenClientId { get; private set; }

        public class Builder
        {
            readonly GoogleSignInOptions options = new GoogleSignInOptions();
            public Builder(GoogleSignInOptions from) { options.Email = from.Email; options.IdTokenClientId = from.IdTokenClientId; }
            public Builder RequestEmail() { options.Email = true; return this; }
            public Builder RequestIdToken(string serverClientId) { options.IdTokenClientId = serverClientId; return this; }
            /// <summary>
            /// Build returns the builder's own object each time, so later builder calls alter built
            /// options; Play services builds a new object per call.
            /// </summary>
            public GoogleSignInOptions Build() => options;
        }
    }

    public static class GoogleSignIn
    {
        public static GoogleSignInClient GetClient(Context context, GoogleSignInOptions options) => new GoogleSignInClient(context, options);
    }

    public class GoogleSignInClient : Java.Lang.Object
    {
        readonly Context context;
        readonly GoogleSignInOptions options;
        internal GoogleSignInClient(Context context, GoogleSignInOptions options) { this.context = context; this.options = options; }
        public Intent SignInIntent => new Intent(context, typeof(SignInScreen)).PutExtra("clientId", options.IdTokenClientId);
    }

    public class GoogleSignInAccount : Java.Lang.Object
    {
        internal GoogleSignInAccount(string email) { Email = email; }
        public string Email { get; }
        /// <summary>
        /// Built from the email, even without RequestIdToken; Play services gives a signed JWT, or
        /// null when no ID token was requested.
        /// </summary>
        public string IdToken => "google-id-token:" + Email;
    }

    public class GoogleSignInResult : Java.Lang.Object
    {
        internal GoogleSignInResult(GoogleSignInAccount account, Common.Apis.Statuses status) { SignInAccount = account; Status = status; }
        public GoogleSignInAccount SignInAccount { get; }
        public Common.Apis.Statuses Status { get; }
        public bool IsSuccess => Status.IsSuccess;
    }

    /// <summary>The sign-in screen: answers with AnswerEmail's account, else with AnswerStatusCode.</summary>
    public class SignInScreen : Activity
    {
        /// <summary>The account a person picks; null: the screen fails with AnswerStatusCode.</summary>
        public static string AnswerEmail { get; set; }
        /// <summary>Default 12501: the person closed the screen.</summary>
        public static int AnswerStatusCode { get; set; } = 12501;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            if (AnswerEmail != null)
                SetResult(Result.Ok, new Intent().PutExtra("email", AnswerEmail).PutExtra("status", 0));
            else
                SetResult(Result.Canceled, new Intent().PutExtra("status", AnswerStatusCode));
            Finish();
        }
    }
}

namespace Android.Gms.Auth.Api
{
    public interface IGoogleSignInApi
    {
        SignIn.GoogleSignInResult GetSignInResultFromIntent(Intent data);
    }

    public static class Auth
    {
        public static IGoogleSignInApi GoogleSignInApi { get; } = new Api();

        class Api : IGoogleSignInApi
        {
            public SignIn.GoogleSignInResult GetSignInResultFromIntent(Intent data)
            {
                int status = data == null ? 12501 : data.GetIntExtra("status", 8);
                string email = data?.GetStringExtra("email");
                return new SignIn.GoogleSignInResult(status == 0 ? new SignIn.GoogleSignInAccount(email) : null, new Common.Apis.Statuses(status));
            }
        }
    }
}
