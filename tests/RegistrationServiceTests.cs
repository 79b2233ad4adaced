/*
 * xUnit tests of RegistrationService that run against the real current-user registry. The
 * constructor deletes the program's key before each test, so every test starts as a first use. The
 * tests check that the six-digit User ID is kept between calls, that the trial allows ten files
 * and gives its messages, that wrong passcodes are refused at each check in turn, and that
 * removing the licence gives a new User ID while keeping the trial count.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace CMS1500Windows.Tests
{
    // One class: its tests share the registry and so run one at a time.
    public class RegistrationServiceTests
    {
        private readonly RegistrationService service;

        public RegistrationServiceTests()
        {
            // xUnit creates a new instance for each test, so this wipe runs before every test.
            // Passing false to DeleteSubKeyTree means no exception is thrown when the key does not
            // exist yet.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                root.DeleteSubKeyTree(@"SOFTWARE\Lanreria\CMS1500 837P v1", false);
            }
            service = new RegistrationService();
        }

        [Fact]
        public void StatusOnFirstUseIsTheFullTrialWithAKeptUserId()
        {
            RegistrationStatusInfo status = service.GetStatus();

            Assert.False(status.Registered);
            Assert.Matches(new Regex("^[0-9]{6}$"), status.UserId);
            // A second GetStatus call returns the same ID, which shows the generated ID is kept
            // and not made anew on each call.
            Assert.Equal(status.UserId, service.GetStatus().UserId);
            Assert.Equal(0, status.TrialFilesCreated);
            Assert.Equal(10, status.TrialFileLimit);
            Assert.Equal("Unregistered trial: 10 of 10 837P files remaining.", status.Message);
        }

        [Fact]
        public void TrialAllowsTenFilesThenRefuses()
        {
            int created;
            int remaining;
            string error;
            // Each pass checks permission before recording, in the same order as Program's record
            // command. After file i the counts are i created and 10 - i remaining, for example 3
            // and 7.
            for (int i = 1; i <= 10; i++)
            {
                Assert.True(service.CanCreate837P(service.GetStatus(), out error));
                Assert.True(service.RecordTrial837PCreated(out created, out remaining, out error));
                Assert.Equal(i, created);
                Assert.Equal(10 - i, remaining);
            }

            // Past the limit both calls refuse, but with different messages: CanCreate837P's
            // message adds the hint to register, RecordTrial837PCreated's does not.
            Assert.False(service.CanCreate837P(service.GetStatus(), out error));
            Assert.Equal("The free trial allows 10 837P files. Register the software to create additional EDI files.", error);
            Assert.False(service.RecordTrial837PCreated(out created, out remaining, out error));
            Assert.Equal("The free trial allows 10 837P files.", error);
            Assert.Equal("The 10-file 837P trial is complete. Enter a registration passcode to create additional EDI files.", service.GetStatus().Message);
        }

        [Fact]
        public void RegisterRefusesWrongPasscodes()
        {
            string userId = service.GetStatus().UserId;
            string error;

            // Length is checked first, so null, the empty string and the 8-character string all
            // get the 11-character message.
            foreach (string passcode in new[] { null, "", "cms12345" })
            {
                Assert.False(service.Register(passcode, out error));
                Assert.Equal("The registration passcode must contain 11 characters.", error);
            }

            // These strings have 11 characters but are still refused as not valid, which shows the
            // format check comes before the User ID match.
            foreach (string passcode in new[] { "cms000000ab", "cms00000025", "cms000000-1" })
            {
                Assert.False(service.Register(passcode, out error));
                Assert.Equal("The registration passcode is not valid.", error);
            }

            // This passcode passes the length and format checks but is refused for this User ID.
            Assert.False(service.Register("cms00000024", out error));
            Assert.Equal("The registration passcode does not match this User ID.", error);

            // None of the refused passcodes registers the program or changes the User ID.
            RegistrationStatusInfo status = service.GetStatus();
            Assert.False(status.Registered);
            Assert.Equal(userId, status.UserId);
        }

        [Fact]
        public void RemoveLicenseGivesANewUserIdAndKeepsTheTrialCount()
        {
            int created;
            int remaining;
            string error;
            string userId = service.GetStatus().UserId;
            // One file is recorded first, so the count carried across the removal is 1 rather than
            // the starting 0.
            Assert.True(service.RecordTrial837PCreated(out created, out remaining, out error));

            Assert.True(service.RemoveLicense(out error));

            RegistrationStatusInfo status = service.GetStatus();
            Assert.False(status.Registered);
            Assert.Matches(new Regex("^[0-9]{6}$"), status.UserId);
            // Removal replaces the ID with a different six-digit one.
            Assert.NotEqual(userId, status.UserId);
            Assert.Equal(1, status.TrialFilesCreated);
        }
    }
}
