// Stand-in for Firebase Authentication (Firebase.Auth): a plain in-memory stand-in that keeps
// accounts in this process, their emails in lower case as Firebase keeps them. Calls complete on
// the main thread (Looper) after they return; mails are kept in SentMails and printed, not sent.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Android.OS;
using GmsTask = Android.Gms.Tasks.Task;
using Tasks = System.Threading.Tasks;

namespace Firebase.Auth
{
    public interface IUserInfo
    {
        string ProviderId { get; }
    }

    public interface IAuthResult
    {
        FirebaseUser User { get; }
    }

    public class FirebaseAuthUserCollisionException : Java.Lang.Exception
    {
        public FirebaseAuthUserCollisionException(string message) : base(message) { }
    }

    public class FirebaseAuthWeakPasswordException : Java.Lang.Exception
    {
        public FirebaseAuthWeakPasswordException(string message) : base(message) { }
    }

    public class FirebaseAuthInvalidUserException : Java.Lang.Exception
    {
        public FirebaseAuthInvalidUserException(string message) : base(message) { }
    }

    public class FirebaseAuthInvalidCredentialsException : Java.Lang.Exception
    {
        public FirebaseAuthInvalidCredentialsException(string message) : base(message) { }
    }

    public class AuthCredential : Java.Lang.Object
    {
        internal AuthCredential(string provider, string idToken, string accessToken)
        {
            Provider = provider;
            IdToken = idToken;
            AccessToken = accessToken;
        }

        public string Provider { get; }
        internal string IdToken { get; }
        internal string AccessToken { get; }
    }

    public static class GoogleAuthProvider
    {
        public static AuthCredential GetCredential(string idToken, string accessToken)
        {
            return new AuthCredential("google.com", idToken, accessToken);
        }
    }

    /// <summary>A mail the stand-in would have sent: Kind is "reset" or "verify".</summary>
    public class SentMail
    {
        public SentMail(string kind, string email)
        {
            Kind = kind;
            Email = email;
        }

        public string Kind { get; }
        public string Email { get; }
    }

    public class FirebaseUser : Java.Lang.Object
    {
        readonly FirebaseAuth auth;
        readonly string provider;
        string email;
        internal string Password;

        internal FirebaseUser(FirebaseAuth auth, string provider, string email, string password)
        {
            this.auth = auth;
            this.provider = provider;
            this.email = email.ToLowerInvariant();
            Password = password;
            Uid = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 28);
        }

        public string Uid { get; }

        public string Email
        {
            get { lock (auth.Gate) return email; }
        }

        /// <summary>The first entry is the provider the account signs in with.</summary>
        public IList<IUserInfo> ProviderData
        {
            get { return new List<IUserInfo> { new UserInfo(provider) }; }
        }

        internal bool IsPasswordAccount => provider == "password";

        /// <summary>
        /// This stub makes no recent-sign-in check, unlike Firebase, where changing the email can
        /// fail until the user signs in again.
        /// </summary>
        public Tasks.Task UpdateEmailAsync(string newEmail)
        {
            Java.Lang.Exception error = null;
            lock (auth.Gate)
            {
                if (!string.Equals(newEmail, email, StringComparison.OrdinalIgnoreCase))
                {
                    error = FirebaseAuth.CheckEmail(newEmail);
                    if (error == null && auth.Accounts.ContainsKey(newEmail))
                        error = new FirebaseAuthUserCollisionException("The email address is already in use by another account.");
                    if (error == null)
                    {
                        auth.Accounts.Remove(email);
                        auth.Accounts[newEmail] = this;
                        email = newEmail.ToLowerInvariant();
                    }
                }
            }
            return FirebaseAuth.CompleteOnMain<object>(null, error);
        }

        /// <summary>
        /// This stub has no recent-sign-in check, and only the length rule applies.
        /// </summary>
        public Tasks.Task UpdatePasswordAsync(string newPassword)
        {
            Java.Lang.Exception error = FirebaseAuth.CheckPassword(newPassword);
            if (error == null)
            {
                lock (auth.Gate)
                    Password = newPassword;
            }
            return FirebaseAuth.CompleteOnMain<object>(null, error);
        }

        public Tasks.Task ReloadAsync()
        {
            return FirebaseAuth.CompleteOnMain<object>(null, null);
        }

        /// <summary>
        /// This task is finished before it is returned, unlike the other calls in this stub and
        /// unlike Firebase, where it finishes once the mail request is done.
        /// </summary>
        public GmsTask SendEmailVerification()
        {
            FirebaseAuth.KeepMail("verify", Email);
            var task = new GmsTask();
            task.Finish(null, null);
            return task;
        }

