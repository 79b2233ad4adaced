/*
 * Holds one snapshot of registration and 837P trial state, built by RegistrationService.GetStatus
 * and read by Program.PrintStatus and the tests.
 */
namespace CMS1500Windows
{
    internal sealed class RegistrationStatusInfo
    {
        public bool Registered { get; set; }
        public string UserId { get; set; }
        public int DaysRemaining { get; set; }
        public string ExpirationDate { get; set; }
        public string Message { get; set; }
        public int TrialFilesCreated { get; set; }
        public int TrialFileLimit { get; set; }
        public int TrialFilesRemaining { get; set; }
    }
}
