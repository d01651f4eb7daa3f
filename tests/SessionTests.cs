using App;
using App.Detection;
using Xunit;

namespace GalbeLor.Tests
{
    // The session's licence logic through the native stand-in, which refuses every licence.
    // RequestConnect and the registration request send through LicenseBridge's WPF-naming
    // methods, so they are followed through the code, not run here.
    public class SessionTests
    {
        // J10 as the view item starts it (ApplyJsonSettings restores the licensed flag, then
        // InitializeSession): the refused check leaves the session unlicensed, and the view item
        // reads the trial licence type, no remaining exports and the placeholder token.
        [Fact]
        public void RefusedCheckLeavesSessionUnlicensed()
        {
            SessionManager session = new SessionManager();
            session.mi(true);
            session.InitializeSession(Helpers.Endpoints.ApplicationKind);

            Assert.False(session.IsLicensed());
            Assert.True(session.IsTrial());
            Assert.Equal(Helpers.Endpoints.TrialLicense, session.GetDaysRemaining());
            Assert.Equal(0d, session.GetDuration());
            Assert.Equal(StringTable.GetString306(), session.GetAccessToken());
        }
    }
}