        sealed class UserInfo : Java.Lang.Object, IUserInfo
        {
            public UserInfo(string providerId) { ProviderId = providerId; }
            public string ProviderId { get; }
        }
    }

    public class FirebaseAuth : Java.Lang.Object
    {
        const string GoogleTokenPrefix = "google-id-token:";
        static readonly List<SentMail> sentMails = new List<SentMail>();
        internal readonly object Gate = new object();
        internal readonly Dictionary<string, FirebaseUser> Accounts = new Dictionary<string, FirebaseUser>(StringComparer.OrdinalIgnoreCase);
        FirebaseUser currentUser;

        FirebaseAuth() { }

        public static FirebaseAuth Instance { get; } = new FirebaseAuth();

        public static IReadOnlyList<SentMail> SentMails
        {
            get { lock (sentMails) return sentMails.ToArray(); }
        }

        public FirebaseUser CurrentUser
        {
            get { lock (Gate) return currentUser; }
        }

        public void SignOut()
        {
            lock (Gate)
                currentUser = null;
        }

        public Tasks.Task<IAuthResult> CreateUserWithEmailAndPasswordAsync(string email, string password)
        {
            FirebaseUser user = null;
            Java.Lang.Exception error = CheckEmail(email);
            lock (Gate)
            {
                if (error == null && Accounts.ContainsKey(email))
                    error = new FirebaseAuthUserCollisionException("The email address is already in use by another account.");
                if (error == null)
                    error = CheckPassword(password);
                if (error == null)
                {
                    user = new FirebaseUser(this, "password", email, password);
                    Accounts[email] = user;
                    currentUser = user;
                }
            }
            return CompleteOnMain<IAuthResult>(user == null ? null : new AuthResult(user), error);
        }

        public Tasks.Task<IAuthResult> SignInWithEmailAndPasswordAsync(string email, string password)
        {
            FirebaseUser user = null;
            Java.Lang.Exception error = null;
            lock (Gate)
            {
                if (email == null || !Accounts.TryGetValue(email, out user))
                    error = new FirebaseAuthInvalidUserException("There is no user record corresponding to this identifier. The user may have been deleted.");
                else if (!user.IsPasswordAccount || user.Password != password)
                    error = new FirebaseAuthInvalidCredentialsException("The password is invalid or the user does not have a password.");
                else
                    currentUser = user;
            }
            return CompleteOnMain<IAuthResult>(error == null ? new AuthResult(user) : null, error);
        }

        /// <summary>Google ID tokens are "google-id-token:" + email; an unknown email gets a new Google account.</summary>
        public Tasks.Task<IAuthResult> SignInWithCredentialAsync(AuthCredential credential)
        {
            FirebaseUser user = null;
            Java.Lang.Exception error = null;
            string token = credential?.IdToken;
            if (credential?.Provider != "google.com" || token == null || !token.StartsWith(GoogleTokenPrefix, StringComparison.Ordinal)
                || CheckEmail(token.Substring(GoogleTokenPrefix.Length)) != null)
            {
                error = new FirebaseAuthInvalidCredentialsException("The supplied auth credential is malformed or has expired.");
            }
            else
            {
                string email = token.Substring(GoogleTokenPrefix.Length);
                lock (Gate)
                {
                    if (!Accounts.TryGetValue(email, out user))
                    {
                        user = new FirebaseUser(this, "google.com", email, null);
                        Accounts[email] = user;
                    }
                    if (user.IsPasswordAccount)
                    {
                        user = null;
                        error = new FirebaseAuthUserCollisionException("An account already exists with the same email address but different sign-in credentials.");
                    }
                    else
                    {
                        currentUser = user;
                    }
                }
            }
            return CompleteOnMain<IAuthResult>(error == null ? new AuthResult(user) : null, error);
        }

        public Tasks.Task SendPasswordResetEmailAsync(string email)
        {
            bool known;
            lock (Gate)
                known = email != null && Accounts.ContainsKey(email);
            if (known)
                KeepMail("reset", email);
            return CompleteOnMain<object>(null, known ? null : new FirebaseAuthInvalidUserException("There is no user record corresponding to this identifier. The user may have been deleted."));
        }

        /// <summary>
        /// This stub only checks that an @ comes after at least one character, so "a@" passes.
        /// Firebase rejects more malformed addresses.
        /// </summary>
        internal static Java.Lang.Exception CheckEmail(string email)
        {
            if (string.IsNullOrEmpty(email) || email.IndexOf('@') <= 0)
                return new FirebaseAuthInvalidCredentialsException("The email address is badly formatted.");
            return null;
        }

        internal static Java.Lang.Exception CheckPassword(string password)
        {
            if (password == null || password.Length < 6)
                return new FirebaseAuthWeakPasswordException("The given password is invalid. [ Password should be at least 6 characters ]");
            return null;
        }

        internal static void KeepMail(string kind, string email)
        {
            lock (sentMails)
                sentMails.Add(new SentMail(kind, email));
            Console.WriteLine("FirebaseAuth mail: " + kind + " to " + email);
        }

        /// <summary>A task that finishes on the main thread after the caller returns.</summary>
        internal static Tasks.Task<T> CompleteOnMain<T>(T result, Java.Lang.Exception error)
        {
            var source = new Tasks.TaskCompletionSource<T>(Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            Looper.Post(() =>
            {
                if (error == null)
                    source.SetResult(result);
                else
                    source.SetException(error);
            });
            return source.Task;
        }

        sealed class AuthResult : Java.Lang.Object, IAuthResult
        {
            public AuthResult(FirebaseUser user) { User = user; }
            public FirebaseUser User { get; }
        }
    }
}
