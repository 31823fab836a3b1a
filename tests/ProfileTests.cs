/*
 * Checks the user profile and subscription calls of App.ParseMethods against the database. Each
 * test first signs up a new user on a new device through NewUserOnNewDevice. It then saves or
 * changes values and reads them back twice: through the app, and by path under users/<uid>. Calls
 * made as the pages make them run inside Device.InvokeOnMainThreadAsync, and TheApp.Idle comes
 * between writes and the reads that depend on them. The expired-purchase tests share
 * RecheckExpiredPurchase, which waits on the stored end date through EndDateBecomes because the
 * receipt check finishes later.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace RunToRace.Tests
{
    public class ProfileTests
    {
        /// <summary>
        /// Gives the signed-up user's id, which the database paths below are built from; NewDevice
        /// comes first so the sign-up lands on the new device.
        /// </summary>
        static async Task<string> NewUserOnNewDevice()
        {
            TheApp.NewDevice();
            await TheApp.SignUpNewUser();
            return App.ParseMethods.getParseUserID();
        }

        [Fact]
        public async Task SavedUserComesBackAndStandsInTheDatabase()
        {
            string uid = await NewUserOnNewDevice();
            // Each public field gets a value so that the reflection loop below compares all of
            // them after the round trip; bEmailSubscribed starts false so the later subscription
            // call changes it visibly.
            User user = new User
            {
                Email = "changed@mail.example", unitOfMeasure = 0, awardsWon = 4, gymPass = true,
                distanceFeedBackConfig = 1, distanceFeedBackDistance = 1500.0, pacerAudioFeedBackConfig = 3,
                vibrateFeedbackConfig = 1, pacerSpeedSeconds = 290, raceDistance = 10000.5, raceTime = 3000,
                timeOrRace = 1, lastKnownPosition = new RunPosition(51.5, -0.12), startCountDown = 10,
                bEmailSubscribed = false, autoPause = true, autoStart = true, autoStartSpeed = 2, audioOptions = 1,
                pacerUnitMeasurement = 0, sprintFinishEnabled = true, sprintFinishDistance = 400.0, freeTrial = true,
                autoLock = true, segmentFeedBackType = 2, timeFeedBackMinutes = 10, athleteProfileSet = true,
                name = "Ann", age = 41, heightInCms = 170.5, heightInInches = 67.1, weightInKgs = 60.2,
                weightInLbs = 132.7, heightType = 1, weightType = 1, sex = 2
            };

            // On the main thread, as the pages save: the user listener runs there too.
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                App.ParseMethods.saveUser(user);
                App.ParseMethods.UserSetup(true);
                // Runs after saveUser, so it overwrites the false saved there.
                await App.ParseMethods.setUserEmailSubscribedState(true);
            });
            // Lets the writes and the user listener settle before anything is read back.
            TheApp.Idle();

            User back = App.ParseMethods.getUser();
            // The expected user follows setUserEmailSubscribedState, because that call ran after
            // saveUser.
            user.bEmailSubscribed = true;
            // Compares every public field by reflection with Equals, so a field added to User is
            // checked without editing this loop; Password is left out, and lastKnownPosition is
            // checked by its coordinates below instead.
            foreach (var field in typeof(User).GetFields())
                if (field.Name != nameof(User.Password) && field.Name != nameof(User.lastKnownPosition))
                    Assert.True(Equals(field.GetValue(user), field.GetValue(back)), field.Name);
            Assert.Equal(51.5, back.lastKnownPosition.Latitude);
            Assert.Equal(-0.12, back.lastKnownPosition.Longitude);
            Assert.True(App.ParseMethods.IsUserSetup());
            Assert.True(App.ParseMethods.UserEmailSubscribedState());

            // The stored form under users/<uid> renames some keys (Email as emailAddress,
            // awardsWon as AwardsWon, freeTrial as freeTrialId) and splits the position into two
            // keys. Whole numbers come back as long: distanceFeedBackDistance saved as 1500.0 is
            // expected as 1500L, while raceDistance, 10000.5, stays a double.
            var stored = new Dictionary<string, object>
            {
                ["emailAddress"] = "changed@mail.example", ["unitOfMeasure"] = 0L, ["AwardsWon"] = 4L, ["GymPass"] = true,
                ["distanceFeedBackConfig"] = 1L, ["distanceFeedBackDistance"] = 1500L, ["pacerAudioFeedBackConfig"] = 3L,
                ["vibrateFeedbackConfig"] = 1L, ["pacerSpeedSeconds"] = 290L, ["raceDistance"] = 10000.5, ["raceTime"] = 3000L,
                ["timeOrRace"] = 1L, ["lastKnownLatitude"] = 51.5, ["lastKnownLongitude"] = -0.12, ["startCountDown"] = 10L,
                ["emailSubscribed"] = true, ["autoPause"] = true, ["autoStart"] = true, ["autoStartSpeed"] = 2L,
                ["audioOptions"] = 1L, ["pacerUnitMeasurement"] = 0L, ["sprintFinishEnabled"] = true,
                ["sprintFinishDistance"] = 400L, ["freeTrialId"] = true, ["autoLock"] = true, ["segmentFeedBackTypeId"] = 2L,
                ["timeFeedBackMinutesId"] = 10L, ["athleteProfileSet"] = true, ["name"] = "Ann", ["age"] = 41L,
                ["heightInCms"] = 170.5, ["heightInInches"] = 67.1, ["weightInKgs"] = 60.2, ["weightInLbs"] = 132.7,
                ["heightType"] = 1L, ["weightType"] = 1L, ["sex"] = 2L
            };
            // Equals on boxed values also compares their types, so a long expected where a double
            // is stored fails on that key.
            foreach (var pair in stored)
                Assert.True(Equals(pair.Value, await Db.Read("users/" + uid + "/" + pair.Key)), pair.Key);
        }

        [Fact]
        public async Task ValuesChangedOnAnotherDeviceReachGetUser()
        {
            string uid = await NewUserOnNewDevice();
            var node = Db.Ref("users/" + uid);

            // Written straight to the user's node, bypassing the app, as a save from another
            // device would be.
            node.Child("age").SetValue(44);
            // 2000.0 is whole and is read back from the database as a long, while 312.5 stays a
            // double; getUser has to turn both into the double field.
            node.Child("distanceFeedBackDistance").SetValue(2000.0);
            node.Child("sprintFinishDistance").SetValue(312.5);
            node.Child("autoPause").SetValue(true);
            node.Child("name").SetValue("Bo");
            TheApp.Idle();

            User user = App.ParseMethods.getUser();
            Assert.Equal(44, user.age);
            Assert.Equal(2000.0, user.distanceFeedBackDistance);
            Assert.Equal(312.5, user.sprintFinishDistance);
            Assert.True(user.autoPause);
            Assert.Equal("Bo", user.name);
        }

        [Fact]
        public async Task AnEmptyUserNodeGetsTheDefaults()
        {
            string uid = await NewUserOnNewDevice();
            await Device.InvokeOnMainThreadAsync(() =>
            {
                // Non-default values first, so the defaults checked after the removal can't be
                // left over from sign-up.
                App.ParseMethods.saveAge(30);
                App.ParseMethods.saveFreeTrial(true);
                App.ParseMethods.saveAutoLock(true);
                App.ParseMethods.UserSetup(true);
            });
            TheApp.Idle();

            // Removes the whole user node; the app is expected to refill it and its cached user
            // with the defaults.
            Db.Ref("users/" + uid).RemoveValue();
            TheApp.Idle();

            User defaults = App.ParseMethods.getDefaultUser();
            User user = App.ParseMethods.getUser();
            Assert.Equal(defaults.age, user.age);
            Assert.Equal(defaults.pacerAudioFeedBackConfig, user.pacerAudioFeedBackConfig);
            // The default age is written back as -1, and the free trial and auto lock flags as
            // false.
            Assert.Equal(-1L, await Db.Read("users/" + uid + "/age"));
            Assert.Equal(false, await Db.Read("users/" + uid + "/freeTrialId"));
            Assert.Equal(false, await Db.Read("users/" + uid + "/autoLock"));
            // Setup also resets, so the user goes through setup again.
            Assert.False(App.ParseMethods.IsUserSetup());
        }

        [Fact]
        public async Task TrialGivesTheSubscriptionUntilItRunsOut()
        {
            string uid = await NewUserOnNewDevice();
            // On the main thread, as the pages call it: the user listener runs there too.
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                // A new user starts with no subscription and so sees adverts.
                Assert.False(App.ParseMethods.doesUserHaveSubscription());
                Assert.True(App.ParseMethods.showAdverts());

                App.ParseMethods.saveTrialPeriod(7);
                Assert.True(App.ParseMethods.doesUserHaveSubscription());
                Assert.True(App.ParseMethods.isSubscriptionTrial());
                // Accepts 6 or 7, so the check holds whether or not the part day left is counted.
                Assert.InRange(App.ParseMethods.DaysTillSubscriptionEnds(), 6, 7);
                Assert.False(App.ParseMethods.showAdverts());

                // A negative period puts the end two days back: the subscription and trial end,
                // and the stored end date is cleared to an empty string.
                App.ParseMethods.saveTrialPeriod(-2);
                Assert.False(App.ParseMethods.doesUserHaveSubscription());
                Assert.False(App.ParseMethods.isSubscriptionTrial());
                Assert.Equal("", await Db.Read("users/" + uid + "/subscriptionDate"));

                App.ParseMethods.saveTrialPeriod(7);
                // Logging out drops the subscription even while a trial period is running.
                await App.ParseMethods.LogoutAsync();
                Assert.False(App.ParseMethods.doesUserHaveSubscription());
            });
        }

        [Fact]
        public async Task PurchasesSetAndClearTheEndDate()
        {
            string uid = await NewUserOnNewDevice();
            // On the main thread, as the pages call it: the user listener runs there too.
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                // The end date is expected one week ahead in yyyy-MM-dd form, not three months
                // ahead; the month count is stored as its own key.
                await App.ParseMethods.UserPurchasedSubscription(true, 3);
                Assert.Equal(DateTime.Now.AddDays(7).ToString("yyyy-MM-dd"), await Db.Read("users/" + uid + "/subscriptionDate"));
                Assert.Equal(3L, await Db.Read("users/" + uid + "/numberOfMonthsPurchased"));
                Assert.True(App.ParseMethods.doesUserHaveSubscription());

                // Cancelling clears the end date to an empty string and the month count to 0.
                await App.ParseMethods.UserPurchasedSubscription(false, 3);
                Assert.Equal("", await Db.Read("users/" + uid + "/subscriptionDate"));
                Assert.Equal(0L, await Db.Read("users/" + uid + "/numberOfMonthsPurchased"));
                Assert.False(App.ParseMethods.doesUserHaveSubscription());

                App.ParseMethods.saveTrialPeriod(3);
                // Storing an end date after a trial turns the trial flag off.
                await App.ParseMethods.StoreSubscriptionEndDate(new DateTime(2030, 5, 1));
                Assert.Equal("2030-05-01", await Db.Read("users/" + uid + "/subscriptionDate"));
                Assert.False(App.ParseMethods.isSubscriptionTrial());

                // The trial offer flag starts false for a new user and stays set once set.
                Assert.False(App.ParseMethods.HasUserHadSubscriptionTrialOffer());
                App.ParseMethods.SetUserHadSubscriptionTrialOffer(true);
                Assert.True(App.ParseMethods.HasUserHadSubscriptionTrialOffer());
            });
        }

        [Fact]
        public async Task PurchaseDetailsAreStoredAndAnExpiredPurchaseIsRecheckedUpToTwentyTimes()
        {
            string uid = await NewUserOnNewDevice();
            // On the main thread, as the pages call it: the user listener runs there too.
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                string signed = "{\"orderId\":\"GPA.1\",\"productId\":\"monthly_sub\",\"purchaseToken\":\"tok\"}";

                // Only the first, second and fourth arguments are non-empty here; the product id
                // is expected to come from productId in the signed JSON, and the store is recorded
                // as PLAY on both the purchase node and the user.
                App.ParseMethods.StorePurchaseDetails(signed, "sig==", "", "tx", "");

                string purchase = "purchases/" + uid + "/PLAY/";
                Assert.Equal(signed, await Db.Read(purchase + "signedData"));
                Assert.Equal("sig==", await Db.Read(purchase + "signature"));
                Assert.Equal("monthly_sub", await Db.Read(purchase + "productId"));
                Assert.Equal("tx", await Db.Read(purchase + "transactionId"));
                Assert.Equal("PLAY", await Db.Read(purchase + "platform"));
                Assert.Equal("PLAY", await Db.Read("users/" + uid + "/storePurchasedFrom"));
                Assert.Equal(signed, App.ParseMethods.getPlaySignedData());

                // Twenty re-checks made: the expired purchase ends.
                await App.ParseMethods.StoreSubscriptionEndDate(DateTime.Now.AddDays(-3));
                // With the re-check count in the numSubscriptionChecks preference at 20, an
                // expired end date ends the subscription at once and clears the stored date.
                Preferences.Set("numSubscriptionChecks", 20);
                Assert.False(App.ParseMethods.doesUserHaveSubscription());
                Assert.Equal("", await Db.Read("users/" + uid + "/subscriptionDate"));

                await RecheckExpiredPurchase(uid, signed);
            });
        }

        [Fact]
        public async Task AnExpiredITunesPurchaseIsRecheckedWithItsReceiptFromTheUserNode()
        {
            string uid = await NewUserOnNewDevice();
            // As an iPhone stores the purchase.
            string receipt = "MIITtgYJKoZIhvcNAQcCoIITpzCCE6MCAQExCzAJBgUrDgMCGgUAMIIDVwYJKoZIhvcNAQcBoIIDSASCA0Qx" + uid;
            // Written straight to the user node, as a purchase on another device would be, with
            // the uid appended so each test's receipt string is distinct; the re-check has to read
            // the receipt from there.
            Db.Ref("users/" + uid + "/iTunesSignedData").SetValue(receipt);
            Db.Ref("users/" + uid + "/storePurchasedFrom").SetValue("iTUNES");
            TheApp.Idle();
            await Device.InvokeOnMainThreadAsync(() => RecheckExpiredPurchase(uid, receipt));
        }

        /// <summary>Fewer than twenty re-checks: an expired purchase stays while the receipt server checks the
        /// receipt. Unpaid, the purchase ends; once the check is over a new one can start, and with the receipt
        /// marked paid it runs to the paid date.</summary>
        static async Task RecheckExpiredPurchase(string uid, string receipt)
        {
            // An end date three days back, with fewer than twenty checks made, keeps the
            // subscription while the check runs.
            await App.ParseMethods.StoreSubscriptionEndDate(DateTime.Now.AddDays(-3));
            Assert.True(App.ParseMethods.doesUserHaveSubscription());
            await EndDateBecomes(uid, "");
            Assert.False(App.ParseMethods.doesUserHaveSubscription());

            // Today plus 30 days; it is compared in yyyy-MM-dd form, the form in which the end
            // date is stored.
            DateTime until = DateTime.Today.AddDays(30);
            Web.Services.MarkPaid(receipt, until);
            // Once the first check has ended, a second expired date starts a new one, and this
            // time the stored date becomes the paid date.
            await App.ParseMethods.StoreSubscriptionEndDate(DateTime.Now.AddDays(-3));
            Assert.True(App.ParseMethods.doesUserHaveSubscription());
            await EndDateBecomes(uid, until.ToString("yyyy-MM-dd"));
            Assert.True(App.ParseMethods.doesUserHaveSubscription());
        }

        /// <summary>
        /// Polls the stored end date every 50 ms up to 200 times, about ten seconds. The final
        /// Assert then reports the last value read if the date never arrived.
        /// </summary>
        static async Task EndDateBecomes(string uid, string date)
        {
            for (int i = 0; i < 200 && !Equals(date, await Db.Read("users/" + uid + "/subscriptionDate")); i++)
                await Task.Delay(50);
            Assert.Equal(date, await Db.Read("users/" + uid + "/subscriptionDate"));
        }
    }
}
