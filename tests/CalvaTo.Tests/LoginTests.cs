/*
 * Drives the login screen through text commands on the shared host fixture's shell, then asserts
 * on the text each command returns. The constructor restarts the app so each test starts from the
 * login screen. A successful login is checked across a second restart: the username must still be
 * filled in.
 */
using Xunit;

namespace CalvaTo.Tests
{
    [Collection("host")]
    public class LoginTests
    {
        private readonly HostFixture host;

        public LoginTests(HostFixture host)
        {
            this.host = host;
            // xUnit builds a new instance for every test, so this restart runs before each one.
            host.Shell.Restart();
        }

        [Fact]
        public void EmptyPasswordIsRefused()
        {
            host.Shell.Do("type login_username kuski1");
            // With no text after the field name, the password stays empty.
            host.Shell.Do("type login_password");
            Assert.Contains("dialog: Syötä käyttäjätunnus ja salasana", host.Shell.Do("tap login_button"));
        }

        [Fact]
        public void WrongPasswordShowsTheBackendsProblem()
        {
            host.Shell.Do("type login_username kuski1");
            host.Shell.Do("type login_password väärä");
            var output = host.Shell.Do("tap login_button");
            Assert.Contains("dialog: Kirjautuminen epäonnistui:", output);
        }

        [Fact]
        public void RightPasswordSavesTheUserForTheNextStart()
        {
            host.Shell.Do("type login_username kuski1");
            host.Shell.Do("type login_password kuski1pw");
            // Any dialog in the tap's output would mean the login failed.
            Assert.DoesNotContain("dialog:", host.Shell.Do("tap login_button"));
            // A fresh start must prefill the username from what the login just stored.
            host.Shell.Restart();
            Assert.Contains("login_username EditText \"kuski1\"", host.Shell.Do("screen"));
        }
    }
}
