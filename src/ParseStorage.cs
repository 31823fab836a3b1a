/*
 * Keeps one user's data in step between device preferences, local files and Firebase, through the
 * shared instance Default. Settings are Preferences-backed properties whose key strings double as
 * child names under users/uid. The save methods write both copies, and a value listener copies
 * server changes back. Runs are mirrored in memory from races/uid, while run details, workouts,
 * training plans and challenges travel as JSON files to Firebase Storage, one transfer per kind at
 * a time. Subscription access rests on a stored end date that is checked against receipt
 * endpoints, and runs export to FIT or GPX for sharing or upload. Most paths need a signed-in
 * user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;

using Android.Content;
using AndroidX.Core.Content;

using Firebase.Auth;
using Firebase.Database;
using Firebase.Storage;
using Firebase.DynamicLinks;

using Xamarin.Forms;
using Xamarin.Essentials;

using Gpx;

using StravaSharp;
using Plugin.CurrentActivity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace RunToRace.Droid
{
    public partial class ParseStorage : Java.Lang.Object,IParseMethods
    {
        /// <summary>
        /// Set while a subscription verification is being started or is running.
        /// DailySubscriptionCheck and CheckSubscriptionState return at once while it is true,
        /// doesUserHaveSubscription keeps an expired user subscribed during it, and
        /// VerifySubscriptions sets it back to false on each of its return paths.
        /// </summary>
        bool bCheckingSubState = false;

        /// <summary>
        /// The exact listener objects are kept so removeListeners can detach them. Null means not
        /// attached, which is the test setupUserListener and setupRunListener use to avoid
        /// registering a second listener.
        /// </summary>
        UserEventChangedListener userEventChangedListener;
        RunEventChangedListener runEventChangedListener;

        /// <summary>
        /// In-memory mirror of races/uid, keyed by run id. saveRace and the snapshot handlers fill
        /// it, DeleteRun and DeleteRunSnapshot remove from it, and LogoutAsync clears it. Every run
        /// query further down reads only this dictionary, never the database.
        /// </summary>
        Dictionary<string, RunEntry> runs;
        /// <summary>
        /// Workouts keyed by id. DecodeWorkOutFile swaps in a whole new dictionary each time
        /// workouts.dat is read, and saveWorkOutsToCloud writes the whole dictionary back, so edits
        /// are always saved as a complete file.
        /// </summary>
        Dictionary<string, WorkoutDetails> workOuts;

        /// <summary>
        /// Child names of one run under races/uid/runId. saveRace writes exactly these keys, and
        /// both snapshot handlers throw on any child name they do not list. Adding a field
        /// therefore means changing the key array, the value array and both handlers together.
        /// </summary>
        const String runStructId = "id";
        const String runStructDistanceId = "distance";
        const String runStructPaceId = "pace";
        const String runStructDurationId = "duration";
        const String runStructDateTimeId = "runDateTime";
        const String runStructTitleId = "title";
        const String runStructNotesId = "notes";
        const String runStructTypeOfRunId = "typeofrun";
        const String runStructPacerResultId = "pacerResult";
        const String runStructPacerDistanceId = "pacerDistance";
        const String runStructRaceUploadedId = "raceUploaded";
        const String runStructRaceRunFileNameId = "runFileName";
        const String runStructDownloadURL = "downloadURL";
        const String runStructDistanceUnitId = "distanceUnit";
        const String runStructPaceUnitId = "paceUnit";
        const String runStructElevationGainId = "elevationgain";
        const String runStructCaloriesId = "calories";
        const String runStructBeatPacerId = "beatpacer";
        const String runStructPacerSpeedId = "pacerSpeed";
        const String runStructMetersTravelledId = "metersTravelled";
        const String runStructTimeInSeconds = "timeInSeconds";
        const String runStructAvgTimeInSeconds = "avgTimeInSeconds";
        const String runStructElevationInMeters = "elevationInMeters";
        const String runStructCaloriesBurned = "caloriesBurned";

        /// <summary>
        /// Busy flag and live task for run file uploads, plus the run download task. The upload
        /// methods refuse to start while the flag is set or uploadTask is non-null. Their success
        /// and failure listeners clear both, so only one run upload is in flight at a time.
        /// </summary>
        bool bUploading;
        UploadTask uploadTask;
        FileDownloadTask downloadTask;

        /// <summary>
        /// Same guard pair for the trainingplans.dat transfer; UploadTrainingPlans and
        /// DownloadTrainingPlans use it the same way the run methods use theirs.
        /// </summary>
        bool bUploadingTraining;
        UploadTask uploadTrainingTask;
        FileDownloadTask downloadTrainingTask;

        /// <summary>
        /// Guard pair for workouts.dat, also reused by the challenge list upload and both challenge
        /// downloads. A workout upload therefore blocks a challenge-list upload, a workout download
        /// blocks challenge downloads, and the other way round.
        /// </summary>
        bool bUploadingWorkouts;
        UploadTask uploadWorkoutsTask;
        FileDownloadTask downloadWorkoutsTask;

        /// <summary>
        /// Date-only pattern for the subscription end date and the last-check date. The readers
        /// parse with TryParseExact, this pattern and the invariant culture, so text in any other
        /// shape does not parse.
        /// </summary>
        string database_date_format = "yyyy-MM-dd";
        string database_datetime_format = "yyyy-MM-dd HH:mm";

        /// <summary>
        /// Raised only by the credential overload of LoginUserAsync, once per attempt. On success
        /// it carries errorCode 0 and bNewUser; on failure it carries errorCode -1 and the
        /// exception text.
        /// </summary>
        public event EventHandler<LoginFeedBack> SignInEventHandler;

        /// <summary>
        /// Built once when the class is first used. With a protected constructor, callers outside
        /// the type reach the class through Default rather than creating their own copy.
        /// </summary>
        private static readonly ParseStorage defaultInstance = new ParseStorage();

        public static ParseStorage Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Each setting below pairs a key string with a property over Xamarin.Essentials
        /// Preferences; the getter's second argument is what comes back until a value is stored.
        /// The key string is also the child name under users/uid, which is how
        /// HandleUserValueChange routes server values back. Renaming a key cuts it off from data
        /// already stored.
        /// </summary>
        String discountCodeId = "discountCode";

        string discountCode
        {
            get
            {
                return Preferences.Get(discountCodeId, string.Empty);
            }
            set
            {
                Preferences.Set(discountCodeId, value);
            }
        }

        String AwardsWonId = "AwardsWon";

        int AwardsWon
        {
            get
            {
                return Preferences.Get(AwardsWonId, 0);
            }
            set
            {
                Preferences.Set(AwardsWonId, value);
            }
        }

        String GymPassId = "GymPass";

        bool GymPass
        {
            get
            {
                return Preferences.Get(GymPassId, false);
            }
            set
            {
                Preferences.Set(GymPassId, value);
            }
        }

        /// <summary>
        /// Falls back to 1, the same value getDefaultUser writes for a new account, so a device
        /// with no stored value and a fresh account agree.
        /// </summary>
        String unitOfMeasureId = "unitOfMeasure";

        int unitOfMeasure
        {
            get
            {
                return Preferences.Get(unitOfMeasureId, 1);
            }
            set
            {
                Preferences.Set(unitOfMeasureId, value);
            }
        }

        String distanceFeedBackConfigId = "distanceFeedBackConfig";

        int distanceFeedBackConfig             {
            get
            {
                return Preferences.Get(distanceFeedBackConfigId, 3);
            }
            set
            {
                Preferences.Set(distanceFeedBackConfigId, value);
            }
        }

        String distanceFeedBackDistanceId = "distanceFeedBackDistance";

        double distanceFeedBackDistance
        {
            get
            {
                return Preferences.Get(distanceFeedBackDistanceId, 1000.00);
            }
            set
            {
                Preferences.Set(distanceFeedBackDistanceId, value);
            }
        }

        /// <summary>
        /// Falls back to 2 here, while getDefaultUser writes 9 for a new account, so the value read
        /// before the first server update can differ from the one stored afterwards.
        /// </summary>
        String pacerAudioFeedBackConfigId = "pacerAudioFeedBackConfig";

        int pacerAudioFeedBackConfig
        {
            get
            {
                return Preferences.Get(pacerAudioFeedBackConfigId, 2);
            }
            set
            {
                Preferences.Set(pacerAudioFeedBackConfigId, value);
            }
        }

        /// <summary>
        /// Falls back to 2 here; a new account is written with 0.
        /// </summary>
        String vibrateFeedbackConfigId = "vibrateFeedbackConfig";

        int vibrateFeedbackConfig
        {
            get
            {
                return Preferences.Get(vibrateFeedbackConfigId, 2);
            }
            set
            {
                Preferences.Set(vibrateFeedbackConfigId, value);
            }
        }

        /// <summary>
        /// Falls back to 300 here; a new account is written with -1.
        /// </summary>
        String pacerSpeedSecondsId = "pacerSpeedSeconds";

        int pacerSpeedSeconds
        {
            get
            {
                return Preferences.Get(pacerSpeedSecondsId, 300);
            }
            set
            {
                Preferences.Set(pacerSpeedSecondsId, value);
            }
        }

        /// <summary>
        /// Race distance and race time both use -1 as their fallback and as a new account's value.
        /// </summary>
        String raceDistanceId = "raceDistance";

        double raceDistance
        {
            get
            {
                return Preferences.Get(raceDistanceId, -1.0);
            }
            set
            {
                Preferences.Set(raceDistanceId, value);
            }
        }

        String raceTimeId = "raceTime";

        int raceTime
        {
            get
            {
                return Preferences.Get(raceTimeId, -1);
            }
            set
            {
                Preferences.Set(raceTimeId, value);
            }
        }

        String timeOrRaceId = "timeOrRace";

        int timeOrRace
        {
            get
            {
                return Preferences.Get(timeOrRaceId, 0);
            }
            set
            {
                Preferences.Set(timeOrRaceId, value);
            }
        }

        String startCountDownId = "startCountDown";

        int startCountDown
        {
            get
            {
                return Preferences.Get(startCountDownId, 0);
            }
            set
            {
                Preferences.Set(startCountDownId, value);
            }
        }

        /// <summary>
        /// The position is kept as two separate keys, so saveLastKnownPosition writes two children
        /// and a listener may briefly see one coordinate updated before the other.
        /// </summary>
        String lastKnownLongitudeId = "lastKnownLongitude";

        double lastKnownLongitude
        {
            get
            {
                return Preferences.Get(lastKnownLongitudeId, 42.6252525);
            }
            set
            {
                Preferences.Set(lastKnownLongitudeId, value);
            }
        }

        String lastKnownLatitudeId = "lastKnownLatitude";

        double lastKnownLatitude
        {
            get
            {
                return Preferences.Get(lastKnownLatitudeId, -1.303582);
            }
            set
            {
                Preferences.Set(lastKnownLatitudeId, value);
            }
        }

        /// <summary>
        /// Falls back to true, matching getDefaultUser, so a user counts as subscribed to email
        /// until a stored value says otherwise.
        /// </summary>
        String emailSubscribedId = "emailSubscribed";

        bool emailSubscribed
        {
            get
            {
                return Preferences.Get(emailSubscribedId, true);
            }
            set
            {
                Preferences.Set(emailSubscribedId, value);
            }
        }

        String emailAddressId = "emailAddress";

        string emailAddress
        {
            get
            {
                return Preferences.Get(emailAddressId, string.Empty);
            }
            set
            {
                Preferences.Set(emailAddressId, value);
            }
        }

        String UserGrantedPermissionsId = "UserGrantedPermissions";

        bool UserGrantedPermissions
        {
            get
            {
                return Preferences.Get(UserGrantedPermissionsId, false);
            }
            set
            {
                Preferences.Set(UserGrantedPermissionsId, value);
            }
        }

        String sprintFinishEnabledId = "sprintFinishEnabled";

        bool sprintFinishEnabled
        {
            get
            {
                return Preferences.Get(sprintFinishEnabledId, false);
            }
            set
            {
                Preferences.Set(sprintFinishEnabledId, value);
            }
        }

        /// <summary>
        /// autoLockId holds the setting. autoLockIdII names a second server child that
        /// HandleUserValueChange recognises and skips, so that child's value never reaches the
        /// autoLock property.
        /// </summary>
        String autoLockId = "autoLock";
        String autoLockIdII = "autoLockId";

        bool autoLock
        {
            get
            {
                return Preferences.Get(autoLockId, false);
            }
            set
            {
                Preferences.Set(autoLockId, value);
            }
        }

        String freeTrialId = "freeTrialId";

        bool freeTrial
        {
            get
            {
                return Preferences.Get(freeTrialId, false);
            }
            set
            {
                Preferences.Set(freeTrialId, value);
            }
        }

        String segmentFeedBackTypeId = "segmentFeedBackTypeId";

        int segmentFeedBackType
        {
            get
            {
                return Preferences.Get(segmentFeedBackTypeId, 0);
            }
            set
            {
                Preferences.Set(segmentFeedBackTypeId, value);
            }
        }


        String timeFeedBackMinutesId = "timeFeedBackMinutesId";

        int timeFeedBackMinutes
        {
            get
            {
                return Preferences.Get(timeFeedBackMinutesId, 5);
            }
            set
            {
                Preferences.Set(timeFeedBackMinutesId, value);
            }
        }

        String sprintFinishDistanceId = "sprintFinishDistance";

        double sprintFinishDistance
        {
            get
            {
                return Preferences.Get(sprintFinishDistanceId, 250.0);
            }
            set
            {
                Preferences.Set(sprintFinishDistanceId, value);
            }
        }


        /// <summary>
        /// Falls back to true here, while getDefaultUser writes false for a new account.
        /// </summary>
        String autoPauseId = "autoPause";

        bool autoPause
        {
            get
            {
                return Preferences.Get(autoPauseId, true);
            }
            set
            {
                Preferences.Set(autoPauseId, value);
            }
        }


        String autoStartId = "autoStart";

        bool autoStart
        {
            get
            {
                return Preferences.Get(autoStartId, false);
            }
            set
            {
                Preferences.Set(autoStartId, value);
            }
        }

        String autoStartSpeedId = "autoStartSpeed";

        int autoStartSpeed
        {
            get
            {
                return Preferences.Get(autoStartSpeedId, 0);
            }
            set
            {
                Preferences.Set(autoStartSpeedId, value);
            }
        }


        String audioOptionsId = "audioOptions";

        int audioOptions
        {
            get
            {
                return Preferences.Get(audioOptionsId, 0);
            }
            set
            {
                Preferences.Set(audioOptionsId, value);
            }
        }

        /// <summary>
        /// Falls back to 0 here, while a new account is written with 1.
        /// </summary>
        String pacerUnitMeasurementId = "pacerUnitMeasurement";

        int pacerUnitMeasurement
        {
            get
            {
                return Preferences.Get(pacerUnitMeasurementId, 0);
            }
            set
            {
                Preferences.Set(pacerUnitMeasurementId, value);
            }
        }


        String athleteProfileSetId = "athleteProfileSet";

        bool athleteProfileSet
        {
            get
            {
                return Preferences.Get(athleteProfileSetId, false);
            }
            set
            {
                Preferences.Set(athleteProfileSetId, value);
            }
        }


        String nameId = "name";

        string Name
        {
            get
            {
                return Preferences.Get(nameId, string.Empty);
            }
            set
            {
                Preferences.Set(nameId, value);
            }
        }

        String ageId = "age";

        int age
        {
            get
            {
                return Preferences.Get(ageId, -1);
            }
            set
            {
                Preferences.Set(ageId, value);
            }
        }

        /// <summary>
        /// Height and weight are each kept in two units as independent values plus a type selector.
        /// Nothing in this class converts between the units, so each unit's value changes only when
        /// that value itself is saved.
        /// </summary>
        String heightInCmsId = "heightInCms";

        double heightInCms
        {
            get
            {
                return Preferences.Get(heightInCmsId, -1.0);
            }
            set
            {
                Preferences.Set(heightInCmsId, value);
            }
        }

        String heightInInchesId = "heightInInches";

        double heightInInches
        {
            get
            {
                return Preferences.Get(heightInInchesId, -1.0);
            }
            set
            {
                Preferences.Set(heightInInchesId, value);
            }
        }

        String heightTypeId = "heightType";

        int heightType
        {
            get
            {
                return Preferences.Get(heightTypeId, 0);
            }
            set
            {
                Preferences.Set(heightTypeId, value);
            }
        }



        String weightInKgsId = "weightInKgs";

        double weightInKgs
        {
            get
            {
                return Preferences.Get(weightInKgsId, -1.0);
            }
            set
            {
                Preferences.Set(weightInKgsId, value);
            }
        }

        String weightInLbsId = "weightInLbs";

        double weightInLbs
        {
            get
            {
                return Preferences.Get(weightInLbsId, -1.0);
            }
            set
            {
                Preferences.Set(weightInLbsId, value);
            }
        }


        String weightTypeId = "weightType";

        int weightType
        {
            get
            {
                return Preferences.Get(weightTypeId, 0);
            }
            set
            {
                Preferences.Set(weightTypeId, value);
            }
        }

        String sexId = "sex";

        int sex
        {
            get
            {
                return Preferences.Get(sexId, 0);
            }
            set
            {
                Preferences.Set(sexId, value);
            }
        }

        /// <summary>
        /// Counts background verifications started by doesUserHaveSubscription since the end date
        /// was last written. setSubscriptionEndDate resets it to 0, and once it reaches 20 an
        /// expired date is cleared instead of being checked again.
        /// </summary>
        String numSubscriptionChecks = "numSubscriptionChecks";

        int numSubscriptionCheckTests
        {
            get
            {
                return Preferences.Get(numSubscriptionChecks, 0);
            }
            set
            {
                Preferences.Set(numSubscriptionChecks, value);
            }
        }

        /// <summary>
        /// Subscription end date as text in database_date_format, or empty when there is none;
        /// every reader treats fewer than 4 characters as no subscription.
        /// </summary>
        String subscriptionDateId = "subscriptionDate";

        string subscriptionDateString
        {
            get
            {
                return Preferences.Get(subscriptionDateId, string.Empty);
            }
            set
            {
                Preferences.Set(subscriptionDateId, value);
            }
        }

        /// <summary>
        /// Day of the last daily verification, in the same format; DailySubscriptionCheck compares
        /// its day of year with today's to decide whether to check again.
        /// </summary>
        String dateCheckStringId = "dateCheckString";

        string dateCheckString
        {
            get
            {
                return Preferences.Get(dateCheckStringId, string.Empty);
            }
            set
            {
                Preferences.Set(dateCheckStringId, value);
            }
        }

        /// <summary>
        /// The receipt and purchase values from here down are mirrored from users/uid by
        /// HandleUserValueChange and written by StorePurchaseDetails and the set methods near the
        /// end. VerifySubscriptions chooses the store from storePurchasedFromSaved and sends the
        /// matching signed data.
        /// </summary>
        String iTunesSignedId = "iTunesSignedData";

        string iTunesSignedDataSaved
        {
            get
            {
                return Preferences.Get(iTunesSignedId, string.Empty);
            }
            set
            {
                Preferences.Set(iTunesSignedId, value);
            }
        }

        String storePurchasedId = "storePurchasedFrom";

        string storePurchasedFromSaved
        {
            get
            {
                return Preferences.Get(storePurchasedId, string.Empty);
            }
            set
            {
                Preferences.Set(storePurchasedId, value);
            }
        }

        String playSignedDataId = "playSignedData";

        string playSignedDataSaved
        {
            get
            {
                return Preferences.Get(playSignedDataId, string.Empty);
            }
            set
            {
                Preferences.Set(playSignedDataId, value);
            }
        }

        String playSignatureId = "playSignature";

        string playSignatureSaved
        {
            get
            {
                return Preferences.Get(playSignatureId, string.Empty);
            }
            set
            {
                Preferences.Set(playSignatureId, value);
            }
        }

        String playTransactionId = "playTransactionId";

        string playTransactionSaved
        {
            get
            {
                return Preferences.Get(playTransactionId, string.Empty);
            }
            set
            {
                Preferences.Set(playTransactionId, value);
            }
        }

        String playProductId = "playProductId";

        string playProductSaved
        {
            get
            {
                return Preferences.Get(playProductId, string.Empty);
            }
            set
            {
                Preferences.Set(playProductId, value);
            }
        }

        String numberOfMonthsPurchasedId = "numberOfMonthsPurchased";

        int numberOfMonthsPurchased
        {
            get
            {
                return Preferences.Get(numberOfMonthsPurchasedId, 0);
            }
            set
            {
                Preferences.Set(numberOfMonthsPurchasedId, value);
            }
        }


        /// <summary>
        /// Reports the run-upload busy flag, which stays true from the start of a run upload until
        /// its success or failure listener fires.
        /// </summary>
        public bool UploadingRun()
        {
            return bUploading;
        }

        /// <summary>
        /// Protected, so the class is reached through Default. It only resets in-memory state and
        /// makes no Firebase call, since no user may be signed in when the type is first used.
        /// </summary>
        protected ParseStorage()
        {
            Console.WriteLine("Init Parse.");

            bUploading = false;
            bUploadingTraining = false;
            bUploadingWorkouts = false;
            bCheckingSubState = false;

            runs = new Dictionary<string, RunEntry>();
            workOuts = new Dictionary<string, WorkoutDetails>();

            // The current directory never equals this string in practice, so none of these
            // calendars is built at run time. The block only makes the code refer to the calendar
            // types, which keeps a linker that trims unused types from removing them.
            if (System.Environment.CurrentDirectory == "_never_POSSIBLE_")
            {
                new System.Globalization.ChineseLunisolarCalendar();
                new System.Globalization.HebrewCalendar();
                new System.Globalization.HijriCalendar();
                new System.Globalization.JapaneseCalendar();
                new System.Globalization.JapaneseLunisolarCalendar();
                new System.Globalization.KoreanCalendar();
                new System.Globalization.KoreanLunisolarCalendar();
                new System.Globalization.PersianCalendar();
                new System.Globalization.TaiwanCalendar();
                new System.Globalization.TaiwanLunisolarCalendar();
                new System.Globalization.ThaiBuddhistCalendar();
                new System.Globalization.UmAlQuraCalendar();
            };
        }

        /// <summary>
        /// Start-up hook: listeners are attached only when Firebase already has a signed-in user,
        /// because both listener setups build their references from that user's uid. Task.Yield
        /// makes the rest run as a continuation instead of synchronously inside the caller.
        /// </summary>
        public async Task InitModule()
        {
            await Task.Yield();
            Console.WriteLine("Init Is User Logged In.");
            if (IsUserLoggedIn())
            {
                Console.WriteLine("Yes, Init SetupListeners.");
                setupListeners();
            }
            else
            {
                Console.WriteLine("No, Init Says Not Logged In.");
            };
        }

        /// <summary>
        /// Changes the signed-in user's email in Firebase Auth. errorMessage is null on success and
        /// carries the exception text on failure, which is also logged. CurrentUser is used without
        /// a check, so a signed-in user is a precondition. The address kept in the emailAddress
        /// preference is not changed here.
        /// </summary>
        public async Task<LoginFeedBack> ChangeEmailAddress(string newEmail)
        {
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;
            LoginFeedBack feedback = new LoginFeedBack();

            try
            {
                await user.UpdateEmailAsync(newEmail);
                feedback.errorCode = 0;
                feedback.errorMessage = null;
                return feedback;
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                Console.Error.WriteLine("ERROR {0}", e.Message);
                feedback.errorCode = 0;
                feedback.errorMessage = e.Message;
                return feedback;
            }
        }

        /// <summary>
        /// Same shape as ChangeEmailAddress, but for the password; the new password goes straight
        /// to Firebase Auth and nothing is stored locally.
        /// </summary>
        public async Task<LoginFeedBack> ChangePassword(string newPassword)
        {
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;
            LoginFeedBack feedback = new LoginFeedBack();

            try
            {
                await user.UpdatePasswordAsync(newPassword);
                feedback.errorCode = 0;
                feedback.errorMessage = null;
                return feedback;
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                Console.Error.WriteLine("ERROR {0}", e.Message);
                feedback.errorCode = 0;
                feedback.errorMessage = e.Message;
                return feedback;
            }
        }

        /// <summary>
        /// The address is lowercased before the reset request, as sign-up and email sign-in also
        /// lowercase it, so mixed-case input reaches the same account. Unlike the other feedback
        /// methods, success carries a confirmation text in errorMessage instead of null.
        /// </summary>
        public async Task<LoginFeedBack> ForgotPassword(string emailaddress)
        {
            LoginFeedBack feedback = new LoginFeedBack();

            try
            {
                await Task.Yield();
                await FirebaseAuth.Instance.SendPasswordResetEmailAsync(emailaddress.ToLower());
                feedback.errorCode = 0;
                feedback.errorMessage = "Reset Password Email Sent";
                return feedback;
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                Console.Error.WriteLine("ERROR {0}", e.Message);
                feedback.errorCode = 0;
                feedback.errorMessage = e.Message;
                return feedback;
            }
        }

        /// <summary>
        /// The permissions flag is local to the device; getDefaultUser clears it when a new account
        /// is filled with defaults.
        /// </summary>
        public bool IsUserSetup()
        {
            return UserGrantedPermissions;
        }
        public void UserSetup(bool bStatus)
        {
            UserGrantedPermissions = bStatus;
        }

        /// <summary>
        /// Firebase uid of the signed-in user, or an empty string when nobody is signed in.
        /// </summary>
        public string getParseUserID()
        {
            if (IsUserLoggedIn())
            {
                return FirebaseAuth.Instance.CurrentUser.Uid;
            }
            return string.Empty;
        }

        /// <summary>
        /// Only the first provider entry is checked. "password" or "firebase" counts as a direct
        /// login; any other provider id gives false, and so does having no user.
        /// </summary>
        public bool IsLoginDirect()
        {
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;
            if (user == null) return false;
            string providerId = user.ProviderData.First().ProviderId;
            if (providerId.Equals("password"))
            {
                return true;
            }
            if (providerId.Equals("firebase"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Signed in means Firebase Auth holds a current user; no token refresh or network call is
        /// made.
        /// </summary>
        public bool IsUserLoggedIn()
        {
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;

            if (user != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the end date days ahead of now and flags it as a trial. The date is stored without
        /// its time, so with days = 7 access lasts through the whole seventh day, because
        /// doesUserHaveSubscription compares dates only. Once that day passes, a trial is cleared
        /// at once instead of being checked against a store.
        /// </summary>
        public void saveTrialPeriod(int days)
        {
            DateTime trialDate = DateTime.Now;
            trialDate = trialDate.AddDays(days);
            saveSubscriptionDate(trialDate);
            Preferences.Set("subTrial", true);
        }

        /// <summary>
        /// Whole days between now and the stored end date, which parses as midnight. With the end
        /// date three days ahead and the time now 18:00, the span is 2.25 days and the cast
        /// truncates it to 2. An end date of today gives 0, yesterday gives -1, and no stored date
        /// gives 0.
        /// </summary>
        public int DaysTillSubscriptionEnds()
        {
            if (subscriptionDateString == null || subscriptionDateString.Length < 4)
            {
                return 0;
            }
            DateTime parseResult;

            // A failed parse leaves parseResult at DateTime.MinValue, so a malformed stored date
            // yields a very large negative count rather than an error.
            DateTime.TryParseExact(subscriptionDateString, database_date_format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parseResult);
            DateTime endDate = parseResult;
            return (int)((endDate - DateTime.Now).TotalDays);
        }

        /// <summary>
        /// Stores only the date part in database_date_format, dropping the time of day.
        /// </summary>
        void saveSubscriptionDate(DateTime date)
        {
            string dateString = date.ToString(database_date_format);
            setSubscriptionEndDate(dateString);
        }

        /// <summary>
        /// With state true, the end date becomes seven days from now and months is stored as given.
        /// With state false, the end date is cleared and months is stored as 0. The database writes
        /// are not awaited; the method only waits a fixed 100 ms.
        /// </summary>
        public async Task UserPurchasedSubscription(bool state, int months)
        {
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;
            string dateString;
            DateTime date = DateTime.Now;
            if (state)
            {
                date = date.AddDays(7);
                dateString = date.ToString(database_date_format);
            }
            else
            {
                date = date.AddDays(-1);
                months = 0;
                dateString = string.Empty;
            };

            setSubscriptionEndDate(dateString);
            setNumberOfMonthsPurchased(months);
            await Task.Delay(100);
        }

        /// <summary>
        /// Local preference first, then the users/uid child. The database write is not awaited, and
        /// the value listener later copies the server value back into the same preference.
        /// </summary>
        void setNumberOfMonthsPurchased(int newValue)
        {
            numberOfMonthsPurchased = newValue;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(numberOfMonthsPurchasedId).SetValue(newValue);
        }

        /// <summary>
        /// Every change of the end date goes through here, including the empty string that cancels
        /// a subscription. It therefore also resets numSubscriptionCheckTests, giving
        /// doesUserHaveSubscription a fresh allowance of 20 verification attempts.
        /// </summary>
        void setSubscriptionEndDate(string date)
        {
            subscriptionDateString = date;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(subscriptionDateId).SetValue(date);
            numSubscriptionCheckTests = 0;
        }

        /// <summary>
        /// The trial and trial-offer flags live only in device preferences and are never written to
        /// users/uid, so they do not follow the user to another device.
        /// </summary>
        public bool isSubscriptionTrial()
        {
            return Preferences.Get("subTrial", false);
        }

        public bool HasUserHadSubscriptionTrialOffer()
        {
            return Preferences.Get("trialOffer", false);
        }

        public void SetUserHadSubscriptionTrialOffer(bool offerStatus)
        {
            Preferences.Set("trialOffer", offerStatus);
        }

        /// <summary>
        /// Decides access from the stored end date alone, with no network call of its own; an end
        /// date of today or later means subscribed. Calling it can write: a lapsed trial or an
        /// exhausted check allowance clears the date, and a lapsed paid date may start a background
        /// verification.
        /// </summary>
        public bool doesUserHaveSubscription()
        {
            if (!IsUserLoggedIn())
            {
                return false;
            }
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;

            if (subscriptionDateString == null || subscriptionDateString.Length < 4)
            {
                return false;
            }
            DateTime parseResult;

            DateTime.TryParseExact(subscriptionDateString, database_date_format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parseResult);
            DateTime endDate = parseResult;

            // Only the date parts are compared, so the end day itself still counts as subscribed.
            if (endDate.Date < DateTime.Now.Date)
            {
                // End Of Subscription Date.
                if (isSubscriptionTrial())
                {
                    // A lapsed trial ends at once: the date and the trial flag are cleared without
                    // asking any store.
                    setSubscriptionEndDate(string.Empty);
                    Preferences.Set("subTrial", false);
                    return false;
                }
                // A verification already in flight may still extend the date, so access is kept
                // until it reports.
                if (bCheckingSubState)
                {
                    return true;
                };
                // Grace period for a lapsed paid date. With the counter at 0 after the date was
                // written, calls one to twenty that find no check running each start one and keep
                // access. The next such call clears the date and returns false, unless a check has
                // meanwhile written a new date and reset the counter.
                if (numSubscriptionCheckTests < 20)
                {
                    CheckSubscriptionState();
                    return true;
                }
                setSubscriptionEndDate(string.Empty);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Wraps the .NET exception as a Java Throwable for Crashlytics; the catch blocks in this
        /// class reach it through App.ParseMethods.
        /// </summary>
        public void LogException(Exception ex)
        {
            Crashlytics.Crashlytics.LogException(Java.Lang.Throwable.FromException(ex));
        }

        /// <summary>
        /// The event is dropped when MainActivity has no analytics instance yet; a failure while
        /// logging is reported to Crashlytics instead of being thrown.
        /// </summary>
        public void LogEvent(string message)
        {
            try
            {
                if (MainActivity.firebaseAnalytics != null)
                {
                    MainActivity.firebaseAnalytics.LogEvent(message, null);
                }
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                System.Console.Write(e.ToString());
            }
        }

        /// <summary>
        /// A null extraData becomes the signed-in user's uid, so calling without data needs a
        /// signed-in user. The value travels as one string parameter named paramName.
        /// </summary>
        public void LogEvent(string message, string paramName, string extraData)
        {
            if (extraData == null)
            {
                extraData = FirebaseAuth.Instance.CurrentUser.Uid;
            }

            try
            {
                if (MainActivity.firebaseAnalytics != null)
                {
                    Android.OS.Bundle bundle = new Android.OS.Bundle();
                    bundle.PutString(paramName, extraData);
                    MainActivity.firebaseAnalytics.LogEvent(message, bundle);
                }
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                System.Console.Write(e.ToString());
            }
        }

        /// <summary>
        /// Sign-in with a provider credential that returns at once: the work runs on the main
        /// thread, and the outcome reaches callers only through SignInEventHandler.
        /// </summary>
        public void LoginUserAsync(AuthCredential cred)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                LoginFeedBack feedback = new LoginFeedBack();

                try
                {
                    await FirebaseAuth.Instance.SignInWithCredentialAsync(cred);
                    await Task.Yield();

                    feedback.errorCode = 0;
                    feedback.bNewUser = false;
                    feedback.errorMessage = null;

                    DatabaseReference usersRef = FirebaseDatabase.Instance.GetReference("users");
                    FirebaseUser user = FirebaseAuth.Instance.CurrentUser;

                    // One-time read of users/uid/heightType. The bool the listener puts into tcs
                    // decides bNewUser, with false marking a new account. saveUser writes
                    // heightType for every profile it stores.
                    var tcs = new TaskCompletionSource<bool>();
                    usersRef.Child(user.Uid).Child(heightTypeId).AddListenerForSingleValueEvent(new NodeExistsSingleEventListener(tcs));
                    bool bExists = await tcs.Task;
                    if (!bExists)
                    {
                        feedback.bNewUser = true;
                    }
                    else 
                    {
                        feedback.bNewUser = false;
                    };
                    // Listeners are registered before the event is raised, although their first
                    // data may not have arrived when handlers run.
                    setupListeners();
                    AssignCrashlytics();
                    await Task.Yield();

                    // Copying the delegate to a local before the null test means an unsubscribe in
                    // between cannot cause a null call.
                    var handler = SignInEventHandler;

                    if (handler != null)
                    {
                        handler(this, feedback);
                    }
                }
                catch (Exception e)
                {
                    App.ParseMethods.LogException(e);
                    Console.Error.WriteLine("ERROR {0}", e.Message);

                    feedback.errorCode = -1;
                    feedback.bNewUser = false;
                    feedback.errorMessage = e.Message;

                    var handler = SignInEventHandler;

                    if (handler != null)
                    {
                        handler(this, feedback);
                    }
                }
            });
        }

        /// <summary>
        /// Email and password sign-in that returns its feedback directly rather than raising
        /// SignInEventHandler. bNewUser is false on both paths because no profile check is made.
        /// </summary>
        public async Task<LoginFeedBack> LoginUserAsync(User user)
        {
            LoginFeedBack feedback = new LoginFeedBack();

            try
            {
                // The email is lowercased so sign-in matches the lowercased address used at
                // sign-up.
                await FirebaseAuth.Instance.SignInWithEmailAndPasswordAsync(user.Email.ToLower(), user.Password);

                AssignCrashlytics();
                setupListeners();
                await Task.Yield();
                feedback.errorCode = 0;
                feedback.bNewUser = false;
                feedback.errorMessage = null;

                return feedback;
            }
            catch(Exception e)
            {
                App.ParseMethods.LogException(e);
                Console.Error.WriteLine("ERROR {0}", e.Message);
                feedback.errorCode = -1;
                feedback.bNewUser = false;
                feedback.errorMessage = e.Message;

                return feedback;
            }
        }

        /// <summary>
        /// Listeners are removed before SignOut because removeListeners builds its references from
        /// the current user's uid, which is gone after sign-out. Runs are cleared so a following
        /// account starts empty. An exception skips the remaining steps and is logged, not
        /// rethrown.
        /// </summary>
        public async Task LogoutAsync()
        {
            try
            {
                removeListeners();
                runs.Clear();
                FirebaseAuth.Instance.SignOut();
            }
            catch(Exception e)
            {
                App.ParseMethods.LogException(e);
                Console.Error.WriteLine("ERROR {0}", e.Message);
                // Do Nothing, Move On.
            };
            await Task.Delay(10);
        }

        /// <summary>
        /// Reloads the Firebase user's profile data when signed in; a failed reload is only logged,
        /// leaving the cached user as it was.
        /// </summary>
        public async Task refreshUser()
        {
            if (IsUserLoggedIn())
            {
                try
                {
                    await FirebaseAuth.Instance.CurrentUser.ReloadAsync();
                }
                catch(Exception e)
                {
                    App.ParseMethods.LogException(e);
                }
            }
        }

        /// <summary>
        /// Same writes as saveEmailSubscribed, followed by a fixed 100 ms wait instead of awaiting
        /// the database.
        /// </summary>
        public async Task setUserEmailSubscribedState(bool subscribed)
        {
            emailSubscribed = subscribed;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(emailSubscribedId).SetValue(subscribed);
            await Task.Delay(100);
        }

        /// <summary>
        /// Creating the account also signs the new user in, which getUserRootNode needs for the
        /// writes that follow. The passed settings are stored, free trial and auto-lock are forced
        /// off, listeners are attached and a verification email is requested. That request is not
        /// awaited, so its failure does not reach the feedback.
        /// </summary>
        public async Task<LoginFeedBack> SignUpUserAsync(User passedUser)
        {
            LoginFeedBack feedback = new LoginFeedBack();

            try
            {
                // Lowercased like every other email this class sends to Firebase Auth.
                await FirebaseAuth.Instance.CreateUserWithEmailAndPasswordAsync(passedUser.Email.ToLower(), passedUser.Password);
                saveUser(passedUser);

                // Newly Created User, No Free Trial, No Auto Lock.
                saveFreeTrial(false);
                saveAutoLock(false);
                setupListeners();
                FirebaseAuth.Instance.CurrentUser.SendEmailVerification();
                feedback.errorCode = 0;
                feedback.bNewUser = true;
                feedback.errorMessage = null;

                return feedback;
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                Console.Error.WriteLine("ERROR {0}", e.Message);
                feedback.errorCode = -1;
                feedback.bNewUser = false;
                feedback.errorMessage = e.Message;

                return feedback;
            }
        }

        public bool UserEmailSubscribedState()
        {
            return emailSubscribed;
        }

        /// <summary>
        /// Builds a User from the local preference copies only, so it reflects whatever the save
        /// methods or HandleUserValueChange stored last. A setting never stored comes back as its
        /// getter fallback. Subscription and purchase values are not included.
        /// </summary>
        public User getUser()
        {
            User newUser = new User();
            newUser.unitOfMeasure = unitOfMeasure;
            newUser.awardsWon = AwardsWon;
            newUser.gymPass = GymPass;
            newUser.distanceFeedBackConfig = distanceFeedBackConfig;
            newUser.distanceFeedBackDistance = distanceFeedBackDistance;
            newUser.pacerAudioFeedBackConfig = pacerAudioFeedBackConfig;
            newUser.vibrateFeedbackConfig = vibrateFeedbackConfig;
            newUser.pacerSpeedSeconds = pacerSpeedSeconds;
            newUser.raceDistance = raceDistance;
            newUser.raceTime = raceTime;
            newUser.timeOrRace = timeOrRace;
            newUser.lastKnownPosition = new RunPosition(lastKnownLatitude, lastKnownLongitude);

            newUser.startCountDown = startCountDown;
            newUser.bEmailSubscribed = emailSubscribed;

            newUser.autoPause = autoPause;
            newUser.autoStart = autoStart;
            newUser.autoStartSpeed = autoStartSpeed;
            newUser.audioOptions = audioOptions;
            newUser.pacerUnitMeasurement = pacerUnitMeasurement;
            newUser.sprintFinishEnabled = sprintFinishEnabled;
            newUser.freeTrial = freeTrial;
            newUser.autoLock = autoLock;

            newUser.segmentFeedBackType = segmentFeedBackType;
            newUser.timeFeedBackMinutes = timeFeedBackMinutes;
            newUser.sprintFinishDistance = sprintFinishDistance;

            newUser.athleteProfileSet = athleteProfileSet;
            newUser.age = age;
            newUser.name = Name;
            newUser.heightInCms = heightInCms;
            newUser.heightInInches = heightInInches;
            newUser.weightInKgs = weightInKgs;
            newUser.weightInLbs = weightInLbs;
            newUser.weightType = weightType;
            newUser.heightType = heightType;
            newUser.sex = sex;

            newUser.Email = emailAddress;

            return newUser;
        }

        /// <summary>
        /// Both setups skip when their listener field is already set, so every login path can call
        /// this without stacking duplicate listeners.
        /// </summary>
        private void setupListeners()
        {
            setupUserListener();
            setupRunListener();
        }

        /// <summary>
        /// users/uid for the signed-in user. With no user, reading Uid throws, so every save method
        /// needs a signed-in user.
        /// </summary>
        DatabaseReference getUserRootNode()
        {
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;

            DatabaseReference usersRef = FirebaseDatabase.Instance.GetReference("users");

            return usersRef.Child(user.Uid);
        }

        /// <summary>
        /// Detaches both listeners and cancels every transfer task still held. The listener fields
        /// are nulled so setupListeners can attach fresh ones after the next login; the busy flags
        /// and task fields are not reset here.
        /// </summary>
        private void removeListeners()
        {
            DatabaseReference usersRef = getUserRootNode();

            usersRef.RemoveEventListener(userEventChangedListener);

            DatabaseReference racesRef = getRacesNode();

            racesRef.RemoveEventListener(runEventChangedListener);

            userEventChangedListener = null;
            runEventChangedListener = null;

            if (uploadTask != null)
            {
                uploadTask.Cancel();
            }
            if (uploadTrainingTask != null)
            {
                uploadTrainingTask.Cancel();
            }
            if (uploadWorkoutsTask != null)
            {
                uploadWorkoutsTask.Cancel();
            }
            if(downloadWorkoutsTask != null)
            {
                downloadWorkoutsTask.Cancel();
            }
            if (downloadTask != null)
            {
                downloadTask.Cancel();
            }
            if (downloadTrainingTask != null)
            {
                downloadTrainingTask.Cancel();
            }
        }

        /// <summary>
        /// KeepSynced(true) keeps races/uid cached and up to date on the device even without an
        /// active query. The child listener receives one snapshot per run node, the shape that
        /// HandleRunSnapshot and HandleRunChangeSnapshot read through snapshot.Key.
        /// </summary>
        private void setupRunListener()
        {
            if (runEventChangedListener == null)
            {
                DatabaseReference racesRef = getRacesNode();

                runEventChangedListener = new RunEventChangedListener();

                racesRef.KeepSynced(true);
                racesRef.AddChildEventListener(runEventChangedListener);
            }
        }

        /// <summary>
        /// A value listener receives the whole users/uid node once on attach and again after every
        /// change beneath it, including this app's own writes. That is the shape
        /// HandleUserValueChange walks.
        /// </summary>
        private void setupUserListener()
        {
            if (userEventChangedListener == null)
            {
                DatabaseReference userRef = getUserRootNode();
                userEventChangedListener = new UserEventChangedListener();
                userRef.AddValueEventListener(userEventChangedListener);
            }
        }

        private void AssignCrashlytics()
        {
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;
        }

        /// <summary>
        /// Copies each recognised child of users/uid into its preference property; any other child
        /// name is passed over. A node with no children is treated as a new account and filled with
        /// defaults. Any exception, such as a value whose type its converter cannot cast, detaches
        /// the listeners and signs the user out.
        /// </summary>
        public void HandleUserValueChange(DataSnapshot snapshot)
        {
            try
            {
                if (snapshot != null)
                {
                    if (snapshot.ChildrenCount > 0)
                    {

                        // Next is called before HasNext is ever tested, which is only safe because
                        // ChildrenCount was found to be above zero.
                        Java.Util.IIterator childIt = snapshot.Children.Iterator();
                        do
                        {
                            DataSnapshot childSnapshot = (childIt.Next() as DataSnapshot);
                            if (childSnapshot.Key == unitOfMeasureId)
                            {
                                unitOfMeasure = convertObjToInt(childSnapshot.Value);
                                // continue inside a do-while jumps to the HasNext test, so each
                                // matched key moves straight on to the next child.
                                continue;
                            }
                            if (childSnapshot.Key == AwardsWonId)
                            {
                                AwardsWon = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == GymPassId)
                            {
                                GymPass = convertObjToBool(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == discountCodeId)
                            {
                                discountCode = convertObjToString(childSnapshot.Value);
                                continue;
                            }

                            if (childSnapshot.Key == distanceFeedBackConfigId)
                            {
                                distanceFeedBackConfig = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == distanceFeedBackDistanceId)
                            {
                                distanceFeedBackDistance = convertObjToDouble(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == pacerAudioFeedBackConfigId)
                            {
                                pacerAudioFeedBackConfig = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == vibrateFeedbackConfigId)
                            {
                                vibrateFeedbackConfig = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == pacerSpeedSecondsId)
                            {
                                pacerSpeedSeconds = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == raceDistanceId)
                            {
                                raceDistance = convertObjToDouble(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == raceTimeId)
                            {
                                raceTime = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == timeOrRaceId)
                            {
                                timeOrRace = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == lastKnownLongitudeId)
                            {
                                lastKnownLongitude = convertObjToDouble(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == lastKnownLatitudeId)
                            {
                                lastKnownLatitude = convertObjToDouble(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == startCountDownId)
                            {
                                startCountDown = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == emailSubscribedId)
                            {
                                emailSubscribed = convertObjToBool(childSnapshot.Value);
                                continue;
                            }

                            if (childSnapshot.Key == autoPauseId)
                            {
                                autoPause = convertObjToBool(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == autoStartId)
                            {
                                autoStart = convertObjToBool(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == autoStartSpeedId)
                            {
                                autoStartSpeed = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == audioOptionsId)
                            {
                                audioOptions = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == pacerUnitMeasurementId)
                            {
                                pacerUnitMeasurement = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == sprintFinishEnabledId)
                            {
                                sprintFinishEnabled = convertObjToBool(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == freeTrialId)
                            {
                                freeTrial = convertObjToBool(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == autoLockId)
                            {
                                autoLock = convertObjToBool(childSnapshot.Value);
                                continue;
                            }
                            // This server child is recognised, but its value is not read.
                            if (childSnapshot.Key == autoLockIdII)
                            {
                                continue;
                            }
                            if (childSnapshot.Key == segmentFeedBackTypeId)
                            {
                                segmentFeedBackType = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == timeFeedBackMinutesId)
                            {
                                timeFeedBackMinutes = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == sprintFinishDistanceId)
                            {
                                sprintFinishDistance = convertObjToDouble(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == emailAddressId)
                            {
                                emailAddress = convertObjToString(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == athleteProfileSetId)
                            {
                                athleteProfileSet = convertObjToBool(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == nameId)
                            {
                                Name = convertObjToString(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == ageId)
                            {
                                age = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == heightInCmsId)
                            {
                                heightInCms = convertObjToDouble(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == weightInKgsId)
                            {
                                weightInKgs = convertObjToDouble(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == heightInInchesId)
                            {
                                heightInInches = convertObjToDouble(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == weightInLbsId)
                            {
                                weightInLbs = convertObjToDouble(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == weightTypeId)
                            {
                                weightType = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == heightTypeId)
                            {
                                heightType = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == sexId)
                            {
                                sex = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                            // Subscription and purchase values arrive through the same listener,
                            // so an end date written from another device reaches
                            // doesUserHaveSubscription without a new verification.
                            if (childSnapshot.Key == subscriptionDateId)
                            {
                                subscriptionDateString = convertObjToString(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == iTunesSignedId)
                            {
                                iTunesSignedDataSaved = convertObjToString(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == storePurchasedId)
                            {
                                storePurchasedFromSaved = convertObjToString(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == playSignatureId)
                            {
                                playSignatureSaved = convertObjToString(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == playSignedDataId)
                            {
                                playSignedDataSaved = convertObjToString(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == playTransactionId)
                            {
                                playTransactionSaved = convertObjToString(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == playProductId)
                            {
                                playProductSaved = convertObjToString(childSnapshot.Value);
                                continue;
                            }
                            if (childSnapshot.Key == numberOfMonthsPurchasedId)
                            {
                                numberOfMonthsPurchased = convertObjToInt(childSnapshot.Value);
                                continue;
                            }
                        } while (childIt.HasNext);
                    }
                    else
                    {
                        // We Are A New User, No Properties.
                        saveUser(getDefaultUser());
                        // The writes above fire the value listener again, this time with children,
                        // so the next call takes the copying branch instead.
                        saveFreeTrial(false);
                        saveAutoLock(false);
                    }
                }
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                removeListeners();
                FirebaseAuth.Instance.SignOut();
            }
        }

        /// <summary>
        /// Values for a brand-new account. Several differ from the property getters' fallbacks; for
        /// example, pacerSpeedSeconds is -1 here but 300 in its getter. Building the defaults also
        /// clears the permissions flag through UserSetup(false).
        /// </summary>
        public User getDefaultUser()
        {
            User user = new User();
            user.unitOfMeasure = 1;
            user.awardsWon = 0;
            user.gymPass  = false;
            user.distanceFeedBackConfig = 3;
            user.distanceFeedBackDistance = 1000.0;
            user.pacerAudioFeedBackConfig = 9;
            user.vibrateFeedbackConfig = 0;
            user.pacerSpeedSeconds = -1;
            user.raceDistance = -1;
            user.raceTime = -1;
            user.timeOrRace = 0; // 0 is  Time and 1 is Race
            user.lastKnownPosition = new RunPosition(42.6252525, -1.303582);
            user.startCountDown = 0;
            user.bEmailSubscribed = true;

            user.autoPause = false;
            user.autoStart = false;
            user.autoStartSpeed = 0;
            user.audioOptions = 0;
            user.sprintFinishDistance = 250;
            user.sprintFinishEnabled = false;
            user.freeTrial = false;
            user.autoLock = false;

            user.athleteProfileSet = false;

            user.name = String.Empty;
            user.age = -1;
            user.heightInCms = -1.0;
            user.weightInKgs = -1.0;
            user.heightType = 0;
            user.weightType = 0;
            user.heightInInches = -1.0;
            user.weightInLbs = -1.0;
            user.sex = 0;
            user.pacerUnitMeasurement = 1;


            user.segmentFeedBackType = 0;
            user.timeFeedBackMinutes = 5;

            UserSetup(false);

            return user;
        }

        /// <summary>
        /// Firebase delivers whole numbers as Java Long. Any other type, such as a fractional
        /// number stored as a Double, makes the cast throw, which the calling handler's catch then
        /// handles.
        /// </summary>
        private int convertObjToInt(Object passed)
        {
            return System.Convert.ToInt32((Java.Lang.Long)passed);
        }

        /// <summary>
        /// True only when the value equals Java's Boolean.True; a Java false gives false, and a
        /// non-Boolean value makes the cast throw.
        /// </summary>
        private bool convertObjToBool(Object passed)
        {
            if ((Java.Lang.Boolean)passed == Java.Lang.Boolean.True)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores every setting through its own save method, so one call makes many separate
        /// preference writes and database SetValue calls. The value listener may see the node
        /// change many times while it runs.
        /// </summary>
        public void saveUser(User passedUser)
        {
            saveUnitOfMeasure(passedUser.unitOfMeasure);
            saveAwardsWon(passedUser.awardsWon);
            saveGymPass(passedUser.gymPass);
            saveDistanceFeedbackConfig(passedUser.distanceFeedBackConfig);
            saveDistanceFeedbackDistance(passedUser.distanceFeedBackDistance);
            savePacerAudioFeedbackConfig(passedUser.pacerAudioFeedBackConfig);
            saveVibrateFeedbackConfig(passedUser.vibrateFeedbackConfig);
            savePacerSpeedSeconds(passedUser.pacerSpeedSeconds);
            saveRaceDistance(passedUser.raceDistance);
            saveRaceTime(passedUser.raceTime);
            saveTimeOrRace(passedUser.timeOrRace);
            saveCountDown(passedUser.startCountDown);
            saveEmailSubscribed(passedUser.bEmailSubscribed);
            saveLastKnownPosition(passedUser.lastKnownPosition);

            // saveEmailAddress ignores null, so a User without Email leaves the stored address as
            // it was.
            saveEmailAddress(passedUser.Email);

            saveAutoPause(passedUser.autoPause);
            saveAutoStart(passedUser.autoStart);
            saveAutoStartSpeed(passedUser.autoStartSpeed);
            saveAudioOptions(passedUser.audioOptions);
            saveSprintFinishEnabled(passedUser.sprintFinishEnabled);
            saveFreeTrial(passedUser.freeTrial);
            saveAutoLock(passedUser.autoLock);

            saveSprintFinishDistance(passedUser.sprintFinishDistance);

            saveAthleteConfig(passedUser.athleteProfileSet);
            savePacerUnitMeasurement(passedUser.pacerUnitMeasurement);
            saveName(passedUser.name);
            saveAge(passedUser.age);
            saveHeightInCms(passedUser.heightInCms);
            saveWeightInKgs(passedUser.weightInKgs);
            saveHeightInInches(passedUser.heightInInches);
            saveWeightInLbs(passedUser.weightInLbs);
            saveHeightType(passedUser.heightType);
            saveWeightType(passedUser.weightType);
            saveSex(passedUser.sex);

            saveSegmentFeedbackType(passedUser.segmentFeedBackType);
            saveSegmentTimeFeedback(passedUser.timeFeedBackMinutes);
        }

        /// <summary>
        /// Like the other save methods, this updates the local preference first so getUser sees the
        /// change at once, then writes the same key under users/uid without waiting. The value
        /// listener later copies the server value back into the preference.
        /// </summary>
        public void saveHeightInInches(double passedHeight)
        {
            heightInInches = passedHeight;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(heightInInchesId).SetValue(passedHeight);
        }

        public void saveWeightInLbs(double passedWeight)
        {
            weightInLbs = passedWeight;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(weightInLbsId).SetValue(passedWeight);
        }

        /// <summary>
        /// Stores the weight unit selector only; the kilogram and pound values are not converted or
        /// cleared when it changes.
        /// </summary>
        public void saveWeightType(int type)
        {
            weightType = type;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(weightTypeId).SetValue(weightType);
        }

        public void saveSex(int passedSex)
        {
            sex = passedSex;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(sexId).SetValue(sex);
        }

        /// <summary>
        /// The height selector is stored alone in the same way. heightType is also the child
        /// LoginUserAsync reads to tell an existing profile from a new one.
        /// </summary>
        public void saveHeightType(int type)
        {
            heightType = type;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(heightTypeId).SetValue(heightType);
        }

        /// <summary>
        /// Flag read back through getUser's athleteProfileSet; a new account starts with false.
        /// </summary>
        public void saveAthleteConfig(bool passedConfig)
        {
            athleteProfileSet = passedConfig;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(athleteProfileSetId).SetValue(passedConfig);
        }

        public void saveName(string passedName)
        {
            Name = passedName;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(nameId).SetValue(passedName);
        }

        /// <summary>
        /// The discount code is stored here and filled from the server by HandleUserValueChange,
        /// but getUser does not include it.
        /// </summary>
        public void saveDiscountCode(string passedDiscount)
        {
            discountCode = passedDiscount;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(discountCodeId).SetValue(passedDiscount);
        }

        public void saveAge(int passedAge)
        {
            age = passedAge;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(ageId).SetValue(passedAge);
        }

        public void saveHeightInCms(double passedHeight)
        {
            heightInCms = passedHeight;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(heightInCmsId).SetValue(passedHeight);
        }

        public void saveWeightInKgs(double passedWeight)
        {
            weightInKgs = passedWeight;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(weightInKgsId).SetValue(passedWeight);
        }

        public void saveDistanceFeedbackConfig(int passedFeedBackConfig)
        {
            distanceFeedBackConfig = passedFeedBackConfig;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(distanceFeedBackConfigId).SetValue(distanceFeedBackConfig);
        }

        public void saveDistanceFeedbackDistance(double passedDistance)
        {
            distanceFeedBackDistance = passedDistance;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(distanceFeedBackDistanceId).SetValue(distanceFeedBackDistance);
        }

        public void savePacerAudioFeedbackConfig(int passedFeedBackConfig)
        {
            pacerAudioFeedBackConfig = passedFeedBackConfig;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(pacerAudioFeedBackConfigId).SetValue(pacerAudioFeedBackConfig);
        }

        public void saveVibrateFeedbackConfig(int passedFeedBackConfig)
        {
            vibrateFeedbackConfig = passedFeedBackConfig;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(vibrateFeedbackConfigId).SetValue(vibrateFeedbackConfig);
        }
        
        public void savePacerSpeedSeconds(int passedSecond)
        {
            pacerSpeedSeconds = passedSecond;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(pacerSpeedSecondsId).SetValue(pacerSpeedSeconds);
        }

        public void saveRaceDistance(double passedDistance)
        {
            raceDistance = passedDistance;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(raceDistanceId).SetValue(raceDistance);
        }

        public void saveRaceTime(int passedSecond)
        {
            raceTime = passedSecond;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(raceTimeId).SetValue(raceTime);
        }

        public void saveTimeOrRace(int passedConfig)
        {
            timeOrRace = passedConfig;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(timeOrRaceId).SetValue(timeOrRace);
        }

        public void saveCountDown(int passedSecond)
        {
            startCountDown = passedSecond;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(startCountDownId).SetValue(startCountDown);
        }

        /// <summary>
        /// Uses the stored address when it has more than two characters. Otherwise it takes the
        /// Firebase user's email and stores it, returning an empty string when that is also too
        /// short. The fallback reads CurrentUser without a check, so it needs a signed-in user.
        /// </summary>
        public string GetEmail()
        {
            if (emailAddress.Length > 2)
            {
                return emailAddress;
            }

            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;
            
            if(user.Email.Length > 2)
            {
                saveEmailAddress(user.Email);
                return user.Email;
            }
            return string.Empty;
        }

        /// <summary>
        /// A null address is ignored so the stored one survives, while an empty string does
        /// overwrite it.
        /// </summary>
        public void saveEmailAddress(string passedEmailAddress)
        {
            if (passedEmailAddress == null)
            {
                return;
            }
            emailAddress = passedEmailAddress;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(emailAddressId).SetValue(emailAddress);
        }

        public void saveAwardsWon(int awardsWon)
        {
            AwardsWon = awardsWon;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(AwardsWonId).SetValue(awardsWon);
        }

        public void saveGymPass(bool gym)
        {
            GymPass = gym;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(GymPassId).SetValue(gym);
        }

        public void saveUnitOfMeasure(int unitOfMeasurePassed)
        {
            unitOfMeasure = unitOfMeasurePassed;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(unitOfMeasureId).SetValue(unitOfMeasurePassed);
        }

        public void saveEmailSubscribed(bool subscribed)
        {
            emailSubscribed = subscribed;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(emailSubscribedId).SetValue(subscribed);
        }

        /// <summary>
        /// Two separate SetValue calls, so the server can briefly hold a new latitude with the old
        /// longitude.
        /// </summary>
        public void saveLastKnownPosition(RunPosition position)
        {
            lastKnownLongitude = position.Longitude;
            lastKnownLatitude = position.Latitude;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(lastKnownLatitudeId).SetValue(lastKnownLatitude);
            usersRef.Child(lastKnownLongitudeId).SetValue(lastKnownLongitude);
        }

        public void saveAutoPause(bool enabled)
        {
            autoPause = enabled;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(autoPauseId).SetValue(autoPause);
        }

        public void saveAutoStart(bool enabled)
        {
            autoStart = enabled;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(autoStartId).SetValue(autoStart);
        }

        public void saveAutoStartSpeed(int speed)
        {
            autoStartSpeed = speed;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(autoStartSpeedId).SetValue(autoStartSpeed);
        }


        public void saveAudioOptions(int options)
        {
            audioOptions = options;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(audioOptionsId).SetValue(audioOptions);
        }

        public void saveSprintFinishEnabled(bool enabled)
        {
            sprintFinishEnabled = enabled;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(sprintFinishEnabledId).SetValue(sprintFinishEnabled);
        }

        /// <summary>
        /// Sign-up and the new-account fill both force this to false after saveUser.
        /// </summary>
        public void saveFreeTrial(bool enabled)
        {
            freeTrial = enabled;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(freeTrialId).SetValue(freeTrial);
        }

        public void saveAutoLock(bool enabled)
        {
            autoLock = enabled;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(autoLockId).SetValue(autoLock);
        }

        public void saveSegmentFeedbackType(int type)
        {
            segmentFeedBackType = type;

            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(segmentFeedBackTypeId).SetValue(segmentFeedBackType);
        }

        public void saveSegmentTimeFeedback(int mins)
        {
            timeFeedBackMinutes = mins;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(timeFeedBackMinutesId).SetValue(timeFeedBackMinutes);
        }

        public void saveSprintFinishDistance(double passedDistance)
        {
            sprintFinishDistance = passedDistance;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(sprintFinishDistanceId).SetValue(sprintFinishDistance);
        }

        /// <summary>
        /// Stores a run that has no detail file. A missing id becomes a new GUID, which is written
        /// back into entry. raceUploaded is reset, runFileName emptied, the in-memory copy replaced
        /// and "NewRun" sent; then each field is written as its own child of races/uid/id.
        /// </summary>
        public void saveRace(RunEntry entry , bool bUpload)
        {
            // Both null and empty count as no id, so callers can pass a fresh entry either way.
            if (entry.id == null || entry.id == string.Empty)
            {
                Guid id = Guid.NewGuid();
                entry.id = id.ToString();
            };
            entry.raceUploaded = false;
            entry.runFileName = string.Empty;
            // Remove before Add replaces an entry with the same id; Add alone would throw on a
            // duplicate key.
            runs.Remove(entry.id);
            runs.Add(entry.id, entry);
            // Subscribers are told before the database writes, so they see the in-memory entry at
            // once, even offline.
            MessagingCenter.Send<object, string>(this, "NewRun", null);
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Milliseconds since the Unix epoch, truncated by the long cast: a runDateTime 90.5
            // seconds after the epoch gives 90500, and 90.0004 seconds gives 90000.
            long millis = (long)((entry.runDateTime) - unixEpoch).TotalMilliseconds;

            // Keys and values are matched by position, so both arrays must list the fields in the
            // same order. The length test below only catches an added or dropped item, not a swap.
            string[]
            arrayKeys = new string[] { runStructId, runStructDistanceId, runStructPaceId, runStructDurationId,
                runStructDateTimeId, runStructTitleId,
                runStructPacerResultId, runStructPacerDistanceId,
                runStructRaceUploadedId, runStructRaceRunFileNameId,
                runStructDownloadURL, runStructDistanceUnitId,
                        runStructPaceUnitId, runStructElevationGainId,
                runStructCaloriesId, runStructBeatPacerId,
                runStructPacerSpeedId, runStructMetersTravelledId,
                runStructTimeInSeconds, runStructAvgTimeInSeconds,
                        runStructElevationInMeters, runStructCaloriesBurned , runStructNotesId , runStructTypeOfRunId};
            // Each element is converted to a Java object as it is placed in the array; the
            // download URL is always written as an empty string.
            Java.Lang.Object[] arrayValues = new Java.Lang.Object[] { entry.id, entry.distance,
                                        entry.pace, entry.duration,
                                        millis, entry.title,
                                        entry.pacerResult, entry.pacerDistance,
                                        entry.raceUploaded , entry.runFileName,
                                        string.Empty, entry.distanceUnit,
                                        entry.paceUnit, entry.elevationgain,
                                        entry.calories, entry.beatpacer,
                                        entry.pacerSpeed, entry.metersTravelled,
                                        entry.timeInSeconds, entry.avgTimeInSeconds,
                                        entry.elevationInMeters, entry.caloriesBurned, entry.notes, entry.typeOfRun };

            if (arrayKeys.Length != arrayValues.Length)
            {
                throw new System.ArgumentException("Imbalanced Table", "RunEntry");
            } else
            {
                DatabaseReference racesRef = getRacesNode();

                for (int i = 0; i < arrayKeys.Length; i++)
                {
                    // One SetValue per field rather than one map write, so listeners on races/uid
                    // may get several child events for one save. Each event shows the run node
                    // part-way through the update.
                    racesRef.Child(entry.id).Child(arrayKeys[i]).SetValue(arrayValues[i]);
                }
            }
        }

        /// <summary>
        /// Writes the full run as JSON to the personal folder first and records that file name in
        /// runFileName. It then stores the entry like the other overload and returns its id. With
        /// bUpload it starts a background upload, which does nothing when another run upload is
        /// active and leaves raceUploaded false.
        /// </summary>
        public string saveRace(RunDetails run, RunEntry entry, bool bUpload)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            // The name comes only from runDateTime, so two runs that start in the same second
            // share one file.
            string tempFilename = getRunFileName(entry);
            using (StreamWriter myWriter = File.CreateText(System.IO.Path.Combine(documents, tempFilename)))
            {
                JsonSerializer newSerializer = new JsonSerializer();
                newSerializer.Serialize(myWriter, run);
                myWriter.Close();
            };

            if (entry.id == null || entry.id == string.Empty)
            {
                Guid id = Guid.NewGuid();
                entry.id = id.ToString();
            };
            entry.raceUploaded = false;
            entry.runFileName = tempFilename;
            runs.Remove(entry.id);
            runs.Add(entry.id, entry);
            MessagingCenter.Send<object, string>(this, "NewRun", null);
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            long millis = (long)((entry.runDateTime) - unixEpoch).TotalMilliseconds;

            string[]
            arrayKeys = new string[] { runStructId, runStructDistanceId, runStructPaceId, runStructDurationId,
                runStructDateTimeId, runStructTitleId,
                runStructPacerResultId, runStructPacerDistanceId,
                runStructRaceUploadedId, runStructRaceRunFileNameId,
                runStructDownloadURL, runStructDistanceUnitId,
                        runStructPaceUnitId, runStructElevationGainId,
                runStructCaloriesId, runStructBeatPacerId,
                runStructPacerSpeedId, runStructMetersTravelledId,
                runStructTimeInSeconds, runStructAvgTimeInSeconds,
                        runStructElevationInMeters, runStructCaloriesBurned , runStructNotesId , runStructTypeOfRunId};
            Java.Lang.Object[] arrayValues = new Java.Lang.Object[] { entry.id, entry.distance,
                                        entry.pace, entry.duration,
                                        millis, entry.title,
                                        entry.pacerResult, entry.pacerDistance,
                                        entry.raceUploaded , entry.runFileName,
                                        string.Empty, entry.distanceUnit,
                                        entry.paceUnit, entry.elevationgain,
                                        entry.calories, entry.beatpacer,
                                        entry.pacerSpeed, entry.metersTravelled,
                                        entry.timeInSeconds, entry.avgTimeInSeconds,
                                        entry.elevationInMeters, entry.caloriesBurned, entry.notes, entry.typeOfRun };

            if (arrayKeys.Length != arrayValues.Length)
            {
                throw new System.ArgumentException("Imbalanced Table", "RunEntry");
            }
            else
            {
                DatabaseReference racesRef = getRacesNode();

                for (int i = 0; i < arrayKeys.Length; i++)
                {
                    racesRef.Child(entry.id).Child(arrayKeys[i]).SetValue(arrayValues[i]);
                }
            }

            // UploadRun returns at once; its listeners set raceUploaded in the database and in
            // runs later.
            if (bUpload)
            {
                UploadRun(entry.runFileName, entry.id);
            }

            return entry.id;
        }

        /// <summary>
        /// Reads a run's detail file as JSON and, if that throws, reads the same file again with
        /// BinaryFormatter. Returns null when the file is absent or both readings fail; each
        /// failure is logged.
        /// </summary>
        public RunDetails LoadRun(RunEntry run)
        {
            string tempFilename = getRunFileName(run);
            if(!CheckFileExists(tempFilename))
            {
                return null;
            }
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string fileName = System.IO.Path.Combine(documents, tempFilename);
            FileStream binaryReader = null;
            bool bBinary = false;
            try
            {
                if (binaryReader != null)
                {
                    binaryReader.Close();
                }

                using (StreamReader myReader = File.OpenText(fileName))
                {
                    JsonSerializer newSerializer = new JsonSerializer();
                    RunDetails myRun = newSerializer.Deserialize(myReader, typeof(RunDetails)) as RunDetails;
                    myReader.Close();
                    return myRun;
                }
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                // Any JSON failure, including a file that is not JSON at all, sends control to the
                // binary attempt below.
                bBinary = true;
            }
            if (bBinary)
            {
                if (binaryReader != null)
                {
                    binaryReader.Close();
                }
                try
                {
                    binaryReader = new FileStream(fileName, FileMode.Open);
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    RunDetails myRun = binaryFormatter.Deserialize(binaryReader) as RunDetails;
                    binaryReader.Close();
                    return myRun;
                }
                catch (Exception e)
                {
                    if (binaryReader != null)
                    {
                        binaryReader.Close();
                    }
                    App.ParseMethods.LogException(e);
                    return null;
                }
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// Each pacer script kind has its own fixed file in the personal folder. A missing file
        /// gives an empty list, and the matching Save method replaces the whole file.
        /// </summary>
        public List<RunScriptEntry> LoadTempoScript()
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string tempFilename = "tempoPacer.dat";
            string fileName = System.IO.Path.Combine(documents, tempFilename);
            if (CheckFileExists(tempFilename))
            {
                using (StreamReader myReader = File.OpenText(fileName))
                {
                    JsonSerializer newSerializer = new JsonSerializer();
                    List<RunScriptEntry> result = newSerializer.Deserialize(myReader, typeof(List<RunScriptEntry>)) as List<RunScriptEntry>;
                    myReader.Close();
                    return result;
                }
            }
            else
            {
                return new List<RunScriptEntry>();
            }
        }

        /// <summary>
        /// Overwrites tempoPacer.dat with the whole list; File.CreateText truncates any existing
        /// file first.
        /// </summary>
        public void SaveTempoScript(List<RunScriptEntry> entries)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string tempFilename = "tempoPacer.dat";
            using (StreamWriter myWriter = File.CreateText(System.IO.Path.Combine(documents, tempFilename)))
            {
                JsonSerializer newSerializer = new JsonSerializer();
                newSerializer.Serialize(myWriter, entries);
                myWriter.Close();
            };
        }

        /// <summary>
        /// Same pattern as the tempo script, using simpleintervalPacer.dat.
        /// </summary>
        public List<RunScriptEntry> LoadSimpleIntervalScript()
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string tempFilename = "simpleintervalPacer.dat";
            string fileName = System.IO.Path.Combine(documents, tempFilename);
            if (CheckFileExists(tempFilename))
            {
                using (StreamReader myReader = File.OpenText(fileName))
                {
                    JsonSerializer newSerializer = new JsonSerializer();
                    List<RunScriptEntry> result = newSerializer.Deserialize(myReader, typeof(List<RunScriptEntry>)) as List<RunScriptEntry>;
                    myReader.Close();
                    return result;
                }
            }
            else
            {
                return new List<RunScriptEntry>();
            }
        }

        public void SaveSimpleIntervalScript(List<RunScriptEntry> entries)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string tempFilename = "simpleintervalPacer.dat";
            using (StreamWriter myWriter = File.CreateText(System.IO.Path.Combine(documents, tempFilename)))
            {
                JsonSerializer newSerializer = new JsonSerializer();
                newSerializer.Serialize(myWriter, entries);
                myWriter.Close();
            };
        }

        /// <summary>
        /// Same pattern, using intervalPacer.dat.
        /// </summary>
        public List<RunScriptEntry> LoadIntervalScript()
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string tempFilename = "intervalPacer.dat";
            string fileName = System.IO.Path.Combine(documents, tempFilename);
            if (CheckFileExists(tempFilename))
            {
                using (StreamReader myReader = File.OpenText(fileName))
                {
                    JsonSerializer newSerializer = new JsonSerializer();
                    List<RunScriptEntry> result = newSerializer.Deserialize(myReader, typeof(List<RunScriptEntry>)) as List<RunScriptEntry>;
                    myReader.Close();
                    return result;
                }
            }
            else
            {
                return new List<RunScriptEntry>();
            }
        }

        public void SaveIntervalScript(List<RunScriptEntry> entries)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string tempFilename = "intervalPacer.dat";
            using (StreamWriter myWriter = File.CreateText(System.IO.Path.Combine(documents, tempFilename)))
            {
                JsonSerializer newSerializer = new JsonSerializer();
                newSerializer.Serialize(myWriter, entries);
                myWriter.Close();
            };
        }

        /// <summary>
        /// Same pattern, using walkingpacer.dat.
        /// </summary>
        public List<RunScriptEntry> LoadWalkingScript()
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string tempFilename = "walkingpacer.dat";
            string fileName = System.IO.Path.Combine(documents, tempFilename);
            if (CheckFileExists(tempFilename))
            {
                using (StreamReader myReader = File.OpenText(fileName))
                {
                    JsonSerializer newSerializer = new JsonSerializer();
                    List<RunScriptEntry> result = newSerializer.Deserialize(myReader, typeof(List<RunScriptEntry>)) as List<RunScriptEntry>;
                    myReader.Close();
                    return result;
                }
            }
            else
            {
                return new List<RunScriptEntry>();
            }
        }

        public void SaveWalkingScript(List<RunScriptEntry> entries)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string tempFilename = "walkingpacer.dat";
            using (StreamWriter myWriter = File.CreateText(System.IO.Path.Combine(documents, tempFilename)))
            {
                JsonSerializer newSerializer = new JsonSerializer();
                newSerializer.Serialize(myWriter, entries);
                myWriter.Close();
            };
        }

        /// <summary>
        /// The name is taken relative to the personal folder, as CheckFileExists does.
        /// </summary>
        public bool DoesFileExist(string filename)
        {
            return CheckFileExists(filename);
        }

        /// <summary>
        /// Checks for the run's .dat file built from runDateTime alone; the entry's runFileName
        /// field is not consulted.
        /// </summary>
        public bool DoesRunFileExist(RunListEntry entry)
        {
            string tempFilename = getRunFileName(entry);
            return CheckFileExists(tempFilename);
        }

        /// <summary>
        /// Image name for a run: "run", then 14 digits for year, month, day, hour, minute and
        /// second, each zero-padded so hour 7 becomes "07", then .png. It shares its stem with the
        /// run's .dat file, so both are found from the same runDateTime.
        /// </summary>
        public string ImageFileName(RunListEntry entry)
        {
            return string.Format("run{0}{1}{2}{3}{4}{5}.png", entry.runDateTime.Year.ToString("d4"),
                entry.runDateTime.Month.ToString("d2"),
                entry.runDateTime.Day.ToString("d2"),
                entry.runDateTime.Hour.ToString("d2"),
                entry.runDateTime.Minute.ToString("d2"),
                entry.runDateTime.Second.ToString("d2"));
        }

        /// <summary>
        /// Returns the full path when the image exists, otherwise null. CheckFileExists gets the
        /// full path here, which still works because Path.Combine returns its second argument
        /// unchanged when it is rooted.
        /// </summary>
        public string MapImageFileName(DateTime entry)
        {
            string tempFilename = string.Format("run{0}{1}{2}{3}{4}{5}.png", entry.Year.ToString("d4"),
                                entry.Month.ToString("d2"),
                                entry.Day.ToString("d2"),
                                entry.Hour.ToString("d2"),
                                entry.Minute.ToString("d2"),
                                entry.Second.ToString("d2"));
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string filename = System.IO.Path.Combine(documents, tempFilename);
            if (CheckFileExists(filename))
            {
                return filename;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Full path, without checking that the file exists.
        /// </summary>
        public string ImageFileNameFull(RunEntry entry)
        {
            string tempFilename = string.Format("run{0}{1}{2}{3}{4}{5}.png", entry.runDateTime.Year.ToString("d4"),
                                                entry.runDateTime.Month.ToString("d2"),
                                                entry.runDateTime.Day.ToString("d2"),
                                                entry.runDateTime.Hour.ToString("d2"),
                                                entry.runDateTime.Minute.ToString("d2"),
                                                entry.runDateTime.Second.ToString("d2"));
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            return System.IO.Path.Combine(documents, tempFilename);
        }

        public string ImageFileNameFull(RunListEntry entry)
        {

            string tempFilename = string.Format("run{0}{1}{2}{3}{4}{5}.png", entry.runDateTime.Year.ToString("d4"),
                                                entry.runDateTime.Month.ToString("d2"),
                                                entry.runDateTime.Day.ToString("d2"),
                                                entry.runDateTime.Hour.ToString("d2"),
                                                entry.runDateTime.Minute.ToString("d2"),
                                                entry.runDateTime.Second.ToString("d2"));
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            return System.IO.Path.Combine(documents, tempFilename);
        }

        public string ImageFileName(RunEntry entry)
        {
            return string.Format("run{0}{1}{2}{3}{4}{5}.png", entry.runDateTime.Year.ToString("d4"),
                entry.runDateTime.Month.ToString("d2"),
                entry.runDateTime.Day.ToString("d2"),
                entry.runDateTime.Hour.ToString("d2"),
                entry.runDateTime.Minute.ToString("d2"),
                entry.runDateTime.Second.ToString("d2"));
        }
        /// <summary>
        /// Built from the current time, so two calls within the same second return the same name,
        /// and saving both through SaveImage keeps only the second.
        /// </summary>
        public string ShareImageFileName()
        {
            DateTime now = DateTime.Now;
            return string.Format("sharerun{0}{1}{2}{3}{4}{5}.png", now.Year.ToString("d4"),
                now.Month.ToString("d2"),
                now.Day.ToString("d2"),
                now.Hour.ToString("d2"),
                now.Minute.ToString("d2"),
                now.Second.ToString("d2"));
        }

        /// <summary>
        /// The larger image uses the "bigrun" prefix with the same 14-digit stamp, so it never
        /// collides with the normal image.
        /// </summary>
        public string BigImageFileName(RunEntry entry)
        {
            return string.Format("bigrun{0}{1}{2}{3}{4}{5}.png", entry.runDateTime.Year.ToString("d4"),
                entry.runDateTime.Month.ToString("d2"),
                entry.runDateTime.Day.ToString("d2"),
                entry.runDateTime.Hour.ToString("d2"),
                entry.runDateTime.Minute.ToString("d2"),
                entry.runDateTime.Second.ToString("d2"));
        }

        /// <summary>
        /// Resolves any name against the personal folder, where every file in this class is kept.
        /// </summary>
        public string AddPathToFileName(string filename)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            return System.IO.Path.Combine(documents, filename);
        }

        public string BigImageFileNameFull(RunEntry entry)
        {
            string tempFilename = string.Format("bigrun{0}{1}{2}{3}{4}{5}.png", entry.runDateTime.Year.ToString("d4"),
                                                entry.runDateTime.Month.ToString("d2"),
                                                entry.runDateTime.Day.ToString("d2"),
                                                entry.runDateTime.Hour.ToString("d2"),
                                                entry.runDateTime.Minute.ToString("d2"),
                                                entry.runDateTime.Second.ToString("d2"));
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            return System.IO.Path.Combine(documents, tempFilename);
        }
        public void SaveRollImage(string raceFileName, System.IO.Stream stream)
        {
        }
        /// <summary>
        /// Replaces any existing file, which is deleted first because FileMode.CreateNew throws
        /// when the file exists. The source is rewound to the start, so it must be seekable, and it
        /// stays open for the caller.
        /// </summary>
        public void SaveImage(string raceFileName, System.IO.Stream stream)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string path = System.IO.Path.Combine(documents, raceFileName);

            if (CheckFileExists(raceFileName))
            {
                File.Delete(path);
            }

            System.IO.Stream fileStream = File.Open(path, FileMode.CreateNew);

            stream.Seek(0, SeekOrigin.Begin);
            stream.CopyTo(fileStream);
            fileStream.Close();
        }

        /// <summary>
        /// Takes a name relative to the personal folder. A full path also works, because
        /// Path.Combine returns a rooted second argument as it is.
        /// </summary>
        bool CheckFileExists(string raceFileName)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            Java.IO.File raceFile = new Java.IO.File(System.IO.Path.Combine(documents, raceFileName));
            if (raceFile.Exists())
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Fetches runs/uid/fileName into the personal folder under the same name. When a run
        /// download is already running it returns at once without waiting, so the caller cannot
        /// tell that case from a finished download. Otherwise the Task ends when either listener
        /// fires.
        /// </summary>
        public async Task DownloadRun(RunListEntry entry)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string tempFilename = getRunFileName(entry);
            string path = System.IO.Path.Combine(documents, tempFilename);

            if (downloadTask != null)
            {
                return;
            }

            StorageReference fileRef = GetStorageRootNode().Child(tempFilename);

            var tcs = new TaskCompletionSource<bool>();

            Java.IO.File savePath = new Java.IO.File(path);
            downloadTask = fileRef.GetFile(savePath);

            // Listeners added without an executor run on Android's main thread; downloadTask is
            // cleared there so the next download can start.
            downloadTask.AddOnSuccessListener(new GmsTaskSuccess((object sender, EventArgs e) =>
            {
                // Download Complete.
                Java.Lang.Object result = (e as GmsTaskSuccess.GmsTaskSuccessEvent).result;
                if (result != null)
                {
                    FileDownloadTask.TaskSnapshot taskResult = (FileDownloadTask.TaskSnapshot)result;

                    tcs.TrySetResult(true);
                }
                else {
                    tcs.TrySetResult(false);
                };
                downloadTask = null;
            }))
                             .AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs e) =>
                             {
                                 var ex = (e as GmsTaskFailure.GmsTaskFailureEvent).e;

                                 Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "DownloadRunFile", e.ToString());

                                 downloadTask = null;
                                 tcs.TrySetResult(false);
                             }));
            await tcs.Task;
        }

        /// <summary>
        /// Cancels the current run download, if one is held; the field is not cleared here.
        /// </summary>
        public void StopDownload()
        {
            if(downloadTask != null)
            {
                downloadTask.Cancel();
            }
        }

        /// <summary>
        /// Storage is laid out per user: runs/uid holds run files, and the methods that follow use
        /// the sibling folders workouts, challenges and training below each uid.
        /// </summary>
        StorageReference GetStorageRootNode()
        {
            FirebaseStorage storage = FirebaseStorage.Instance;

            StorageReference storageRef = storage.Reference;

            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;

            return storageRef.Child("runs").Child(user.Uid);
        }


        /// <summary>
        /// The same runs folder but for any user id, used to fetch another runner's file for a
        /// challenge.
        /// </summary>
        StorageReference GetStorageRootNode(string id)
        {
            FirebaseStorage storage = FirebaseStorage.Instance;

            StorageReference storageRef = storage.Reference;

            return storageRef.Child("runs").Child(id);
        }

        StorageReference GetWorkoutRootNode()
        {
            FirebaseStorage storage = FirebaseStorage.Instance;

            StorageReference storageRef = storage.Reference;

            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;

            return storageRef.Child("workouts").Child(user.Uid);
        }

        StorageReference GetChallengeRootNode()
        {
            FirebaseStorage storage = FirebaseStorage.Instance;

            StorageReference storageRef = storage.Reference;

            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;

            return storageRef.Child("challenges").Child(user.Uid);
        }

        StorageReference GetTrainingRootNode()
        {
            FirebaseStorage storage = FirebaseStorage.Instance;

            StorageReference storageRef = storage.Reference;

            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;

            return storageRef.Child("training").Child(user.Uid);
        }

        /// <summary>
        /// Uploads a run's detail file and reports the outcome: false at once when another run
        /// upload is active, otherwise whether the upload succeeded. On success raceUploaded is set
        /// in the database and, when the run is in memory, in runs, and "NewRun" is sent.
        /// entry.databaseId serves as both the database child and the runs key.
        /// </summary>
        public Task<bool> UploadRun(RunListEntry entry)
        {
            string tempFilename = getRunFileName(entry);
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            if (bUploading || uploadTask != null)
            {
                tcs.SetResult(false);
            }
            else {
                bUploading = true;

                StorageReference storageRef = GetStorageRootNode().Child(tempFilename);

                string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

                Android.Net.Uri fileUri = Android.Net.Uri.FromFile(new Java.IO.File(System.IO.Path.Combine(documents, tempFilename)));
                uploadTask = storageRef.PutFile(fileUri);

                uploadTask.AddOnSuccessListener(new GmsTaskSuccess((object sender, EventArgs e) =>
                {
                    Java.Lang.Object result = (e as GmsTaskSuccess.GmsTaskSuccessEvent).result;
                    Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "storage", "success!");
                    UploadTask.TaskSnapshot taskResult = (UploadTask.TaskSnapshot)result;

                    // The database write is what other devices see; the in-memory flag is set
                    // separately below.
                    getRacesNode().Child(entry.databaseId).Child(runStructRaceUploadedId).SetValue(true);

                    RunEntry updatedEntry;
                    // TryGetValue lets a run that was deleted during the upload pass without an
                    // exception.
                    if (runs.TryGetValue(entry.databaseId, out updatedEntry))
                    {
                        updatedEntry.raceUploaded = true;
                        runs.Remove(updatedEntry.id);
                        runs.Add(updatedEntry.id, updatedEntry);
                    }
                    MessagingCenter.Send<object, string>(this, "NewRun", null);

                    bUploading = false;
                    uploadTask = null;
                    // Busy state is released before the result is set, so a continuation of the
                    // Task can start the next upload at once.
                    tcs.SetResult(true);
                }))
                .AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs e) =>
                {
                    var ex = (e as GmsTaskFailure.GmsTaskFailureEvent).e;
                    Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "storage", "Failed:" + e.ToString());

                    bUploading = false;
                    uploadTask = null;
                    tcs.SetResult(false);
                }));
            };

            return tcs.Task;
        }

        /// <summary>
        /// Cancels the current run upload, if one is held; the busy flag and task field are not
        /// cleared here.
        /// </summary>
        public void StopUpload()
        {
            if (uploadTask != null)
            {
                uploadTask.Cancel();
            }
        }

        /// <summary>
        /// Background upload for a run the database lists as not uploaded, started from the
        /// snapshot handlers. It does nothing while another run upload is active. When the local
        /// file is missing, it releases the busy flag and leaves the run as not uploaded, so a
        /// later snapshot can try again.
        /// </summary>
        void UploadMissingRun(RunEntry runEntry)
        {
            if (bUploading || uploadTask != null)
            {
                return;
            }
            bUploading = true;

            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string tempFilename = getRunFileName(runEntry);
            string path = System.IO.Path.Combine(documents, tempFilename);

            if (new Java.IO.File(path).Exists())
            {
                StorageReference storageRef = GetStorageRootNode().Child(tempFilename);

                Android.Net.Uri fileUri = Android.Net.Uri.FromFile(new Java.IO.File(path));
                uploadTask = storageRef.PutFile(fileUri);

                uploadTask.AddOnSuccessListener(new GmsTaskSuccess((object sender, EventArgs e) =>
                {
                    Java.Lang.Object result = (e as GmsTaskSuccess.GmsTaskSuccessEvent).result;
                    Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "storagemissing", "success!");
                    UploadTask.TaskSnapshot taskResult = (UploadTask.TaskSnapshot)result;

                    getRacesNode().Child(runEntry.id).Child(runStructRaceUploadedId).SetValue(true);

                    try
                    {
                        // The indexer throws when the run left runs during the upload; the catch
                        // then still releases the busy flag and task.
                        RunEntry updatedEntry = runs[runEntry.id];
                        updatedEntry.raceUploaded = true;
                        runs.Remove(updatedEntry.id);
                        runs.Add(updatedEntry.id, updatedEntry);
                        MessagingCenter.Send<object, string>(this, "NewRun", null);

                        bUploading = false;
                        uploadTask = null;
                    }
                    catch (Exception ex)
                    {
                        App.ParseMethods.LogException(ex);
                        bUploading = false;
                        uploadTask = null;
                    }
                }))
                .AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs e) =>
                {
                    var ex = (e as GmsTaskFailure.GmsTaskFailureEvent).e;
                    Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "storage", "Failed:" + e.ToString());

                    bUploading = false;
                    uploadTask = null;
                }));
                return;
            }

            bUploading = false;
            uploadTask = null;
        }
        
        /// <summary>
        /// Fire-and-forget variant used by saveRace. It has the same guard and success steps as the
        /// public overload but returns no result, and the catch tolerates a run missing from runs.
        /// </summary>
        void UploadRun(string passedFilename, string databaseId)
        {
            if(bUploading || uploadTask != null)
            {
                return;
            }
            bUploading = true;

            StorageReference storageRef = GetStorageRootNode().Child(passedFilename);

            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            Android.Net.Uri fileUri = Android.Net.Uri.FromFile(new Java.IO.File(System.IO.Path.Combine(documents, passedFilename)));
            uploadTask = storageRef.PutFile(fileUri);

            uploadTask.AddOnSuccessListener(new GmsTaskSuccess((object sender, EventArgs e) =>
            {
                Java.Lang.Object result = (e as GmsTaskSuccess.GmsTaskSuccessEvent).result;
                Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "storage", "success!");
                UploadTask.TaskSnapshot taskResult = (UploadTask.TaskSnapshot)result;
                
                getRacesNode().Child(databaseId).Child(runStructRaceUploadedId).SetValue(true);

                try
                {
                    RunEntry updatedEntry = runs[databaseId];
                    updatedEntry.raceUploaded = true;
                    runs.Remove(databaseId);
                    runs.Add(databaseId, updatedEntry);
                    MessagingCenter.Send<object, string>(this, "NewRun", null);

                    bUploading = false;
                    uploadTask = null;
                }
                catch(Exception)
                {
                    bUploading = false;
                    uploadTask = null;
                }
            }))
            .AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs e) =>
            {
                var ex = (e as GmsTaskFailure.GmsTaskFailureEvent).e;
                Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "storage", "Failed:" + e.ToString());

                bUploading = false;
                uploadTask = null;
            }));
            
        }

        /// <summary>
        /// races/uid, the node whose children are the user's runs; it needs a signed-in user.
        /// </summary>
        DatabaseReference getRacesNode()
        {
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;

            return FirebaseDatabase.Instance.GetReference("races").Child(user.Uid);
        }

        /// <summary>
        /// Applies a changed run node to the entry already in runs; snapshots for runs not held in
        /// memory are ignored. Fields are set as children are read. When an unknown child name
        /// makes the loop throw, fields read before it stay changed, the inner catch logs and
        /// returns, and no "NewRun" is sent.
        /// </summary>
        public void HandleRunChangeSnapshot(DataSnapshot snapshot)
        {
            try
            {
                if (snapshot != null)
                {
                    string runKey = snapshot.Key;

                    RunEntry existingEntry = null;
                    if (runs.ContainsKey(runKey))
                    {
                        existingEntry = runs[runKey];
                    }

                    // The do-while below calls Next before HasNext, so it needs at least one
                    // child.
                    if ((snapshot.ChildrenCount > 0) && (existingEntry != null))
                    {
                        bool bRaceUploadedChanged = false;

                        try
                        {
                            Java.Util.IIterator childIt = snapshot.Children.Iterator();
                            do
                            {
                                DataSnapshot childSnapshot = (childIt.Next() as DataSnapshot);
                                string key = childSnapshot.Key;
                                if (key == runStructDistanceId)
                                {
                                    existingEntry.distance = convertObjToString(childSnapshot.Value);
                                    continue;
                                }

                                if (key == runStructPaceId)
                                {
                                    existingEntry.pace = convertObjToString(childSnapshot.Value);
                                    continue;
                                }

                                if (key == runStructDurationId)
                                {
                                    existingEntry.duration = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructTitleId)
                                {
                                    existingEntry.title = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructNotesId)
                                {
                                    existingEntry.notes = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructTypeOfRunId)
                                {
                                    existingEntry.typeOfRun = convertObjToInt(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructPacerResultId)
                                {
                                    existingEntry.pacerResult = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructPacerSpeedId)
                                {
                                    existingEntry.pacerSpeed = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructPacerDistanceId)
                                {
                                    existingEntry.pacerDistance = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructRaceUploadedId)
                                {
                                    existingEntry.raceUploaded = convertObjToBool(childSnapshot.Value);
                                    bRaceUploadedChanged = true;
                                    continue;
                                }
                                if (key == runStructRaceRunFileNameId)
                                {
                                    existingEntry.runFileName = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructDateTimeId)
                                {
                                    existingEntry.runDateTime = convertObjToDateTime(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructId)
                                {
                                    existingEntry.id = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructDownloadURL)
                                {
                                    existingEntry.downloadURL = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructBeatPacerId)
                                {
                                    existingEntry.beatpacer = convertObjToInt(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructCaloriesId)
                                {
                                    existingEntry.calories = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructDistanceUnitId)
                                {
                                    existingEntry.distanceUnit = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructPaceUnitId)
                                {
                                    existingEntry.paceUnit = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructElevationGainId)
                                {
                                    existingEntry.elevationgain = convertObjToString(childSnapshot.Value);
                                    continue;

                                }
                                if (key == runStructTimeInSeconds)
                                {
                                    existingEntry.timeInSeconds = convertObjToInt(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructAvgTimeInSeconds)
                                {
                                    existingEntry.avgTimeInSeconds = convertObjToInt(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructCaloriesBurned)
                                {
                                    existingEntry.caloriesBurned = convertObjToDouble(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructElevationInMeters)
                                {
                                    existingEntry.elevationInMeters = convertObjToDouble(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructMetersTravelledId)
                                {
                                    existingEntry.metersTravelled = convertObjToDouble(childSnapshot.Value);
                                    continue;
                                }

                                // Throws an exception if the child isn't known.
                                throw new System.ArgumentException("Unknown item in run entry", "child");
                            } while (childIt.HasNext);

                            // Sent for every applied snapshot, even when no value actually
                            // differs.
                            MessagingCenter.Send<object, string>(this, "NewRun", null);
                            // A background upload starts only when this snapshot carried
                            // raceUploaded, its value is false, and neither App.Running nor
                            // App.Editing is set.
                            if (!existingEntry.raceUploaded)
                            {
                                if (bRaceUploadedChanged && !App.Running && !App.Editing)
                                {
                                    UploadMissingRun(existingEntry);
                                };
                            }
                        }
                        catch (Exception e)
                        {
                            App.ParseMethods.LogException(e);
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures outside the field loop detach all listeners and sign the user out, the
                // same recovery HandleUserValueChange uses.
                App.ParseMethods.LogException(e);
                removeListeners();
                FirebaseAuth.Instance.SignOut();
            }
        }

        /// <summary>
        /// Drops the run from memory when its node is removed; the local detail file and any
        /// storage copy are left in place.
        /// </summary>
        public void DeleteRunSnapshot(DataSnapshot snapshot)
        {
            try
            {
                if (snapshot != null)
                {
                    string runKey = snapshot.Key;
                    runs.Remove(runKey);
                }
            }
            catch (Exception)
            {
                removeListeners();
                FirebaseAuth.Instance.SignOut();
            }
        }

        /// <summary>
        /// Handles a run node reported as new: a known key updates the in-memory entry, and an
        /// unknown key gets a fresh entry named after the node. A new entry joins runs only when a
        /// distance child was present. Without one it stays out and is marked uploaded, so the
        /// upload step below passes it over.
        /// </summary>
        public void HandleRunSnapshot(DataSnapshot snapshot)
        {
            try
            {
                bool bRaceUploadedChanged = false;
                bool bExistingEntry = false;
                if (snapshot != null)
                {
                    string runKey = snapshot.Key;

                    RunEntry runEntry = null;
                    if (runs.ContainsKey(runKey))
                    {
                        runEntry = runs[runKey];
                        bExistingEntry = true;
                    }
                    else {
                        runEntry = new RunEntry();
                        // The node name is the initial id; an "id" child read later overwrites it,
                        // and runs.Add uses the final value.
                        runEntry.id = runKey;
                        bExistingEntry = false;
                    }

                    if ((snapshot.ChildrenCount > 0) && (runEntry != null))
                    {
                        try
                        {
                            Java.Util.IIterator childIt = snapshot.Children.Iterator();
                            do
                            {
                                DataSnapshot childSnapshot = (childIt.Next() as DataSnapshot);
                                string key = childSnapshot.Key;
                                if (key == runStructDistanceId)
                                {
                                    runEntry.distance = convertObjToString(childSnapshot.Value);
                                    continue;
                                }

                                if (key == runStructPaceId)
                                {
                                    runEntry.pace = convertObjToString(childSnapshot.Value);
                                    continue;
                                }

                                if (key == runStructDurationId)
                                {
                                    runEntry.duration = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructTitleId)
                                {
                                    runEntry.title = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructNotesId)
                                {
                                    runEntry.notes = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructTypeOfRunId)
                                {
                                    runEntry.typeOfRun = convertObjToInt(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructPacerResultId)
                                {
                                    runEntry.pacerResult = convertObjToString(childSnapshot.Value);
                                    continue;

                                }
                                if (key == runStructPacerSpeedId)
                                {
                                    runEntry.pacerSpeed = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructPacerDistanceId)
                                {
                                    runEntry.pacerDistance = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructRaceUploadedId)
                                {
                                    runEntry.raceUploaded = convertObjToBool(childSnapshot.Value);
                                    bRaceUploadedChanged = true;
                                    continue;
                                }
                                if (key == runStructRaceRunFileNameId)
                                {
                                    runEntry.runFileName = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructDateTimeId)
                                {
                                    runEntry.runDateTime = convertObjToDateTime(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructId)
                                {
                                    runEntry.id = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructDownloadURL)
                                {
                                    runEntry.downloadURL = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructBeatPacerId)
                                {
                                    runEntry.beatpacer = convertObjToInt(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructCaloriesId)
                                {
                                    runEntry.calories = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructDistanceUnitId)
                                {
                                    runEntry.distanceUnit = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructPaceUnitId)
                                {
                                    runEntry.paceUnit = convertObjToString(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructElevationGainId)
                                {
                                    runEntry.elevationgain = convertObjToString(childSnapshot.Value);
                                    continue;

                                }
                                if (key == runStructTimeInSeconds)
                                {
                                    runEntry.timeInSeconds = convertObjToInt(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructAvgTimeInSeconds)
                                {
                                    runEntry.avgTimeInSeconds = convertObjToInt(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructCaloriesBurned)
                                {
                                    runEntry.caloriesBurned = convertObjToDouble(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructElevationInMeters)
                                {
                                    runEntry.elevationInMeters = convertObjToDouble(childSnapshot.Value);
                                    continue;
                                }
                                if (key == runStructMetersTravelledId)
                                {
                                    runEntry.metersTravelled = convertObjToDouble(childSnapshot.Value);
                                    continue;
                                }
                                // Throws an exception if the child isn't known.
                                throw new System.ArgumentException("Unknown item in run entry", "child");
                            } while (childIt.HasNext);


                            // Existing entries were changed in place above, so only new ones need
                            // adding.
                            if (!bExistingEntry)
                            {
                                if (runEntry.distance != null)
                                {
                                    // Add throws when another entry already holds this id; the
                                    // inner catch logs it and the run stays out of the list.
                                    runs.Add(runEntry.id, runEntry);
                                }
                                else
                                {
                                    // Marking it uploaded keeps the upload step below from trying
                                    // to send a file for a node that has no distance.
                                    runEntry.raceUploaded = true;
                                }
                            }
                            MessagingCenter.Send<object, string>(this, "NewRun", null);
                            if (!runEntry.raceUploaded)
                            {
                                if (bRaceUploadedChanged && !App.Running && !App.Editing)
                                {
                                    UploadMissingRun(runEntry);
                                };
                            }
                        }
                        catch (Exception e)
                        {
                            App.ParseMethods.LogException(e);
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                removeListeners();
                FirebaseAuth.Instance.SignOut();
            }
        }

        /// <summary>
        /// Steps back a day at a time to the current culture's first weekday, at most six steps.
        /// With Monday as the first day, a Thursday moves back three days. If reading the culture
        /// throws, Sunday is used instead.
        /// </summary>
        private DateTime FirstDateInWeek(DateTime dt)
        {
            try
            {

                while (dt.DayOfWeek != Thread.CurrentThread.CurrentCulture.DateTimeFormat.FirstDayOfWeek)
                {
                    dt = dt.AddDays(-1);
                }
                return dt;
            }
            catch (Exception)
            {
                System.DayOfWeek testDay = System.DayOfWeek.Sunday;
                while (dt.DayOfWeek != testDay)
                {
                    dt = dt.AddDays(-1);
                }
                return dt;
            }
        }

        /// <summary>
        /// Scans the values and matches each entry's own id field rather than the dictionary key,
        /// since an "id" child can make the two differ; entries with a null id are skipped.
        /// </summary>
        public RunEntry GetRunEntry(string runId)
        {
            List<RunEntry> runEntryInfo = runs.Values.ToList();
            foreach (RunEntry entry in runEntryInfo)
            {
                if (entry.id != null)
                {
                    if (entry.id.Equals(runId))
                    {
                        return entry;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sums metersTravelled of runs in the same calendar year as passedDate; its month and day
        /// do not matter. For example, runs of 5000 m and 3000 m that year plus 2000 m the year
        /// before give 8000.
        /// </summary>
        public double DistanceInGivenYear(DateTime passedDate)
        {
            double totalMeters = 0;

            List<RunEntry> runEntryInfo = runs.Values.ToList();
            for (int i = 0; i < runEntryInfo.Count; i++)
            {
                RunEntry entry = runEntryInfo[i];

                if (entry.runDateTime.Year == passedDate.Year)
                {
                    totalMeters += entry.metersTravelled;
                }
            }
            return totalMeters;
        }

        public int TotalRunCount()
        {
            return runs.Count;
        }

        /// <summary>
        /// Newest first, as a new list on each call. The RunEntry objects are the ones held in
        /// runs, so changing one changes the cached run.
        /// </summary>
        public List<RunEntry> getAllRuns()
        {
            return runs.Values.ToList().OrderByDescending(o => o.runDateTime).ToList(); ;
        }

        /// <summary>
        /// Most recent run by runDateTime, or null when there are none.
        /// </summary>
        public RunEntry GetLastRun()
        {
            if (runs.Count > 0)
            {
                List<RunEntry> sortedList = runs.Values.ToList().OrderByDescending(o => o.runDateTime).ToList();

                return sortedList[0];
            }
            return null;
        }

        /// <summary>
        /// Runs from the current calendar month and the one before it, newest first. Month and year
        /// are compared together, so in January the earlier month is December of the previous year:
        /// a run last December is kept, while one from January a year ago is not.
        /// </summary>
        public List<RunEntry> getLastTwoMonthsRuns()
        {
            List<RunEntry> fullList = runs.Values.ToList().OrderByDescending(o => o.runDateTime).ToList();

            DateTime currentTimePeriod = DateTime.Now;
            DateTime lastTimePeriod = DateTime.Now;
            DateTime twoTimesAgo = lastTimePeriod.AddMonths(-1);
            DateTime firstDay = FirstDateInWeek(currentTimePeriod);

            List<RunEntry> resultList = new List<RunEntry>();
            foreach (RunEntry runEntry in fullList)
            {
                if ((runEntry.runDateTime.Year != currentTimePeriod.Year) &&
                    (runEntry.runDateTime.Year != twoTimesAgo.Year))
                {
                    continue;
                }
                if ((runEntry.runDateTime.Month != currentTimePeriod.Month || runEntry.runDateTime.Year != currentTimePeriod.Year) &&
                    (runEntry.runDateTime.Month != twoTimesAgo.Month || runEntry.runDateTime.Year != twoTimesAgo.Year))
                {
                    continue;
                }
                resultList.Add(runEntry);
            }

            return resultList;
        }

        /// <summary>
        /// One-time read of races/uid; the Task completes with whatever bool RunSingleEventListener
        /// puts into tcs.
        /// </summary>
        public async Task<bool> refreshRuns()
        {
            var tcs = new TaskCompletionSource<bool>();
            DatabaseReference racesRef = getRacesNode();

            racesRef.AddListenerForSingleValueEvent(new RunSingleEventListener(tcs));

            return await tcs.Task;
        }

        /// <summary>
        /// Detail file name: "run", the 14-digit stamp of runDateTime, and .dat. The RunListEntry
        /// overload below builds the identical name, so both entry types find the same file.
        /// </summary>
        private string getRunFileName(RunEntry run)
        {
            return string.Format("run{0}{1}{2}{3}{4}{5}.dat", run.runDateTime.Year.ToString("d4"),
                run.runDateTime.Month.ToString("d2"),
                run.runDateTime.Day.ToString("d2"),
                run.runDateTime.Hour.ToString("d2"),
                run.runDateTime.Minute.ToString("d2"),
                run.runDateTime.Second.ToString("d2"));
        }

        private string getRunFileName(RunListEntry run)
        {
            return string.Format("run{0}{1}{2}{3}{4}{5}.dat", run.runDateTime.Year.ToString("d4"),
                run.runDateTime.Month.ToString("d2"),
                run.runDateTime.Day.ToString("d2"),
                run.runDateTime.Hour.ToString("d2"),
                run.runDateTime.Minute.ToString("d2"),
                run.runDateTime.Second.ToString("d2"));
        }

        /// <summary>
        /// Removes the run from memory and its node from races/uid without waiting. For a recorded
        /// run whose file was uploaded, it also deletes the storage copy and awaits that. The local
        /// detail file stays on the device.
        /// </summary>
        public async Task DeleteRun(RunEntry run, bool manualEntry)
        {
            runs.Remove(run.id);

            DatabaseReference racesRef = getRacesNode();
            racesRef.Child(run.id).RemoveValue();

            // With manualEntry true, storage is not touched at all.
            if (!manualEntry)
            {
                string tempFilename = getRunFileName(run);
                StorageReference storageRef = GetStorageRootNode().Child(tempFilename);
                if (run.raceUploaded)
                {
                    await storageRef.DeleteAsync();
                }
            };
        }
        
        /// <summary>
        /// Exports the run as GPX or FIT under the "stravarun" name, then posts it as multipart
        /// form data with the account's access token. Returns null on HTTP 200 and an error text
        /// otherwise; an export failure and an upload failure return different fixed texts.
        /// </summary>
        public async Task<string> ShareToRelive(Xamarin.Auth.Account account, RunDetails passedRun, RunEntry passedEntry , bool bFast, bool bGPX=true)
        {
            string myPath;

            try
            {
                TestAuthenticator authenticator = new TestAuthenticator(account.Properties["access_token"]);
                if (bGPX)
                {
                    // bShareFile false writes the "stravarun" file without opening a share sheet;
                    // the name built next must match what the export wrote.
                    ExportGPS(passedRun, passedEntry, false);
                    string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    string fileName = string.Format("stravarun{0}{1}{2}{3}{4}{5}.gpx", passedEntry.runDateTime.Year.ToString("d4"),
                    passedEntry.runDateTime.Month.ToString("d2"),
                    passedEntry.runDateTime.Day.ToString("d2"),
                    passedEntry.runDateTime.Hour.ToString("d2"),
                    passedEntry.runDateTime.Minute.ToString("d2"),
                    passedEntry.runDateTime.Second.ToString("d2"));
                    myPath = System.IO.Path.Combine(documents, fileName);
                }
                else {
                    ExportFIT(passedRun, passedEntry, false);
                    string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    string fileName = string.Format("stravarun{0}{1}{2}{3}{4}{5}.fit", passedEntry.runDateTime.Year.ToString("d4"),
                    passedEntry.runDateTime.Month.ToString("d2"),
                    passedEntry.runDateTime.Day.ToString("d2"),
                    passedEntry.runDateTime.Hour.ToString("d2"),
                    passedEntry.runDateTime.Minute.ToString("d2"),
                    passedEntry.runDateTime.Second.ToString("d2"));
                    myPath = System.IO.Path.Combine(documents, fileName);
                };
            } catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                System.Console.WriteLine("Relive Exception");
                System.Console.WriteLine(e.Message);
                return "Unable To Generate Share File";
            };

            // Any exception in this block, whether from the network, the file or HTTP, yields the
            // same fixed message.
            try {
                string accessToken = account.Properties["access_token"];


                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("multipart/form-data"));
                // The token goes in a Bearer authorization header on every request this client
                // makes.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                string url = "https://public.api.relive.cc/v1/upload";

                HttpResponseMessage result;
                // The whole file is read into memory as the request body.
                System.Net.Http.ByteArrayContent fileContent = new System.Net.Http.ByteArrayContent(System.IO.File.ReadAllBytes(myPath));
                MultipartFormDataContent form = new MultipartFormDataContent();
                fileContent.Headers.Add("Content-Type", "application/octet-stream");
                fileContent.Headers.Add("Content-Disposition", "form-data; name=\"file\"; filename=\"" + myPath + "\"");

                form.Add(fileContent, "file", myPath);
                // external_id carries the run id, name carries the run title, and type is always
                // run.
                form.Add(new StringContent(passedEntry.id), "external_id");
                form.Add(new StringContent("run"), "type");
                form.Add(new StringContent(passedEntry.title), "name");

                result = await client.PostAsync(new Uri(url), form);
                if ((result != null) && (result.StatusCode == HttpStatusCode.OK) )
                {
                    return null;
                }
                else {
                    return string.Format("Error : {0}", result.StatusCode.ToString());
                }
            } catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                System.Console.WriteLine("Relive Exception");
                System.Console.WriteLine(e.Message);
                return string.Format("Error : Run already exists on Relive");
            }
        }
        
        public async Task<string> ShareToSmashRun(Xamarin.Auth.Account account, RunDetails passedRun, RunEntry passedEntry, bool bquiet, bool bGPX = true)
        {
            string myPath;

            try
            {
                TestAuthenticator authenticator = new TestAuthenticator(account.Properties["access_token"]);

                if (bGPX)
                {
                    ExportGPS(passedRun, passedEntry, false);
                    string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    string fileName = string.Format("stravarun{0}{1}{2}{3}{4}{5}.gpx", passedEntry.runDateTime.Year.ToString("d4"),
                    passedEntry.runDateTime.Month.ToString("d2"),
                    passedEntry.runDateTime.Day.ToString("d2"),
                    passedEntry.runDateTime.Hour.ToString("d2"),
                    passedEntry.runDateTime.Minute.ToString("d2"),
                    passedEntry.runDateTime.Second.ToString("d2"));
                    myPath = System.IO.Path.Combine(documents, fileName);
                }
                else {
                    ExportFIT(passedRun, passedEntry, false);
                    string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    string fileName = string.Format("stravarun{0}{1}{2}{3}{4}{5}.fit", passedEntry.runDateTime.Year.ToString("d4"),
                    passedEntry.runDateTime.Month.ToString("d2"),
                    passedEntry.runDateTime.Day.ToString("d2"),
                    passedEntry.runDateTime.Hour.ToString("d2"),
                    passedEntry.runDateTime.Minute.ToString("d2"),
                    passedEntry.runDateTime.Second.ToString("d2"));
                    myPath = System.IO.Path.Combine(documents, fileName);
                };
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                Android.Util.Log.WriteLine(Android.Util.LogPriority.Assert, "SmashRun", e.Message);
                return "Unable To Generate Share File";
            };

            try {
                string accessToken = account.Properties["access_token"];

                HttpResponseMessage result;
                HttpClient client = new HttpClient();
                // GPX goes as the raw XML text of the file in the request body, and FIT goes as a
                // multipart file. The failure text uses the response's reason phrase.
                if (bGPX)
                {
                    string myData;
                    using (var fileStream = File.Open(myPath, FileMode.Open))
                    {
                        if (fileStream == null)
                        {
                            return "File error, please try again";
                        };
                        using (var readStream = new StreamReader(fileStream))
                        {
                            myData = readStream.ReadToEnd();
                        };
                    };


                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    string url = "https://api.smashrun.com/v1/my/activities/";

                    result = await client.PostAsync(new Uri(url), new StringContent(myData));
                }
                else {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("multipart/form-data"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    string url = "https://api.smashrun.com/v1/my/activities/";

                    System.Net.Http.ByteArrayContent fileContent = new System.Net.Http.ByteArrayContent(System.IO.File.ReadAllBytes(myPath));
                    MultipartFormDataContent form = new MultipartFormDataContent();
                    fileContent.Headers.Add("Content-Type", "application/octet-stream");
                    fileContent.Headers.Add("Content-Disposition", "form-data; name=\"file\"; filename=\"" + myPath + "\"");

                    form.Add(fileContent, "file", myPath);

                    result = await client.PostAsync(new Uri(url), form);
                }
                if ((result != null) && (result.StatusCode == HttpStatusCode.OK))
                {
                    return null;
                }
                else {
                    return string.Format("Error : {0}", result.ReasonPhrase);
                }
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                Android.Util.Log.WriteLine(Android.Util.LogPriority.Assert, "SmashRun", e.Message);
                return string.Format("Error : Run already exists on SmashRun");
            }
        }

        /// <summary>
        /// Like the SmashRun upload, but the endpoint carries the activity type and, when
        /// trainAsOneID is non-empty, the workout id as query values. FIT is posted as a plain body
        /// with the FIT media type.
        /// </summary>
        public async Task<string> ShareToTrainAsOne(Xamarin.Auth.Account account, RunDetails passedRun, RunEntry passedEntry, string trainAsOneID, bool bGPX = true)
        {
            string myPath;

            try
            {
                TestAuthenticator authenticator = new TestAuthenticator(account.Properties["access_token"]);

                if (bGPX)
                {
                    ExportGPS(passedRun, passedEntry, false);
                    string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    string fileName = string.Format("stravarun{0}{1}{2}{3}{4}{5}.gpx", passedEntry.runDateTime.Year.ToString("d4"),
                    passedEntry.runDateTime.Month.ToString("d2"),
                    passedEntry.runDateTime.Day.ToString("d2"),
                    passedEntry.runDateTime.Hour.ToString("d2"),
                    passedEntry.runDateTime.Minute.ToString("d2"),
                    passedEntry.runDateTime.Second.ToString("d2"));
                    myPath = System.IO.Path.Combine(documents, fileName);
                }
                else {
                    ExportFIT(passedRun, passedEntry, false);
                    string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    string fileName = string.Format("stravarun{0}{1}{2}{3}{4}{5}.fit", passedEntry.runDateTime.Year.ToString("d4"),
                    passedEntry.runDateTime.Month.ToString("d2"),
                    passedEntry.runDateTime.Day.ToString("d2"),
                    passedEntry.runDateTime.Hour.ToString("d2"),
                    passedEntry.runDateTime.Minute.ToString("d2"),
                    passedEntry.runDateTime.Second.ToString("d2"));
                    myPath = System.IO.Path.Combine(documents, fileName);
                };
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                Android.Util.Log.WriteLine(Android.Util.LogPriority.Assert, "Train", e.Message);
                return "Unable To Generate Share File";
            };

            try {
                string accessToken = account.Properties["access_token"];

                HttpClient client = new HttpClient();
                HttpResponseMessage result;
                    
                if (bGPX)
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    string url;
                    // A null or empty trainAsOneID leaves the workout id out of the query.
                    if ((trainAsOneID == null) || (trainAsOneID.Length < 1))
                    {
                        url = "https://beta.trainasone.com/api/sync/activity/gpx?activityType=RUN";
                    } else
                    {
                        url = string.Format("https://beta.trainasone.com/api/sync/activity/gpx?activityType=RUN&workoutId={0}", trainAsOneID);
                    };
                    string myData;
                    using (var fileStream = File.Open(myPath, FileMode.Open))
                    {
                        if (fileStream == null)
                        {
                            return "File error, please try again";
                        };
                        using (var readStream = new StreamReader(fileStream))
                        {
                            myData = readStream.ReadToEnd();
                        };
                    };

                    result = await client.PostAsync(new Uri(url), new StringContent(myData));
                } else {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    string url;
                    if ((trainAsOneID == null) || (trainAsOneID.Length < 1))
                    {
                        url = "https://beta.trainasone.com/api/sync/activity/fit?activityType=RUN";
                    } else
                    {
                        url = string.Format("https://beta.trainasone.com/api/sync/activity/fit?activityType=RUN&workoutId={0}", trainAsOneID);
                    };

                    ByteArrayContent myContent = new ByteArrayContent(File.ReadAllBytes(myPath));
                    myContent.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ant.fit");

                    result = await client.PostAsync(new Uri(url), myContent);
                };

                if ((result != null) && (result.StatusCode == HttpStatusCode.OK))
                {
                    return null;
                }
                else {
                    return string.Format("Error : {0}", result.StatusCode.ToString());
                }
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                Android.Util.Log.WriteLine(Android.Util.LogPriority.Assert, "Train", e.Message);
                return string.Format("Error : Run already exists on TrainAsOne");
            }
        }

        /// <summary>
        /// Uploads through StravaSharp, with the entry title as the name and the notes as the
        /// description. Without bFast it then polls the upload status until Strava reports an
        /// activity id and readiness: up to 20 requests with 2 seconds after each, about 40
        /// seconds. With bFast it returns once the upload is accepted.
        /// </summary>
        public async Task<string> ShareToStrava(Xamarin.Auth.Account account, RunDetails passedRun, RunEntry passedEntry , bool bFast , bool bGPX = true)
        {
            Client client;
            TestAuthenticator authenticator;

            string fileName;
            string myPath;

            try
            {
                authenticator = new TestAuthenticator(account.Properties["access_token"]);
                client = new Client(authenticator);
                if (bGPX)
                {
                    ExportGPS(passedRun, passedEntry, false);
                    string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    fileName = string.Format("stravarun{0}{1}{2}{3}{4}{5}.gpx", passedEntry.runDateTime.Year.ToString("d4"),
                    passedEntry.runDateTime.Month.ToString("d2"),
                    passedEntry.runDateTime.Day.ToString("d2"),
                    passedEntry.runDateTime.Hour.ToString("d2"),
                    passedEntry.runDateTime.Minute.ToString("d2"),
                    passedEntry.runDateTime.Second.ToString("d2"));
                    myPath = System.IO.Path.Combine(documents, fileName);
                }
                else {
                    ExportFIT(passedRun, passedEntry, false);
                    string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    fileName = string.Format("stravarun{0}{1}{2}{3}{4}{5}.fit", passedEntry.runDateTime.Year.ToString("d4"),
                    passedEntry.runDateTime.Month.ToString("d2"),
                    passedEntry.runDateTime.Day.ToString("d2"),
                    passedEntry.runDateTime.Hour.ToString("d2"),
                    passedEntry.runDateTime.Minute.ToString("d2"),
                    passedEntry.runDateTime.Second.ToString("d2"));
                    myPath = System.IO.Path.Combine(documents, fileName);
                };
            } catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                Android.Util.Log.WriteLine(Android.Util.LogPriority.Assert, "Strava", e.Message);
                return "Unable To Generate Share File";
            }

            try {
                using (var stream = File.Open(myPath, FileMode.Open))
                {
                    if (stream == null)
                    {
                        return "File error, please try again";
                    }
                    string title;
                    // Notes shorter than two characters are replaced by a fixed default
                    // description.
                    if ((passedEntry.notes == null) || (passedEntry.notes == string.Empty) || (passedEntry.notes.Length < 2))
                    {
                        title = "www.striderapp.example";
                    }
                    else {
                        title = passedEntry.notes;
                    }
                    UploadStatus result;
                    if (bGPX)
                    {
                        result = await client.Activities.Upload(ActivityType.Run, DataType.Gpx, stream, fileName, passedEntry.title, title, true, false);
                    }
                    else
                    {
                        result = await client.Activities.Upload(ActivityType.Run, DataType.Fit, stream, fileName, passedEntry.title, title, true, false);
                    }
                    // A null status is treated as a timeout, and a non-empty Error as a rejection
                    // whose text is passed back.
                    if (result == null)
                    {
                        return "Strava Timeout, please try again";
                    }
                    if (!String.IsNullOrEmpty(result.Error))
                    {
                        return string.Format("Error : {0}", result.Error);
                    }
                    if (!bFast)
                    {
                        bool bDone = false;
                        int count = 0;
                        while (((result.ActivityId == 0) || (result.IsReady == false)) && ((count < 20) && (bDone == false)))
                        {
                            // Each pass asks for the status first and then waits 2 seconds.
                            result = await client.Activities.GetUploadStatus(result.Id);
                            await Task.Delay(2000);
                            count++;
                        };
                        if (count >= 20)
                        {
                            return "Strava Upload Timeout";
                        };
                        if (result.IsReady == true)
                        {
                            return null;
                        }
                        return "Strava Upload Timeout";
                    }
                    else
                    {
                        return null;
                    }
                }

            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                Android.Util.Log.WriteLine(Android.Util.LogPriority.Assert, "Strava", e.Message);
                return string.Format("Error : Run already exists on Strava");
            }
        }

        /// <summary>
        /// Public form that exports the FIT file under the "run" name and opens the Android share
        /// sheet.
        /// </summary>
        public void ExportFIT(RunDetails passedRun, RunEntry passedEntry)
        {
            ExportFIT(passedRun, passedEntry, true);
        }

        /// <summary>
        /// Rebuilds a UTC DateTime from the whole seconds since the epoch that StravaSharp's helper
        /// returns, so fractions of a second are dropped before the time becomes a FIT timestamp.
        /// </summary>
        private DateTime FromUnixEpochTime(DateTime firstTime)
        {
            long value = StravaSharp.Extensions.GetSecondsSinceUnixEpoch(firstTime);

            DateTime convertBack = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            convertBack = convertBack.AddSeconds(value);
            return convertBack;
        }

        /// <summary>
        /// Writes the run as a FIT activity. First comes a file id message; then, for each recorded
        /// section, a timer Start event and its record messages, with a Stop event before every
        /// later section; then a StopAll event and one session message with the totals. With
        /// bShareFile the file is named "run…" and shared; otherwise it is named "stravarun…" for
        /// the upload methods.
        /// </summary>
        private void ExportFIT(RunDetails passedRun, RunEntry passedEntry, bool bShareFile)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string fileName;
            if (bShareFile)
            {
                fileName = string.Format("run{0}{1}{2}{3}{4}{5}.fit", passedEntry.runDateTime.Year.ToString("d4"),
                passedEntry.runDateTime.Month.ToString("d2"),
                passedEntry.runDateTime.Day.ToString("d2"),
                passedEntry.runDateTime.Hour.ToString("d2"),
                passedEntry.runDateTime.Minute.ToString("d2"),
                passedEntry.runDateTime.Second.ToString("d2")); // Share
            } else {
                fileName = string.Format("stravarun{0}{1}{2}{3}{4}{5}.fit", passedEntry.runDateTime.Year.ToString("d4"),
                passedEntry.runDateTime.Month.ToString("d2"),
                passedEntry.runDateTime.Day.ToString("d2"),
                passedEntry.runDateTime.Hour.ToString("d2"),
                passedEntry.runDateTime.Minute.ToString("d2"),
                passedEntry.runDateTime.Second.ToString("d2")); // Strava
            };
            string myPath = System.IO.Path.Combine(documents, fileName);

            // Starts as the entry's time and is replaced by the first recorded point's time; the
            // session message compares the two.
            DateTime fitStartTime = passedEntry.runDateTime;

            var fileIdMesgObj = new Dynastream.Fit.FileIdMesg(); // Every FIT file MUST contain a 'File ID' message

            var recordMesgs = new List<Dynastream.Fit.RecordMesg>();

            {
                fileIdMesgObj.SetType(Dynastream.Fit.File.Activity); // Indicates that the file is of type 'Activity'
                fileIdMesgObj.SetManufacturer(255);
                fileIdMesgObj.SetProduct(22);
                fileIdMesgObj.SetSerialNumber(1234);
                fileIdMesgObj.SetTimeCreated(new Dynastream.Fit.DateTime(FromUnixEpochTime(System.DateTime.Now)));
            }
            List<RunSegments> listOfSegments;
            // A run without AllSegments is wrapped as one segment built from its totals and
            // Positions, so the loops below handle both shapes the same way.
            if (passedRun.AllSegments != null)
            {
                listOfSegments = passedRun.AllSegments;
            }
            else
            {
                RunSegments newSegment = new RunSegments();
                newSegment.startTimeInMilliSeconds = 0;
                newSegment.distanceInMeters = passedRun.distanceInMeters;
                newSegment.pacerDistanceInMeters = passedRun.pacerDistanceInMeters;
                newSegment.endTimeInMilliSeconds = passedRun.timeInSeconds * 1000;
                newSegment.totalTimeInSeconds = passedRun.timeInSeconds;
                newSegment.RunSections = passedRun.Positions;
                listOfSegments = new List<RunSegments>();
                listOfSegments.Add(newSegment);
            };
            // Encodes with FIT protocol 2.0.
            Dynastream.Fit.Encode encode = new Dynastream.Fit.Encode(Dynastream.Fit.ProtocolVersion.V20);

            using System.IO.FileStream fitDest = new System.IO.FileStream(myPath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);

            // The file id message is written first, before any event or record.
            encode.Open(fitDest);
            encode.Write(fileIdMesgObj);
            double runningDistance = 0;
            bool bFirstPoint = true;
            StorePosition lastPos = null;
            int runSegment = 0;
            bool bFirstRunPos = true;

            // Segments hold lists of sections, and each section is a list of points; the section
            // is the unit that gets its own Start and Stop events.
            foreach (RunSegments segment in listOfSegments)
            {
                foreach (var list in segment.RunSections)
                {
                    // Every section after the first closes the previous one with a Stop event
                    // stamped with the last point written, then opens a new event group.
                    // runSegment goes through Convert.ToByte, which throws once it passes 255.
                    if (!bFirstRunPos)
                    {
                        Dynastream.Fit.EventMesg eventMesg = new Dynastream.Fit.EventMesg();
                        eventMesg.SetEventType(Dynastream.Fit.EventType.Stop);
                        eventMesg.SetEvent(Dynastream.Fit.Event.Timer);
                        eventMesg.SetTimerTrigger(Convert.ToByte(Dynastream.Fit.TimerTrigger.Manual));
                        eventMesg.SetEventGroup(Convert.ToByte(runSegment));
                        eventMesg.SetTimestamp(new Dynastream.Fit.DateTime(FromUnixEpochTime(lastPos.position.Timestamp.DateTime)));
                        encode.Write(eventMesg);
                        runSegment++;
                    }
                    // Reset so the first point of this section writes the Start event. A section
                    // with no points leaves the flag set, so the next section writes no Stop
                    // event.
                    bFirstRunPos = true;
                    foreach (StorePosition item in list)
                    {
                        if (bFirstRunPos)
                        {
                            Dynastream.Fit.EventMesg eventMesg = new Dynastream.Fit.EventMesg();
                            eventMesg.SetEventType(Dynastream.Fit.EventType.Start);
                            eventMesg.SetEvent(Dynastream.Fit.Event.Timer);
                            eventMesg.SetEventGroup(Convert.ToByte(runSegment));
                            eventMesg.SetTimerTrigger(Convert.ToByte(Dynastream.Fit.TimerTrigger.Manual));
                            eventMesg.SetTimestamp(new Dynastream.Fit.DateTime(FromUnixEpochTime(item.position.Timestamp.DateTime)));

                            encode.Write(eventMesg);
                            bFirstRunPos = false;
                        }

                        // The very first point fixes the FIT start time; each later point adds its
                        // distance from the previous point to the running total.
                        if (bFirstPoint)
                        {
                            lastPos = item;
                            bFirstPoint = false;
                            fitStartTime = item.position.Timestamp.DateTime;
                        }
                        else
                        {
                            if (lastPos != null)
                            {
                                runningDistance += SharedFunctions.Instance.CalculateDistanceInMetersAlt(lastPos, item);
                            }
                            lastPos = item;
                        };

                        var recordMesg = new Dynastream.Fit.RecordMesg();
                        // FIT stores degrees as semicircles, computed as degrees × 2^31 / 180: 45°
                        // gives 536870912 and -90° gives -1073741824.
                        int thisSemiCircleLongitude = (int)(item.position.Longitude * System.Math.Pow(2, 31) / 180);
                        int thisSemiCircleLatitude = (int)(item.position.Latitude * System.Math.Pow(2, 31) / 180);

                        recordMesg.SetDistance((float)runningDistance);
                        recordMesg.SetAltitude((float)item.position.AdjustedAltitude);
                        recordMesg.SetSpeed((float)item.position.Speed);
                        recordMesg.SetTimestamp(new Dynastream.Fit.DateTime(FromUnixEpochTime(item.position.Timestamp.DateTime)));
                        recordMesg.SetActivityType(Dynastream.Fit.ActivityType.Running);
                        recordMesg.SetPositionLong(thisSemiCircleLongitude);
                        recordMesg.SetPositionLat(thisSemiCircleLatitude);
                        // Heart rate is written only when a reading above zero exists, so points
                        // without a reading carry no heart-rate field.
                        if (item.heartReading > 0)
                        {
                            recordMesg.SetHeartRate((byte)item.heartReading);
                        };
                        recordMesgs.Add(recordMesg);
                    }

                    // Records are written per section and the list is cleared, so each section's
                    // records follow its own Start event.
                    encode.Write(recordMesgs);
                    recordMesgs.Clear();
                }
            };
            // A single StopAll event ends the timer after the last section, in the last event
            // group used.
            Dynastream.Fit.EventMesg stopeventMesg = new Dynastream.Fit.EventMesg();
            stopeventMesg.SetEventType(Dynastream.Fit.EventType.StopAll);
            stopeventMesg.SetEvent(Dynastream.Fit.Event.Timer);
            stopeventMesg.SetTimerTrigger(Convert.ToByte(Dynastream.Fit.TimerTrigger.Manual));
            stopeventMesg.SetEventGroup(Convert.ToByte(runSegment));
            // Last point of the last section of the last segment. An empty run makes these Last
            // calls throw, which the share methods turn into their could-not-generate message.
            StorePosition lastPosition = listOfSegments.Last().RunSections.Last().Last();
            stopeventMesg.SetTimestamp(new Dynastream.Fit.DateTime(FromUnixEpochTime(lastPosition.position.Timestamp.DateTime)));
            encode.Write(stopeventMesg);

            var sessionMesg = new Dynastream.Fit.SessionMesg();
            // When runDateTime equals the first point's time, both branches agree; otherwise the
            // first recorded point wins. The end is the start plus timeInSeconds, for example 1800
            // s after the first point.
            if (System.DateTime.Compare(passedEntry.runDateTime, fitStartTime) == 0)
            {
                DateTime endTime = passedEntry.runDateTime;
                endTime = endTime.AddSeconds(passedRun.timeInSeconds);
                sessionMesg.SetTimestamp(new Dynastream.Fit.DateTime(FromUnixEpochTime(endTime)));
                sessionMesg.SetStartTime(new Dynastream.Fit.DateTime(FromUnixEpochTime(passedEntry.runDateTime)));
            }
            else
            {
                DateTime endTime = fitStartTime;
                endTime = endTime.AddSeconds(passedRun.timeInSeconds);
                sessionMesg.SetTimestamp(new Dynastream.Fit.DateTime(FromUnixEpochTime(endTime)));
                sessionMesg.SetStartTime(new Dynastream.Fit.DateTime(FromUnixEpochTime(fitStartTime)));
            };
            sessionMesg.SetSport(Dynastream.Fit.Sport.Running);
            sessionMesg.SetTotalElapsedTime(passedRun.timeInSeconds);
            // Total distance is the sum of the point-to-point distances computed above, not the
            // run's stored distanceInMeters.
            sessionMesg.SetTotalDistance((float)runningDistance);
            sessionMesg.SetEvent(Dynastream.Fit.Event.Session);
            sessionMesg.SetTrigger(Dynastream.Fit.SessionTrigger.ActivityEnd);


            encode.Write(sessionMesg);

            // Close completes the encoded file, so it has to come before the stream is closed.
            encode.Close();
            fitDest.Close();

            if (bShareFile)
            {
                Intent sharingIntent = new Intent();
                Android.App.Activity currentActivity = CrossCurrentActivity.Current.Activity;
                Java.IO.File thisFile = new Java.IO.File(myPath);
                thisFile.SetReadable(true);
                // The authority must match a FileProvider declared by the app under the package
                // name plus ".fileprovider". The content URI lets the receiving app read the file
                // without direct access to the app's folder.
                Android.Net.Uri myUri = FileProvider.GetUriForFile(currentActivity, currentActivity.ApplicationContext.PackageName + ".fileprovider", thisFile);
                sharingIntent.SetAction(Intent.ActionSend);
                // GrantReadUriPermission passes read access for the URI to the app the user picks
                // in the chooser.
                sharingIntent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask | ActivityFlags.NewDocument);
                sharingIntent.SetType("application/fits");
                sharingIntent.PutExtra(Intent.ExtraStream, myUri);
                sharingIntent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask | ActivityFlags.NewDocument);
                currentActivity.StartActivity(Intent.CreateChooser(sharingIntent, "Share FIT File"));
            }
        }

        public void ExportGPS(RunDetails passedRun, RunEntry passedEntry)
        {
            ExportGPS(passedRun, passedEntry, true);
        }

        /// <summary>
        /// Writes the run as GPX: metadata from the entry title and run start, then one track per
        /// recorded section. Each track holds one track segment of points with position, adjusted
        /// altitude, time, speed and, when positive, heart rate. Naming and sharing follow
        /// ExportFIT.
        /// </summary>
        private void ExportGPS(RunDetails passedRun, RunEntry passedEntry, bool bShareFile)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string fileName;
            if (bShareFile)
            {
                fileName = string.Format("run{0}{1}{2}{3}{4}{5}.gpx", passedEntry.runDateTime.Year.ToString("d4"),
                passedEntry.runDateTime.Month.ToString("d2"),
                passedEntry.runDateTime.Day.ToString("d2"),
                passedEntry.runDateTime.Hour.ToString("d2"),
                passedEntry.runDateTime.Minute.ToString("d2"),
                passedEntry.runDateTime.Second.ToString("d2")); // Share
            }
            else {
                fileName = string.Format("stravarun{0}{1}{2}{3}{4}{5}.gpx", passedEntry.runDateTime.Year.ToString("d4"),
                passedEntry.runDateTime.Month.ToString("d2"),
                passedEntry.runDateTime.Day.ToString("d2"),
                passedEntry.runDateTime.Hour.ToString("d2"),
                passedEntry.runDateTime.Minute.ToString("d2"),
                passedEntry.runDateTime.Second.ToString("d2")); // Strava
            };
            string myPath = System.IO.Path.Combine(documents, fileName);
            {
                GpxWriter writer = new GpxWriter(System.IO.File.CreateText(myPath).BaseStream);

                GpxMetadata metadata = new GpxMetadata();
                metadata.Name = passedEntry.title;
                // The metadata time is the run's own startDateTime, not the first point's time as
                // in the FIT export.
                metadata.Time = passedRun.startDateTime;

                writer.WriteMetadata(metadata);

                List<RunSegments> listOfSegments;
                if (passedRun.AllSegments != null)
                {
                    listOfSegments = passedRun.AllSegments;
                }
                else {
                    RunSegments newSegment = new RunSegments();
                    newSegment.startTimeInMilliSeconds = 0;
                    newSegment.distanceInMeters = passedRun.distanceInMeters;
                    newSegment.pacerDistanceInMeters = passedRun.pacerDistanceInMeters;
                    newSegment.endTimeInMilliSeconds = passedRun.timeInSeconds * 1000;
                    newSegment.totalTimeInSeconds = passedRun.timeInSeconds;
                    newSegment.RunSections = passedRun.Positions;
                    listOfSegments = new List<RunSegments>();
                    listOfSegments.Add(newSegment);
                };


                foreach (RunSegments segment in listOfSegments)
                {
                    foreach (var list in segment.RunSections)
                    {
                        // A new track per section, so a run with pauses shows as several tracks
                        // sharing the run title.
                        GpxTrack track = new GpxTrack();
                        track.Name = passedEntry.title;

                        GpxTrackSegment trackSegment = new GpxTrackSegment();

                        foreach (var item in list)
                        {
                            GpxTrackPoint gpsPoint = new GpxTrackPoint()
                            {
                                Longitude = item.position.Longitude,
                                Latitude = item.position.Latitude,
                                Elevation = item.position.AdjustedAltitude,
                                Time = item.position.Timestamp.DateTime,
                                Speed = item.position.Speed
                            };
                            if (item.heartReading > 0)
                            {
                                gpsPoint.HeartRate = (int)item.heartReading;
                            }
                            trackSegment.TrackPoints.Add(gpsPoint);
                        };
                        track.Segments.Add(trackSegment);

                        writer.WriteTrack(track);
                    }
                };

                // The writer is disposed before any sharing, so the file is written out by the
                // time it is handed on.
                writer.Dispose();
            };

            if (bShareFile)
            {
                Intent sharingIntent = new Intent();
                Android.App.Activity currentActivity = CrossCurrentActivity.Current.Activity;
                Java.IO.File thisFile = new Java.IO.File(myPath);
                thisFile.SetReadable(true);
                Android.Net.Uri myUri = FileProvider.GetUriForFile(currentActivity, currentActivity.ApplicationContext.PackageName + ".fileprovider", thisFile);
                sharingIntent.SetAction(Intent.ActionSend);
                sharingIntent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask | ActivityFlags.NewDocument);
                sharingIntent.SetType("application/gpx+xml");
                sharingIntent.PutExtra(Intent.ExtraStream, myUri);
                sharingIntent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask | ActivityFlags.NewDocument);
                currentActivity.StartActivity(Intent.CreateChooser(sharingIntent, "Share GPX File"));
            }
        }

        /// <summary>
        /// Shares a PNG from the personal folder through the same FileProvider route as the
        /// exports.
        /// </summary>
        public void ShareImage(string passedName)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string fileName = System.IO.Path.Combine(documents, passedName);

            Intent sharingIntent = new Intent();
            Android.App.Activity currentActivity = CrossCurrentActivity.Current.Activity;
            Java.IO.File thisFile = new Java.IO.File(fileName);
            thisFile.SetReadable(true);
            Android.Net.Uri myUri = FileProvider.GetUriForFile(currentActivity, currentActivity.ApplicationContext.PackageName + ".fileprovider", thisFile);
            sharingIntent.SetAction(Intent.ActionSend);
            sharingIntent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask | ActivityFlags.NewDocument);
            sharingIntent.SetType("image/png");
            sharingIntent.PutExtra(Intent.ExtraStream, myUri);
            sharingIntent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask | ActivityFlags.NewDocument);
            currentActivity.StartActivity(Intent.CreateChooser(sharingIntent, "Share"));
        }

        /// <summary>
        /// Adverts show whenever doesUserHaveSubscription is false, so this call can also start a
        /// subscription check or clear an expired date, as that method does.
        /// </summary>
        public bool showAdverts()
        {
            if (doesUserHaveSubscription())
            {
                return false;
            }
            else
            {

                return true;
            }
        }

        /// <summary>
        /// Starts a background VerifySubscriptions(false) roughly every two days. It runs only with
        /// a stored end date, no check running, and either no last-check date or one whose day of
        /// year is at least 2 away from today's. The flag is raised up front so concurrent calls
        /// stop early, and it stays raised when a check starts.
        /// </summary>
        public void DailySubscriptionCheck()
        {
            bool bPerformCheck = false;
            if (subscriptionDateString == null || subscriptionDateString.Length < 4)
            {
                return;
            }
            if (bCheckingSubState)
            {
                return;
            }
            bCheckingSubState = true;

            // With no last-check date, today is recorded and the check runs now.
            if (dateCheckString == null || dateCheckString.Length < 4)
            {
                dateCheckString = DateTime.Now.ToString(database_date_format);
                bPerformCheck = true;
            }

            DateTime parseResult;

            DateTime.TryParseExact(dateCheckString, database_date_format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parseResult);
            // Only DayOfYear is compared, and the year is ignored. A last check on day 100 with
            // today day 102 gives -2 and checks; day 365 with today day 1 gives 364 and checks;
            // the same day number a year later gives 0 and does not check.
            var diffResult = parseResult.DayOfYear - DateTime.Now.DayOfYear;


            if ((diffResult >= 2) || (diffResult <= -2))
            {
                bPerformCheck = true;
            }

            if (bPerformCheck)
            {
                bCheckingSubState = true;

                dateCheckString = DateTime.Now.ToString(database_date_format);
                // Task.Run moves the network calls off the caller's thread; this method returns
                // before the check finishes.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await VerifySubscriptions(false);
                });
            }
            else
            {
                // No check is due, so the flag raised above is dropped again.
                bCheckingSubState = false;
            }
        }

        /// <summary>
        /// Records a store-confirmed end date. Clearing the trial flag first means a later expiry
        /// goes through store verification instead of ending at once. The date write is not
        /// awaited; the method waits a fixed 100 ms.
        /// </summary>
        public async Task StoreSubscriptionEndDate(DateTime endDate)
        {
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;
            Preferences.Set("subTrial", false);
            string dateString = endDate.ToString(database_date_format);
            setSubscriptionEndDate(dateString);
            await Task.Delay(100);
        }

        /// <summary>
        /// Starts one background verification with bRefresh true and counts it in
        /// numSubscriptionCheckTests; while a check runs, nothing is started or counted.
        /// </summary>
        private void CheckSubscriptionState()
        {
            if (bCheckingSubState)
            {
                return;
            }
            bCheckingSubState = true;

            numSubscriptionCheckTests++;

            System.Threading.Tasks.Task.Run(async () =>
            {
                await VerifySubscriptions(true);
            });
        }

        /// <summary>
        /// Checks the saved receipt of the store named in storePurchasedFrom, then updates or
        /// clears the end date. "iTUNES" tries the live endpoint, then the sandbox on 21007; "PLAY"
        /// uses one endpoint. Code 0 refreshes the date, the listed retry codes and 99999 keep it,
        /// and any other code cancels. bRefresh affects only the iTunes success path.
        /// </summary>
        private async Task VerifySubscriptions(bool bRefresh)
        {
            string storePurchasedFrom = getStorePurchasedFrom();
            string iTunesSignedData = getItunesSignedData();
            string playSignedData = getPlaySignedData();


            // With no store recorded, an empty value with a past end date clears the subscription,
            // while "None" returns without touching the date.
            if (storePurchasedFrom == string.Empty || storePurchasedFrom == "None")
            {
                if (storePurchasedFrom == string.Empty)
                {
                    DateTime parseResult;

                    DateTime.TryParseExact(subscriptionDateString, database_date_format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parseResult);
                    if (parseResult.Date < DateTime.Now.Date)
                    {
                        // End Of Subscription Date.
                        setSubscriptionEndDate(string.Empty);
                    }
                }
                bCheckingSubState = false;
                return;
            }

            if (storePurchasedFrom == "iTUNES" && iTunesSignedData != string.Empty && iTunesSignedData != "None")
            {
                // First Test Live
                SubscriptionStatus result = await NewCheckReceiptWithItunesAppStore(iTunesSignedData, true);

                // 21007 triggers one retry against the non-live endpoint, whose result replaces
                // the first.
                if (result.code == 21007)
                {
                    // Test Sandbox
                    result = await NewCheckReceiptWithItunesAppStore(iTunesSignedData, false);
                }

                // With bRefresh false, as when called from DailySubscriptionCheck,
                // RefreshPurchasedSubscription leaves the end date unchanged.
                if (result.code == 0)
                {
                    await RefreshPurchasedSubscription(result, bRefresh);
                }
                else
                {
                    if (result.code == 21004)
                    {
                        // Keep Unlocked, Update Later.
                        bCheckingSubState = false;
                        return;
                    }
                    if (result.code == 21005)
                    {
                        // Server Error Try Later
                        bCheckingSubState = false;
                        return;
                    }
                    if (result.code >= 21100)
                    {
                        // Internal Data Access Error, Try Later
                        bCheckingSubState = false;
                        return;
                    }
                    // 99999 is what the two receipt-check methods below return for a non-200 reply
                    // or a body that is not JSON, so a network or server problem never cancels the
                    // subscription.
                    if (result.code == 99999)
                    {
                        bCheckingSubState = false;
                        return;
                    }
                    // Otherwise Cancel Subscription.
                    setSubscriptionEndDate(string.Empty);
                    bCheckingSubState = false;
                }
            }
            else if (storePurchasedFrom == "PLAY" && playSignedData != string.Empty && playSignedData != "None")
            {
                SubscriptionStatus result = await NewCheckReceiptWithGooglePlay(playSignedData);
                if (result.code == 0)
                {
                    // The Google Play path always stores the returned date, whatever bRefresh was.
                    await RefreshPurchasedSubscription(result, true);
                }
                else
                {
                    if (result.code == 99999)
                    {
                        bCheckingSubState = false;
                        return;
                    }
                    // Otherwise Cancel Subscription.
                    setSubscriptionEndDate(string.Empty);
                }
            }
            else
            {
                // Reached when a store is named but its signed data is empty or "None", or when
                // the store is neither "iTUNES" nor "PLAY".
                await Task.Delay(1);
                if (storePurchasedFrom == string.Empty)
                {
                    DateTime parseResult;

                    DateTime.TryParseExact(subscriptionDateString, database_date_format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parseResult);
                    if (parseResult.Date < DateTime.Now.Date)

                    {
                        // End Of Subscription Date.
                        setSubscriptionEndDate(string.Empty);
                    }
                }
            };
            // Reached by every path that did not return early, including a successful refresh.
            bCheckingSubState = false;
        }

        /// <summary>
        /// Posts the receipt as the form field receiptInfo and expects JSON with an integer
        /// "result" and a "date", which become code and date. A non-200 status or a body that
        /// IsValidJson rejects gives 99999, with date left at its default; exceptions from the
        /// request are not caught here.
        /// </summary>
        public async Task<SubscriptionStatus> NewCheckReceiptWithGooglePlay(string receiptInfo)
        {
            string postDataURL = "https://verify.striderapp.example/verify/checkplaysubv2.php";

            var content = new Dictionary<string, string> { { "receiptInfo", receiptInfo } };

            var httpClient = new HttpClient();

            var httpContent = new FormUrlEncodedContent(content);
            var httpResult = await httpClient.PostAsync(postDataURL, httpContent);

            SubscriptionStatus result = new SubscriptionStatus();

            if (httpResult.StatusCode == HttpStatusCode.OK)
            {
                var valuesAsString = await httpResult.Content.ReadAsStringAsync();

                if (IsValidJson(valuesAsString))
                {
                    var jsonResponse = JObject.Parse(valuesAsString);

                    int statusResult = (int)jsonResponse["result"];
                    DateTime expiryDate = (DateTime)jsonResponse["date"];

                    result.code = statusResult;
                    result.date = expiryDate;
                    return result;
                }
                else
                {
                    result.code = 99999;
                    return result;
                }
            }
            else
            {
                result.code = 99999;
                return result;
            }
        }

        /// <summary>
        /// Same exchange as the Google Play check, against a live or a sandbox endpoint. The reply
        /// also has latest_code; when it differs from the receipt sent, the newer receipt replaces
        /// the saved one locally, under users/uid and under purchases/uid/iTUNES, so the next check
        /// sends it.
        /// </summary>
        public async Task<SubscriptionStatus> NewCheckReceiptWithItunesAppStore(string receiptInfo, bool bRealEnvironment)
        {
            string postDataURL;

            if (bRealEnvironment)
            {
                postDataURL = "https://verify.striderapp.example/verify/checkitunessubv3.php";
            }
            else
            {
                postDataURL = "https://verify.striderapp.example/verify/sandboxcheckitunessubv3.php";
            };

            var content = new Dictionary<string, string> { { "receiptInfo", receiptInfo } };

            var httpClient = new HttpClient();

            var httpContent = new FormUrlEncodedContent(content);
            var httpResult = await httpClient.PostAsync(postDataURL, httpContent);

            SubscriptionStatus result = new SubscriptionStatus();

            if (httpResult.StatusCode == HttpStatusCode.OK)
            {
                var valuesAsString = await httpResult.Content.ReadAsStringAsync();

                if (IsValidJson(valuesAsString))
                {
                    var jsonResponse = JObject.Parse(valuesAsString);

                    int statusResult = (int)jsonResponse["result"];
                    DateTime expiryDate = (DateTime)jsonResponse["date"];

                    string latestCode = (string)jsonResponse["latest_code"];

                    if (!latestCode.Equals(receiptInfo))
                    {
                        setITunesSignedData(latestCode);
                        UpdatePurchaseItunesReceipt(latestCode, "iTUNES");
                    }

                    result.code = statusResult;
                    result.date = expiryDate;
                    return result;
                }
                else
                {
                    result.code = 99999;
                    return result;
                }
            }
            else
            {
                result.code = 99999;
                return result;
            }
        }

        public string getItunesSignedData()
        {
            return iTunesSignedDataSaved;
        }

        /// <summary>
        /// Local preference first, then users/uid; used when the verification reply carries a newer
        /// receipt.
        /// </summary>
        void setITunesSignedData(string newValue)
        {
            iTunesSignedDataSaved = newValue;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(iTunesSignedId).SetValue(newValue);
        }

        string getStorePurchasedFrom()
        {
            return storePurchasedFromSaved;
        }

        /// <summary>
        /// Names the store whose receipt VerifySubscriptions checks: "iTUNES", "PLAY", "None" or
        /// empty.
        /// </summary>
        void setStorePurchasedFrom(string newValue)
        {
            storePurchasedFromSaved = newValue;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(storePurchasedId).SetValue(newValue);
        }

        public string getPlaySignedData()
        {
            return playSignedDataSaved;
        }

        void setPlaySignedData(string newValue)
        {
            playSignedDataSaved = newValue;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(playSignedDataId).SetValue(newValue);
        }

        string getPlaySignature()
        {
            return playSignatureSaved;
        }

        void setPlaySignature(string newValue)
        {
            playSignatureSaved = newValue;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(playSignatureId).SetValue(newValue);

        }

        string getPlayProductSaved()
        {
            return playProductSaved;
        }

        void setPlayProductSaved(string newValue)
        {
            playProductSaved = newValue;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(playProductId).SetValue(newValue);

        }

        string getPlayTransaction()
        {
            return playTransactionSaved;
        }

        void setPlayTransaction(string newValue)
        {
            playTransactionSaved = newValue;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(playTransactionId).SetValue(newValue);
        }

        DatabaseReference getPurchasedRootNode()
        {
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;

            DatabaseReference usersRef = FirebaseDatabase.Instance.GetReference("purchases");

            return usersRef.Child(user.Uid);
        }

        /// <summary>
        /// Replaces only the signed data under purchases/uid/platform, leaving the other purchase
        /// fields there as they were.
        /// </summary>
        void UpdatePurchaseItunesReceipt(string signedData, string platform)
        {
            DatabaseReference purchaseRef = getPurchasedRootNode();
            purchaseRef.Child(platform).Child("signedData").SetValue(signedData);
        }

        /// <summary>
        /// Records a purchase under purchases/uid/platform and in the user copies that
        /// VerifySubscriptions reads. Null product or transaction ids become empty. A product id
        /// under 4 characters is taken from the signed data's JSON productId, or left empty when
        /// that parse fails. An empty platform is filled from the running platform: iTUNES on iOS,
        /// PLAY on Android, otherwise left empty.
        /// </summary>
        public void StorePurchaseDetails(string signedData, string signature, string productId, string transactionId, string platform)
        {
            DatabaseReference purchaseRef = getPurchasedRootNode();
            if (productId == null)
            {
                productId = string.Empty;
            };
            if (transactionId == null)
            {
                transactionId = string.Empty;
            };
            if (productId.Length < 4)
            {
                try
                {
                    dynamic jsonResponse = JObject.Parse(signedData);

                    productId = jsonResponse.productId;
                } catch (Exception e)
                {
                    App.ParseMethods.LogException(e);
                    productId = string.Empty;
                }
            }
            if (platform.Length < 1)
            {
                switch (Xamarin.Forms.Device.RuntimePlatform)
                {
                    case Device.iOS:
                        platform = "iTUNES";
                        break;
                    case Device.Android:
                        platform = "PLAY";
                        break;
                    default:
                        break;
                }
            }
            purchaseRef.Child(platform).Child("signedData").SetValue(signedData);
            purchaseRef.Child(platform).Child("signature").SetValue(signature);
            purchaseRef.Child(platform).Child("productId").SetValue(productId);
            purchaseRef.Child(platform).Child("transactionId").SetValue(transactionId);
            purchaseRef.Child(platform).Child("platform").SetValue(platform);

            // The signed data and signature go into the play fields whatever the platform;
            // storePurchasedFrom, written last, records which store they belong to.
            setPlaySignedData(signedData);
            setPlaySignature(signature);
            setPlayProductSaved(productId);
            setPlayTransaction(transactionId);
            setStorePurchasedFrom(platform);
        }

        /// <summary>
        /// Only text that, after trimming, starts and ends with matching braces or brackets is
        /// parsed at all. For example, " {"a":1} " passes, while a bare number or a quoted string
        /// returns false without parsing.
        /// </summary>
        private static bool IsValidJson(string strInput)
        {
            strInput = strInput.Trim();
            bool bResult;
            if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || //For object
                (strInput.StartsWith("[") && strInput.EndsWith("]"))) //For array
            {
                try
                {
                    var obj = JToken.Parse(strInput);
                    bResult = true;
                }
                catch (JsonReaderException jex)
                {
                    //Exception in parsing json
                    System.Console.WriteLine(jex.Message);
                    bResult = false;
                }
                catch (Exception e) //some other exception
                {
                    App.ParseMethods.LogException(e);
                    System.Console.WriteLine(e.ToString());
                    bResult = false;
                }
            }
            else
            {
                return false;
            };
            return bResult;

        }

        /// <summary>
        /// With state true, the result's date becomes the new end date, which also resets the check
        /// counter; with state false, nothing is written.
        /// </summary>
        public async Task RefreshPurchasedSubscription(SubscriptionStatus result, bool state)
        {
            FirebaseUser user = FirebaseAuth.Instance.CurrentUser;
            if (state)
            {
                string dateString = result.date.ToString(database_date_format);
                setSubscriptionEndDate(dateString);
                await Task.Delay(10);
            }
        }
        /// <summary>
        /// A missing trainingplans.dat gives an empty list; otherwise the whole file is
        /// deserialized as JSON.
        /// </summary>
        public List<RunToRace.Training.TrainingPlan> LoadTrainingPlans()
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string tempFilename = "trainingplans.dat";
            string fileName = System.IO.Path.Combine(documents, tempFilename);
            if (CheckFileExists(tempFilename))
            {
                using (StreamReader myReader = File.OpenText(fileName))
                {
                    JsonSerializer newSerializer = new JsonSerializer();
                    List<RunToRace.Training.TrainingPlan> result = newSerializer.Deserialize(myReader, typeof(List<RunToRace.Training.TrainingPlan>)) as List<RunToRace.Training.TrainingPlan>;
                    myReader.Close();
                    return result;
                }
            }
            else
            {
                return new List<RunToRace.Training.TrainingPlan>();
            }
        }

        /// <summary>
        /// Fetches training/uid/trainingplans.dat over the local copy. It returns at once while
        /// another training download runs; otherwise the Task ends when either listener fires. The
        /// file is not decoded here; LoadTrainingPlans reads it.
        /// </summary>
        public async Task DownloadTrainingPlans()
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string tempFilename = "trainingplans.dat";
            string path = System.IO.Path.Combine(documents, tempFilename);

            if (downloadTrainingTask != null)
            {
                return;
            }

            StorageReference fileRef = GetTrainingRootNode().Child(tempFilename);

            var tcs = new TaskCompletionSource<bool>();

            Java.IO.File savePath = new Java.IO.File(path);
            downloadTrainingTask = fileRef.GetFile(savePath);

            downloadTrainingTask.AddOnSuccessListener(new GmsTaskSuccess((object sender, EventArgs e) =>
            {
                // Download Complete.
                Java.Lang.Object result = (e as GmsTaskSuccess.GmsTaskSuccessEvent).result;
                if (result != null)
                {
                    FileDownloadTask.TaskSnapshot taskResult = (FileDownloadTask.TaskSnapshot)result;

                    tcs.TrySetResult(true);
                }
                else
                {
                    tcs.TrySetResult(false);
                }
                downloadTrainingTask = null;
            }))
                             .AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs e) =>
                             {
                                 var ex = (e as GmsTaskFailure.GmsTaskFailureEvent).e;

                                 Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "DownloadRunFile", e.ToString());

                                 downloadTrainingTask = null;
                                 tcs.TrySetResult(false);
                             }));
            await tcs.Task;
        }

        /// <summary>
        /// Pushes the local plans when an earlier local-only save left the STALEPLANS flag set.
        /// </summary>
        public async Task UploadStaleTrainingPlans()
        {
            if (Preferences.Get("STALEPLANS", false))
            {
                await UploadTrainingPlans();
            };
        }

        /// <summary>
        /// Writes the whole list to trainingplans.dat, then uploads it. With bLocalOnly it instead
        /// sets STALEPLANS, so UploadStaleTrainingPlans can send the file later.
        /// </summary>
        public async Task SaveTrainingPlans(List<RunToRace.Training.TrainingPlan> passedPlans, bool bLocalOnly)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string tempFilename = "trainingplans.dat";
            using (StreamWriter myWriter = File.CreateText(System.IO.Path.Combine(documents, tempFilename)))
            {
                JsonSerializer newSerializer = new JsonSerializer();
                newSerializer.Serialize(myWriter, passedPlans);
                myWriter.Close();
            };
            if (!bLocalOnly)
            {
                await UploadTrainingPlans();
            }
            else
            {
                Preferences.Set("STALEPLANS", true);
            }
        }

        /// <summary>
        /// Uploads the local plan file under the same kind of busy guard as the run uploads: false
        /// at once while another training upload runs, else the upload's outcome.
        /// </summary>
        Task<bool> UploadTrainingPlans()
        {
            string tempFilename = "trainingplans.dat";

            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            if (bUploadingTraining || uploadTrainingTask != null)
            {
                tcs.SetResult(false);
            }
            else {
                bUploadingTraining = true;

                StorageReference storageRef = GetTrainingRootNode().Child(tempFilename);

                string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

                Android.Net.Uri fileUri = Android.Net.Uri.FromFile(new Java.IO.File(System.IO.Path.Combine(documents, tempFilename)));
                uploadTrainingTask = storageRef.PutFile(fileUri);

                uploadTrainingTask.AddOnSuccessListener(new GmsTaskSuccess((object sender, EventArgs e) =>
                {
                    Java.Lang.Object result = (e as GmsTaskSuccess.GmsTaskSuccessEvent).result;
                    Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "storage", "success!");
                    UploadTask.TaskSnapshot taskResult = (UploadTask.TaskSnapshot)result;

                    bUploadingTraining = false;
                    uploadTrainingTask = null;
                    tcs.SetResult(true);
                }))
                .AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs e) =>
                {
                    var ex = (e as GmsTaskFailure.GmsTaskFailureEvent).e;
                    Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "storage", "Failed:" + e.ToString());

                    bUploadingTraining = false;
                    uploadTrainingTask = null;
                    tcs.SetResult(false);
                }));
            };

            return tcs.Task;
        }

        /// <summary>
        /// Replaces the whole workOuts dictionary with the file's contents. A file holding JSON
        /// null leaves workOuts null, which GetWorkOut and GetWorkOutList test for.
        /// </summary>
        private void DecodeWorkOutFile(string fileName)
        {
            using (StreamReader myReader = File.OpenText(fileName))
            {
                JsonSerializer newSerializer = new JsonSerializer();
                workOuts = newSerializer.Deserialize(myReader, typeof(Dictionary<string, WorkoutDetails>)) as Dictionary<string, WorkoutDetails>;
                myReader.Close();
            };
        }

        /// <summary>
        /// Loads workouts.dat if it exists; otherwise workOuts keeps its current value.
        /// </summary>
        void LoadLocalWorkouts()
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string tempFilename = "workouts.dat";
            string fileName = System.IO.Path.Combine(documents, tempFilename);

            if (CheckFileExists(tempFilename))
            {
                DecodeWorkOutFile(fileName);
            };
        }

        /// <summary>
        /// Decodes workouts.dat when present, and downloads it when there is no local file or
        /// forceRefresh is set, decoding again afterwards. The Task is true at once when the local
        /// copy sufficed, false when a workout or challenge download is already running, and
        /// otherwise the download's outcome.
        /// </summary>
        public Task<bool> DownloadWorkouts(bool forceRefresh)
        {
            var tcs = new TaskCompletionSource<bool>();

            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string tempFilename = "workouts.dat";
            string path = System.IO.Path.Combine(documents, tempFilename);

            bool bLocal = false;
            if (CheckFileExists(tempFilename))
            {
                DecodeWorkOutFile(path);
                bLocal = true;
            }
            else
            {
                bLocal = false;
            };
            if (!bLocal || forceRefresh)
            {
                if (downloadWorkoutsTask != null)
                {
                    tcs.TrySetResult(false);
                }
                else
                {

                    StorageReference fileRef = GetWorkoutRootNode().Child(tempFilename);


                    Java.IO.File savePath = new Java.IO.File(path);
                    downloadWorkoutsTask = fileRef.GetFile(savePath);

                    // The fresh file is decoded inside the listener, so workOuts is replaced on
                    // the main thread before the Task completes.
                    downloadWorkoutsTask.AddOnSuccessListener(new GmsTaskSuccess((object sender, EventArgs e) =>
                    {
                        // Download Complete.
                        Java.Lang.Object result = (e as GmsTaskSuccess.GmsTaskSuccessEvent).result;
                        if (result != null)
                        {
                            FileDownloadTask.TaskSnapshot taskResult = (FileDownloadTask.TaskSnapshot)result;
                            DecodeWorkOutFile(path);

                            tcs.TrySetResult(true);
                        }
                        else
                        {
                            tcs.TrySetResult(false);
                        }
                        downloadWorkoutsTask = null;
                    }))
                                     .AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs e) =>
                                     {
                                         var ex = (e as GmsTaskFailure.GmsTaskFailureEvent).e;

                                         Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "DownloadWorkouts", e.ToString());

                                         downloadWorkoutsTask = null;
                                         tcs.TrySetResult(false);
                                     }));
                }
            }
            else
            {
                tcs.TrySetResult(true);
            };
            return tcs.Task;
        }

        /// <summary>
        /// Rewrites workouts.dat from workOuts before uploading, so the local copy is current even
        /// when the upload is skipped. The upload is skipped, giving false, while a workout or
        /// challenge-list upload is running.
        /// </summary>
        Task<bool> saveWorkOutsToCloud()
        {
            string tempFilename = "workouts.dat";
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string path = System.IO.Path.Combine(documents, tempFilename);
            using (StreamWriter myWriter = File.CreateText(path))
            {
                JsonSerializer newSerializer = new JsonSerializer();
                newSerializer.Serialize(myWriter, workOuts);
                myWriter.Close();
            }
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            if (bUploadingWorkouts || uploadWorkoutsTask != null)
            {
                tcs.SetResult(false);
            }
            else {
                bUploadingWorkouts = true;

                StorageReference storageRef = GetWorkoutRootNode().Child(tempFilename);

                Android.Net.Uri fileUri = Android.Net.Uri.FromFile(new Java.IO.File(path));
                uploadWorkoutsTask = storageRef.PutFile(fileUri);

                uploadWorkoutsTask.AddOnSuccessListener(new GmsTaskSuccess((object sender, EventArgs e) =>
                {
                    Java.Lang.Object result = (e as GmsTaskSuccess.GmsTaskSuccessEvent).result;
                    Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "storage", "success!");
                    UploadTask.TaskSnapshot taskResult = (UploadTask.TaskSnapshot)result;


                    bUploadingWorkouts = false;
                    uploadWorkoutsTask = null;
                    tcs.SetResult(true);
                }))
                .AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs e) =>
                {
                    var ex = (e as GmsTaskFailure.GmsTaskFailureEvent).e;
                    Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "storage", "Failed:" + e.ToString());

                    bUploadingWorkouts = false;
                    uploadWorkoutsTask = null;
                    tcs.SetResult(false);
                }));
            };

            return tcs.Task;
        }

        /// <summary>
        /// Removing an unknown id changes nothing, but the file is still rewritten and uploaded.
        /// </summary>
        public Task<bool> deleteWorkOut(string id)
        {
            workOuts.Remove(id);
            return saveWorkOutsToCloud();
        }

        /// <summary>
        /// Keeps a given id and creates a GUID for null or empty, so new and edited workouts can
        /// both go through saveWorkOut.
        /// </summary>
        public string GetWorkOutId(string id)
        {
            if (id == null || id == string.Empty)
            {
                id = Guid.NewGuid().ToString();
            }
            return id;
        }

        /// <summary>
        /// Replaces or adds the workout under id and saves everything. id must not be null, since
        /// Dictionary.Remove throws on a null key. Distance and duration get display texts only
        /// when positive. newIndex is the count after removal plus one: editing one of three
        /// workouts gives 3, and adding a fourth gives 4.
        /// </summary>
        public Task<bool> saveWorkOut(string id, string name, string description, double distance, int duration, int PacerType, List<RunScriptEntry> script, int unitOfMeasure, int pacerSpeed = -1, bool sprintFinish = false, int sprintFinishDistance = 0)
        {
            workOuts.Remove(id);

            string distText;
            if (distance > 0.0)
            {
                distText = SharedFunctions.Instance.DistanceToString(distance, true, unitOfMeasure);
            }
            else
            {
                distText = string.Empty;
            };

            string timeText;
            if (duration > 0)
            {
                timeText = SharedFunctions.secondsToTimeString(duration, true);
            }
            else
            {
                timeText = string.Empty;
            };

            RunToRace.Training.PlanDayEntry dayEntry = new RunToRace.Training.PlanDayEntry();
            dayEntry.PlanScript = new List<RunScriptEntry>();

            dayEntry.name = name;
            dayEntry.description = description;
            dayEntry.dayOfWeek = -1;
            dayEntry.bCompleted = false;

            // An empty or null script leaves the fresh empty list, so PlanScript is never null.
            if (script != null && script.Count > 0)
            {
                dayEntry.PlanScript = script;
            };
            int newIndex = workOuts.Count + 1;
            WorkoutDetails newEntry = new WorkoutDetails(id, name, description, distText, timeText, PacerType, newIndex, distance, duration, dayEntry, pacerSpeed, sprintFinish, sprintFinishDistance);
            workOuts.Add(id, newEntry);
            return saveWorkOutsToCloud();
        }

        /// <summary>
        /// Tries the local file when nothing is loaded, and returns null when the workouts are
        /// still empty or the id is unknown.
        /// </summary>
        public WorkoutDetails GetWorkOut(string id)
        {
            if (workOuts == null || workOuts.Count == 0)
            {
                LoadLocalWorkouts();
                if (workOuts == null || workOuts.Count == 0)
                {
                    return null;
                }
            }

            if (workOuts.ContainsKey(id))
            {
                return workOuts[id];
            }
            return null;
        }

        /// <summary>
        /// Training plans come first, each tagged with type 1 and its position in the list, then
        /// the sorted workouts with type 0. The loaded plans are also stored in the static
        /// Trainingroot.trainingsPlans.
        /// </summary>
        public List<RunToRace.Run.StartRunDisplayDetails> GetStartRun(int filterOption, int ascordesc)
        {
            List<RunToRace.Run.StartRunDisplayDetails> details = new List<RunToRace.Run.StartRunDisplayDetails>();

            RunToRace.Training.Trainingroot.trainingsPlans = LoadTrainingPlans();
            int count = 0;
            foreach (RunToRace.Training.TrainingPlan plan in RunToRace.Training.Trainingroot.trainingsPlans)
            {
                details.Add(new RunToRace.Run.StartRunDisplayDetails(1, null, plan , count));
                count++;
            }

            foreach (WorkoutDetails detail in GetWorkOuts(filterOption, ascordesc))
            {
                details.Add(new RunToRace.Run.StartRunDisplayDetails(0, detail, null, 0));
            }

            return details;
        }

        public List<WorkoutDetails> GetWorkOuts(int filterOption , int ascordesc)
        {
            return GetWorkOutList(filterOption, ascordesc, true);
        }

        /// <summary>
        /// Default order, without the prompt row.
        /// </summary>
        public List<WorkoutDetails> GetWorkOuts()
        {
            return GetWorkOutList(0, 1, false);
        }

        /// <summary>
        /// Returns the sorted workouts with a "Free Running" row always first. When IncludeAdd is
        /// set, a prompt row goes last, with text that depends on whether any workouts exist. Each
        /// row then gets an image by EntryType and a highlight when selected.
        /// </summary>
        private List<WorkoutDetails> GetWorkOutList(int filterOption, int ascordesc, bool IncludeAdd)
        {
            if (workOuts == null || workOuts.Count == 0)
            {
                LoadLocalWorkouts();
            };

            // A copy of the values, so sorting and the added rows do not change workOuts itself.
            List<WorkoutDetails> result = workOuts.Values.ToList();
            if (filterOption == 0) // SharedFunctions.XAMARIN_DEFAULT_FILTER
            {
                WorkOutDefaultSorter sorter = new WorkOutDefaultSorter(ascordesc);
                result.Sort(sorter);
            } else if (filterOption == 1) // SharedFunctions.XAMARIN_TIME_FILTER
            {
                WorkOutTimeSorter sorter = new WorkOutTimeSorter(ascordesc);
                result.Sort(sorter);
            } else if (filterOption == 2) // SharedFunctions.XAMARIN_DISTANCE_FILTER
            {
                WorkOutDistanceSorter sorter = new WorkOutDistanceSorter(ascordesc);
                result.Sort(sorter);
            } else // SharedFunctions.XAMARIN_TYPE_FILTER
            {
                WorkOutTypeSorter sorter = new WorkOutTypeSorter(ascordesc);
                result.Sort(sorter);
            };

            // Built fresh on each call with a null id, so it is never stored in workOuts.
            WorkoutDetails freeRun = new WorkoutDetails(null, "Free Running", "Go for a run without the pacer", string.Empty, string.Empty, 0, -1, -1, -1, null, -1, false, 0);


            if (IncludeAdd)
            {
                if (result.Count == 0)
                {
                    string nameString = "No workouts created";
                    String descriptionString = "Press Plus button to create a workout";
                    WorkoutDetails addNew = new WorkoutDetails(null, nameString, descriptionString, string.Empty, string.Empty, -1, -10, -1, -1, null, -1, false, 0);
                    result.Add(addNew);
                }
                else
                {
                    string nameString = "Select a workout from the list above";
                    String descriptionString = "Or press the Plus button to create a new workout";
                    WorkoutDetails addNew = new WorkoutDetails(null, nameString, descriptionString, string.Empty, string.Empty, -1, -5, -1, -1, null, -1, false, 0);
                    result.Add(addNew);
                }
            }
            // Inserted after sorting, so it stays first whatever the order.
            result.Insert(0, freeRun);

            string selectedWorkOut = Preferences.Get("SelectedWorkout", string.Empty);
            foreach (WorkoutDetails detail in result)
            {
                Xamarin.Forms.Color BGColor = Xamarin.Forms.Color.White;
                bool sel = false;
                // Set Image

                if (detail.EntryType == 0)
                {
                    detail.ImgName = "pacer_freerun";
                }
                else if (detail.EntryType == 1)
                {
                    detail.ImgName = "pacer_setpace";
                }
                else if (detail.EntryType == 2)
                {
                    detail.ImgName = "pacer_race";
                }
                else if (detail.EntryType == 3)
                {
                    detail.ImgName = "pacer_negative";
                }
                else if (detail.EntryType == 4)
                {
                    detail.ImgName = "pacer_tempo";
                }
                else if (detail.EntryType == 5)
                {
                    detail.ImgName = "pacer_interval";
                }
                else if (detail.EntryType == 6)
                {
                    detail.ImgName = "pacer_runjog";
                }
                else if (detail.EntryType == 7)
                {
                    detail.ImgName = "pacer_walking";
                }
                else
                {
                    detail.ImgName = "grey_plus";
                }

                // With no stored selection, every row whose EntryType is 0 is highlighted, which
                // includes the free-run row. With a stored id, only the row with that id is
                // highlighted, and rows with a null id never match it.
                if (selectedWorkOut == null || selectedWorkOut == string.Empty)
                {
                    if (detail.EntryType == 0)
                    {
                        BGColor = Xamarin.Forms.Color.FromHex("BBDEFB");
                        sel = true;
                    }
                }
                if (selectedWorkOut.Equals(detail.id))
                {
                    BGColor = Xamarin.Forms.Color.FromHex("BBDEFB");
                    sel = true;
                }

                detail.BGColor = BGColor;
                detail.Selected = sel;
            }

            return result;
        }

        public void savePacerUnitMeasurement(int passedPacerUnit)
        {
            pacerUnitMeasurement = passedPacerUnit;
            DatabaseReference usersRef = getUserRootNode();

            usersRef.Child(pacerUnitMeasurementId).SetValue(passedPacerUnit);
        }

        public async Task<List<ChallengeItem>> GetChallenges(RunPosition currentPos)
        {
            await Task.Yield();
            return new List<ChallengeItem>();
        }

        /// <summary>
        /// Path of a challenge run under a per-user folder: the id, a slash, then the run name
        /// built from startDateTime, relative to the personal folder.
        /// </summary>
        private string getRunFileName(string id , RunDetails run)
        {
            return string.Format("{0}/run{1}{2}{3}{4}{5}{6}.dat", id, run.startDateTime.Year.ToString("d4"),
                run.startDateTime.Month.ToString("d2"),
                run.startDateTime.Day.ToString("d2"),
                run.startDateTime.Hour.ToString("d2"),
                run.startDateTime.Minute.ToString("d2"),
                run.startDateTime.Second.ToString("d2"));
        }

        /// <summary>
        /// With prefix, the name includes the owner's folder, as used for the local copy; without
        /// it, the name matches the owner's storage file in runs/userId.
        /// </summary>
        private string getRunFileName(ChallengeItem run , bool prefix)
        {
            string result;
            if (prefix)
            {
                result = string.Format("{0}/run{1}{2}{3}{4}{5}{6}.dat", run.userId, run.startDateTime.Year.ToString("d4"),
                run.startDateTime.Month.ToString("d2"),
                run.startDateTime.Day.ToString("d2"),
                run.startDateTime.Hour.ToString("d2"),
                run.startDateTime.Minute.ToString("d2"),
                run.startDateTime.Second.ToString("d2"));
            } else
            {
                result = string.Format("run{0}{1}{2}{3}{4}{5}.dat", run.startDateTime.Year.ToString("d4"),
                run.startDateTime.Month.ToString("d2"),
                run.startDateTime.Day.ToString("d2"),
                run.startDateTime.Hour.ToString("d2"),
                run.startDateTime.Minute.ToString("d2"),
                run.startDateTime.Second.ToString("d2"));
            }
            return result;
        }

        /// <summary>
        /// Uploads accepted.dat exactly as it is on disk; unlike saveWorkOutsToCloud, it writes
        /// nothing first. It shares the workout upload guard, so it gives false while a workout
        /// upload runs.
        /// </summary>
        public Task<bool> saveChallengesListToCloud()
        {
            string tempFilename = "accepted.dat";
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string path = System.IO.Path.Combine(documents, tempFilename);
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            if (bUploadingWorkouts || uploadWorkoutsTask != null)
            {
                tcs.SetResult(false);
            }
            else {
                bUploadingWorkouts = true;

                StorageReference storageRef = GetChallengeRootNode().Child(tempFilename);

                Android.Net.Uri fileUri = Android.Net.Uri.FromFile(new Java.IO.File(path));
                uploadWorkoutsTask = storageRef.PutFile(fileUri);

                uploadWorkoutsTask.AddOnSuccessListener(new GmsTaskSuccess((object sender, EventArgs e) =>
                {
                    bUploadingWorkouts = false;
                    uploadWorkoutsTask = null;
                    tcs.SetResult(true);
                }))
                .AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs e) =>
                {
                    var ex = (e as GmsTaskFailure.GmsTaskFailureEvent).e;
                    Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "storage", "Failed:" + e.ToString());

                    bUploadingWorkouts = false;
                    uploadWorkoutsTask = null;
                    tcs.SetResult(false);
                }));
            };

            return tcs.Task;
        }

        /// <summary>
        /// Does not decode the file. With a local copy and no forced refresh it gives true without
        /// a network call; otherwise it downloads challenges/uid/accepted.dat over the local file
        /// under the shared workout download guard.
        /// </summary>
        public Task<bool> DownloadChallengeListFromCloud(bool forceRefresh)
        {
            var tcs = new TaskCompletionSource<bool>();

            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string tempFilename = "accepted.dat";
            string path = System.IO.Path.Combine(documents, tempFilename);

            bool bLocal = false;
            if (CheckFileExists(tempFilename))
            {
                bLocal = true;
            }
            else
            {
                bLocal = false;
            };
            if (!bLocal || forceRefresh)
            {
                if (downloadWorkoutsTask != null)
                {
                    tcs.TrySetResult(false);
                }
                else
                {

                    StorageReference fileRef = GetChallengeRootNode().Child(tempFilename);

                    Java.IO.File savePath = new Java.IO.File(path);
                    downloadWorkoutsTask = fileRef.GetFile(savePath);

                    downloadWorkoutsTask.AddOnSuccessListener(new GmsTaskSuccess((object sender, EventArgs e) =>
                    {
                        // Download Complete.
                        Java.Lang.Object result = (e as GmsTaskSuccess.GmsTaskSuccessEvent).result;
                        if (result != null)
                        {
                            downloadWorkoutsTask = null;
                            tcs.SetResult(true);
                        }
                        else
                        {
                            downloadWorkoutsTask = null;
                            tcs.TrySetResult(false);
                        };
                    }))
                                     .AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs e) =>
                                     {
                                         var ex = (e as GmsTaskFailure.GmsTaskFailureEvent).e;

                                         Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "DownloadChallenges", e.ToString());
                                         downloadWorkoutsTask = null;
                                         tcs.TrySetResult(false);
                                     }));
                }
            }
            else
            {
                tcs.TrySetResult(true);
            };
            return tcs.Task;
        }

        /// <summary>
        /// Downloads another user's run file from runs/userId into documents/userId under the same
        /// run name. This method does not create that folder; DoesChallangeFileExist and
        /// SaveChallengeData do. It returns at once while another workout or challenge download
        /// runs.
        /// </summary>
        public async Task DownloadChallenge(ChallengeItem item)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string destinationFileName = getRunFileName(item, true);
            string saveFilename = getRunFileName(item, false);
            
            string path = System.IO.Path.Combine(documents, destinationFileName);

            if (downloadWorkoutsTask != null)
            {
                return;
            }

            StorageReference fileRef = GetStorageRootNode(item.userId).Child(saveFilename);

            var tcs = new TaskCompletionSource<bool>();

            Java.IO.File savePath = new Java.IO.File(path);
            downloadWorkoutsTask = fileRef.GetFile(savePath);

            downloadWorkoutsTask.AddOnSuccessListener(new GmsTaskSuccess((object sender, EventArgs e) =>
            {
                // Download Complete.
                Java.Lang.Object result = (e as GmsTaskSuccess.GmsTaskSuccessEvent).result;
                if (result != null)
                {
                    downloadWorkoutsTask = null;
                    tcs.SetResult(true);
                }
                else
                {
                    downloadWorkoutsTask = null;
                    tcs.TrySetResult(false);
                };
            }))
                             .AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs e) =>
                             {
                                 var ex = (e as GmsTaskFailure.GmsTaskFailureEvent).e;

                                 Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "DownloadChallengeData", e.ToString());

                                 downloadWorkoutsTask = null;
                                 tcs.TrySetResult(false);
                             }));
            await tcs.Task;

        }

        /// <summary>
        /// Creates the owner's folder when missing and writes the run there as JSON, replacing any
        /// earlier copy.
        /// </summary>
        public void SaveChallengeData(string userId , RunDetails run)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string tempDir = System.IO.Path.Combine(documents, userId);
            string tempFilename = getRunFileName(userId, run);
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            using (StreamWriter myWriter = File.CreateText(System.IO.Path.Combine(documents, tempFilename)))
            {
                JsonSerializer newSerializer = new JsonSerializer();
                newSerializer.Serialize(myWriter, run);
                myWriter.Close();
            };
        }

        /// <summary>
        /// A missing owner folder is created and false is returned straight away, since a new
        /// folder cannot hold the file.
        /// </summary>
        public bool DoesChallangeFileExist(ChallengeItem item)
        {
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            string userDir = item.userId;
            string tempDir = System.IO.Path.Combine(documents, userDir);
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
                return false;
            }
            string tempFilename = getRunFileName(item, true);
       
            return CheckFileExists(tempFilename);
        }

        /// <summary>
        /// Reads a challenge run like LoadRun: JSON first, then BinaryFormatter, which here may
        /// build only the types RunDetailsBinder allows.
        /// </summary>
        public RunDetails LoadChallenge(ChallengeItem item)
        {
            string tempFilename = getRunFileName(item, true);
            if (!CheckFileExists(tempFilename))
            {
                return null;
            }
            string documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string fileName = System.IO.Path.Combine(documents, tempFilename);
            FileStream binaryReader = null;
            bool bBinary = false;
            try
            {
                if (binaryReader != null)
                {
                    binaryReader.Close();
                }

                using (StreamReader myReader = File.OpenText(fileName))
                {
                    JsonSerializer newSerializer = new JsonSerializer();
                    RunDetails myRun = newSerializer.Deserialize(myReader, typeof(RunDetails)) as RunDetails;
                    myReader.Close();
                    return myRun;
                }
            }
            catch (Exception e)
            {
                App.ParseMethods.LogException(e);
                bBinary = true;
            }
            if (bBinary)
            {
                if (binaryReader != null)
                {
                    binaryReader.Close();
                }
                try
                {
                    binaryReader = new FileStream(fileName, FileMode.Open);
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    // The file comes from another user: only a run's own types may be built from it.
                    binaryFormatter.Binder = new RunDetailsBinder();
                    RunDetails myRun = binaryFormatter.Deserialize(binaryReader) as RunDetails;
                    binaryReader.Close();
                    return myRun;
                }
                catch (Exception e)
                {
                    if (binaryReader != null)
                    {
                        binaryReader.Close();
                    }
                    App.ParseMethods.LogException(e);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Binds the types of a run's file, RunDetails and what it holds, and refuses any other. The
        /// names are compared without their assemblies, which differ between runtimes.
        /// </summary>
        class RunDetailsBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Every type in a run's serialized object graph must be listed here, including the
            /// closed generic list types; any other type in the file makes reading fail with
            /// SerializationException.
            /// </summary>
            static readonly Type[] runTypes = { typeof(RunDetails), typeof(RunSegments), typeof(StorePosition), typeof(RunPosition), typeof(DateTimeOffset),
                                                typeof(List<RunSegments>), typeof(List<StorePosition>), typeof(List<List<StorePosition>>) };

            /// <summary>
            /// Removes each comma-space and the run of characters after it up to the next bracket,
            /// dropping assembly details. List`1[[RunSegments, SomeAssembly]] becomes
            /// List`1[[RunSegments]], and a plain "T, SomeAssembly" becomes "T".
            /// </summary>
            static string WithoutAssemblies(string typeName)
            {
                return System.Text.RegularExpressions.Regex.Replace(typeName, @", [^\[\]]+", string.Empty);
            }

            /// <summary>
            /// Names are compared after stripping on both sides, so a file written by another build
            /// with different assembly details still binds; the first listed type with the same
            /// full name is returned.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type runType = runTypes.FirstOrDefault(t => WithoutAssemblies(t.FullName) == WithoutAssemblies(typeName));
                if (runType == null)
                {
                    throw new System.Runtime.Serialization.SerializationException("Not a type of a run file: " + typeName);
                }
                return runType;
            }
        }

        /// <summary>
        /// A shared node, not a per-user one: every challenge sits directly under challenges by its
        /// push key.
        /// </summary>
        private DatabaseReference getChallengesNode()
        {
            return FirebaseDatabase.Instance.GetReference("challenges");
        }

        public partial class ReadSingleChallenge : Java.Lang.Object, IValueEventListener
        {
            /// <summary>
            /// Completed with 0 when the challenge was added to the accepted list, -1 when the node
            /// is missing or empty, and -2 when it was already accepted or the read was cancelled.
            /// </summary>
            TaskCompletionSource<int> completionHandler;

            string database_datetime_format = "yyyy-MM-dd HH:mm";

            public ReadSingleChallenge(TaskCompletionSource<int> passedCompletionHandler)
            {
                completionHandler = passedCompletionHandler;
            }

            /// <summary>
            /// A cancelled read, such as one refused by the database rules, logs an event and
            /// completes with -2.
            /// </summary>
            public void OnCancelled(DatabaseError error)
            {
                string errorMessage = string.Format("ReadSingleChallenge : OnCancelled {0}", error.Details);
                ParseStorage.Default.LogEvent(errorMessage);
                completionHandler.TrySetResult(-2);
            }

            private int convertObjToInt(Object passed)
            {
                return Convert.ToInt32((Java.Lang.Long)passed);
            }

            private long convertObjToLong(Object passed)
            {
                return Convert.ToInt64((Java.Lang.Long)passed);
            }

            /// <summary>
            /// Each child is compared against every key, and unknown keys are ignored. The local
            /// copy gets a new uID, and it counts as already accepted when any accepted challenge
            /// has the same startDateTime.
            /// </summary>
            public void OnDataChange(DataSnapshot snapshot)
            {
                if (snapshot.Exists() && snapshot.ChildrenCount > 0)
                {
                    ChallengeItem item = new ChallengeItem();
                    Java.Util.IIterator childIt = snapshot.Children.Iterator();
                    do
                    {
                        DataSnapshot childSnapshot = (childIt.Next() as DataSnapshot);
                        string key = childSnapshot.Key;

                        if (key == "userName")
                        {
                            item.userName = convertObjToString(childSnapshot.Value);
                        }

                        if (key == "ChallengeCode")
                        {
                            item.ChallengeCode = convertObjToInt(childSnapshot.Value);
                        }

                        if (key == "name")
                        {
                            item.name = convertObjToString(childSnapshot.Value);
                        }

                        if (key == "description")
                        {
                            item.description = convertObjToString(childSnapshot.Value);
                        }
                        if (key == ParseStorage.runStructDurationId)
                        {
                            item.duration = convertObjToString(childSnapshot.Value);
                        }
                        if (key == ParseStorage.runStructDistanceId)
                        {
                            item.distance = convertObjToString(childSnapshot.Value);
                        }
                        if (key == "durationInSecs")
                        {
                            item.durationInSecs = convertObjToLong(childSnapshot.Value);
                        }
                        if (key == "distanceInMeters")
                        {
                            item.distanceInMeters = convertObjToLong(childSnapshot.Value);
                        }
                        if (key == "typeOfChallenge")
                        {
                            item.TypeOfChallenge = convertObjToInt(childSnapshot.Value);
                        }
                        if (key == "challengeFileName")
                        {
                            item.ChallengeFileName = convertObjToString(childSnapshot.Value);
                        }
                        if (key == "displayTitle")
                        {
                            item.displayTitle = convertObjToString(childSnapshot.Value);
                        }
                        if (key == "userId")
                        {
                            item.userId = convertObjToString(childSnapshot.Value);
                        }
                        if (key == "startDateTime")
                        {
                            item.startDateTime = convertObjToDateTime(childSnapshot.Value);
                        }
                    } while (childIt.HasNext);

                    // A fresh uID is made each time, so the same challenge accepted on two devices
                    // gets two different uIDs.
                    item.uID = Guid.NewGuid().ToString();

                    bool bFound = false;
                    List<ChallengeItem> foundItems = SharedFunctions.Instance.LoadAcceptedChallenges();

                    for (int i = 0; ((i < foundItems.Count) && (bFound == false)); i++)
                    {
                        ChallengeItem acceptedItem = foundItems[i];
                        if (System.DateTime.Compare(acceptedItem.startDateTime, item.startDateTime) == 0)
                        {
                            bFound = true;
                        }
                    }
                    if (bFound == false)
                    {
                        foundItems.Add(item);
                        SharedFunctions.Instance.SaveAcceptedChallenges(foundItems);
                        completionHandler.SetResult(0);
                    }
                    else
                    {
                        completionHandler.SetResult(-2);
                    };
                }
                else
                {
                    completionHandler.TrySetResult(-1);
                }
            }
        }

        /// <summary>
        /// One-time read of challenges/id; the Task carries ReadSingleChallenge's result code.
        /// </summary>
        public Task<int> AddAcceptedChallenge(string id)
        {
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

            DatabaseReference challengesRef = getChallengesNode();

            challengesRef.Child(id).AddListenerForSingleValueEvent(new ReadSingleChallenge(tcs));

            return tcs.Task;

        }

        /// <summary>
        /// Publishes the challenge under a new push key and, once that write succeeds, builds a
        /// short dynamic link pointing at that key. The Task yields the link text, or an empty
        /// string when the write or the link build fails.
        /// </summary>
        public Task<string> ShareChallenge(ChallengeItem item)
        {
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            DatabaseReference challengesRef = getChallengesNode();
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Start time as milliseconds since the Unix epoch, the same encoding saveRace uses for
            // runDateTime.
            long millis = (long)((item.startDateTime) - unixEpoch).TotalMilliseconds;
            
            Dictionary<string, Java.Lang.Object> taskMap = new Dictionary<string, Java.Lang.Object>
            {
                { "userName", item.userName },
                { "ChallengeCode", item.ChallengeCode },
                { "name", item.name },
                { "description", item.description },
                { ParseStorage.runStructDurationId, item.duration },
                { ParseStorage.runStructDistanceId, item.distance },
                { "durationInSecs", item.durationInSecs },
                { "distanceInMeters", item.distanceInMeters },
                { "typeOfChallenge", item.TypeOfChallenge },
                { "challengeFileName", item.ChallengeFileName },
                { "displayTitle", item.displayTitle },
                { "userId", item.userId },
                { "startDateTime", millis }
            };

            // Push generates a unique, time-ordered key on the device without a network call, so
            // the key is known before the write is sent.
            string uniquekey = challengesRef.Push().Key;

            challengesRef.Child(uniquekey).UpdateChildren(taskMap).AddOnCompleteListener(new GmsTaskCompletion((object sender, EventArgs updateE) =>
            {
                GmsTaskCompletion.GmsTaskEvent typeUpdateEvent = updateE as GmsTaskCompletion.GmsTaskEvent;

                // Only a successful write leads to a link; a failed write ends the Task with an
                // empty string.
                if (typeUpdateEvent != null && typeUpdateEvent.task.IsSuccessful)
                {
                    // Build the shareable dynamic link.
                    string challengeLink = string.Format("https://www.striderapp.example/challenge/?id={0}",uniquekey);
                    string Link = "https://links.striderapp.example";
                    string meta = string.Format("{0} has challenged you to beat this {1} run in {2}, want to try?", item.userName, item.distance, item.duration);

                    var myLink = FirebaseDynamicLinks.Instance.CreateDynamicLink();

                    myLink.SetLink(Android.Net.Uri.Parse(challengeLink));
                    myLink.SetDomainUriPrefix(Link);

                    DynamicLink.SocialMetaTagParameters tagParams = new DynamicLink.SocialMetaTagParameters
                                                                        .Builder()
                                                                        .SetTitle("Pace To Race - Challenge Race")
                                                                        .SetImageUrl(Android.Net.Uri.Parse("https://striderapp.example/challengeshare.jpg"))
                                                                        .SetDescription(meta)
                                                                        .Build();

                    myLink.SetSocialMetaTagParameters(tagParams);

                    myLink.SetIosParameters(new DynamicLink.IosParameters
                                                                .Builder("YOUR_APP_BUNDLE_ID")
                                                                .SetAppStoreId("YOUR_APP_STORE_ID")
                                                                .Build());
                    myLink.SetAndroidParameters(new DynamicLink.AndroidParameters
                                                                .Builder("YOUR_APP_BUNDLE_ID")
                                                                .Build());

                    // On failure both the failure listener and the completion listener can fire,
                    // so each failure path uses TrySetResult; only the success path calls
                    // SetResult.
                    myLink.BuildShortDynamicLink(2).AddOnFailureListener(new GmsTaskFailure((object newsender, EventArgs shortFailE) =>
                    {
                        var ex = (shortFailE as GmsTaskFailure.GmsTaskFailureEvent).e;
                        Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "Share Challenge : ", shortFailE.ToString());

                        tcs.TrySetResult(string.Empty);
                    })).AddOnCompleteListener( new GmsTaskCompletion((object completesender, EventArgs completeEvent) =>
                    {
                        GmsTaskCompletion.GmsTaskEvent myEvent = completeEvent as GmsTaskCompletion.GmsTaskEvent;
                        var res = myEvent.task.IsSuccessful;
                        if (res)
                        {
                            // JavaCast converts the Java result object to the short-link interface
                            // so its ShortLink can be read.
                            IShortDynamicLink sResult = Android.Runtime.Extensions.JavaCast<IShortDynamicLink>(myEvent.task.Result);
                            tcs.SetResult(sResult.ShortLink.ToString());
                        }
                        else
                        {
                            tcs.TrySetResult(string.Empty);
                        }
                    }));
                }
                else
                {
                    Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "Share Challenge Bad result : ", updateE.ToString());

                    tcs.TrySetResult(string.Empty);
                };
            })).AddOnFailureListener(new GmsTaskFailure((object sender, EventArgs updateFailE) =>
            {
                var ex = (updateFailE as GmsTaskFailure.GmsTaskFailureEvent).e;
                Android.Util.Log.WriteLine(Android.Util.LogPriority.Debug, "Share Challenge : ", updateFailE.ToString());

                tcs.TrySetResult(string.Empty);
            }));

            return tcs.Task;
        }
    }
}
