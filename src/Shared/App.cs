using Xamarin.Forms;

namespace RunToRace
{
    /// <summary>
    /// The shared app: starts on the login page and sets up the storage at start.
    /// </summary>
    public class App : Application
    {
        public static IParseMethods ParseMethods;
        public static Login.ParseLoginPage myLoginPage;
        public static Login.SignUpPage mySignUpPage;

        /// <summary>True while a run is being recorded.</summary>
        public static bool Running;
        /// <summary>True while a run is being edited.</summary>
        public static bool Editing;

        public App()
        {
            myLoginPage = new Login.ParseLoginPage();
            mySignUpPage = new Login.SignUpPage();
            MainPage = myLoginPage;
        }

        protected override async void OnStart()
        {
            await ParseMethods.InitModule();
        }
    }
}
