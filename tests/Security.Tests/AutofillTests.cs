/*
 * Asks for a login form's fill while the keychain is closed and checks that the app shows its
 * keychain login first, then answers with that site's entry alone.
 */
using System.Collections.Generic;
using AndroidHost;
using Xunit;

namespace Security.Tests
{
    public class AutofillTests : DeviceTest
    {
        [Fact]
        public void WithTheKeychainClosedTheLoginComesFirstThenTheSitesEntryFillsTheForm()
        {
            // The result must report one dataset: the two identical Shop entries yield one, and
            // Mail, whose URL is another site, yields none.
            KeychainMaker.Make(Documents, "Private", "pw1",
                ("Shop", KeychainMaker.Login("anna", "shop-pw", "https://www.shop.com")),
                ("Shop", KeychainMaker.Login("anna", "shop-pw", "https://www.shop.com")),     // the same entry twice: two of one title
                ("Mail", KeychainMaker.Login("anna.m", "mail-pw", "https://mail.example")));
            Start(prefs: new Dictionary<string, string> { { "Keychain_DefaultName", "Private" } });

            string request = Device.RequestAutofill("https://www.shop.com/login");
            Device.Idle();

            Assert.Contains("started", request);
            Assert.Equal("AutofillStartActivity", Device.TopActivity.GetType().Name);
            Assert.NotNull(Device.Find("PasswordEditText"));

            Device.Type("PasswordEditText", "pw1");
            Device.Tap("OKButton");
            // The answer only arrives some time after the tap, so the test waits until it reads
            // finished before looking at it.
            Device.WaitFor(() => Device.AutofillResult.Contains("finished"));

            string result = Device.AutofillResult;
            Assert.Contains("finished: Ok", result);
            Assert.Contains("1 dataset(s)", result);
            Assert.Contains("username=anna, password=shop-pw", result);
            Assert.DoesNotContain("mail-pw", result);
        }
    }
}
