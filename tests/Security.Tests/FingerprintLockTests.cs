/*
 * Checks that after a password login the keychain can be reopened with a fingerprint, that a
 * failed fingerprint keeps the password screen and the keychain closed, and that switching the
 * screen off closes the keychain only once it has stayed off long enough. Both tests start with
 * StartAndLogIn, which writes one keychain into the documents folder before Start so the start
 * list shows it at row 0.
 */
using System.Linq;
using AndroidHost;
using Galvira;
using Xunit;

namespace Security.Tests
{
    public class FingerprintLockTests : DeviceTest
    {
        /// <summary>
        /// Compares only the simple type name of the top activity; with no activity showing, the
        /// null-conditional gives null and the result is false.
        /// </summary>
        private static bool Shows(string activity) => Device.TopActivity?.GetType().Name == activity;

        /// <summary>Starts the app on one keychain and opens it with its master password.</summary>
        private void StartAndLogIn()
        {
            KeychainMaker.Make(Documents, "Private", "pw1", ("Mail", KeychainMaker.Login("anna", "s3cret")));
            Start();
            LogIn(0, "pw1");
        }

        [Fact]
        public void AfterAPasswordLoginTheFingerOpensTheKeychainAndABadOneLeavesTheLoginScreen()
        {
            StartAndLogIn();
            Do(() => Device.Back());
            Assert.False(Main.IsKeychainOpen());

            Do(() => Device.PickRow("list", 0));
            // A rejected finger must leave the login screen with its password field, not the
            // keychain.
            Assert.True(Device.Finger(false));
            Device.Idle();
            Assert.True(Shows("StartActivity"));
            Assert.NotNull(Device.Find("PasswordEditText"));
            Assert.False(Main.IsKeychainOpen());

            Device.Finger(true);
            Device.WaitFor(() => Shows("MainActivity"));
            Assert.True(Main.IsKeychainOpen());
        }

        [Fact]
        public void ScreenOffPastTheTimeoutClosesTheKeychainButScreenOnBeforeItKeepsItOpen()
        {
            StartAndLogIn();

            Do(() => Device.ScreenOff());
            // 20 seconds off, then the screen on again for 60 more: the keychain stays open, so
            // time with the screen on does not count toward closing it.
            Do(() => Device.AdvanceTime(20000));
            Do(() => Device.ScreenOn());
            Do(() => Device.AdvanceTime(60000));
            Assert.True(Shows("MainActivity"));
            Assert.True(Main.IsKeychainOpen());

            Do(() => Device.ScreenOff());
            // 30 seconds off is enough: on screen-on only StartActivity is left on the stack and
            // the keychain is closed.
            Do(() => Device.AdvanceTime(30000));
            Do(() => Device.ScreenOn());
            Assert.Equal(new[] { "StartActivity" }, Device.Activities.Select(a => a.GetType().Name));
            Assert.False(Main.IsKeychainOpen());
        }
    }
}
