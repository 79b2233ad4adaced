/*
 * Parses a single command from the command line, runs it against a RegistrationService and prints
 * the results. "status" is the default when no arguments are given. "register" and "remove" print
 * the updated status after they succeed. Every path returns exit code 0 on success and 1 on a
 * refusal or a bad command line. Failure messages from the service are written to standard error.
 */
using System;

namespace CMS1500Windows
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            RegistrationService service = new RegistrationService();
            // With no arguments the command becomes "status", which passes the args.Length <= 1
            // test below. Giving "status" any extra argument falls through to the usage message.
            string command = args.Length == 0 ? "status" : args[0];
            string error;

            if (command == "status" && args.Length <= 1)
            {
                PrintStatus(service.GetStatus());
                return 0;
            }

            if (command == "register" && args.Length == 2)
            {
                if (!service.Register(args[1], out error)) return Fail(error);
                Console.WriteLine("The program is registered.");
                PrintStatus(service.GetStatus());
                return 0;
            }

            if (command == "remove" && args.Length == 1)
            {
                if (!service.RemoveLicense(out error)) return Fail(error);
                Console.WriteLine("The licence was removed.");
                PrintStatus(service.GetStatus());
                return 0;
            }

            if (command == "record" && args.Length == 1)
            {
                RegistrationStatusInfo status = service.GetStatus();
                // The status is read first and then checked, so the trial count is only recorded
                // once CanCreate837P accepts. A refusal returns 1 with the service's own message
                // and records nothing.
                if (!service.CanCreate837P(status, out error)) return Fail(error);
                int created;
                int remaining;
                if (!service.RecordTrial837PCreated(out created, out remaining, out error)) return Fail(error);
                Console.WriteLine(string.Format("837P files created: {0}; remaining: {1}.", created, remaining));
                return 0;
            }

            // This line is reached by any unknown command or wrong argument count, for example
            // "register" with no passcode or "remove" with an extra word.
            Console.Error.WriteLine("Usage: CMS1500Windows.exe [status | register PASSCODE | remove | record]");
            return 1;
        }

        private static int Fail(string error)
        {
            Console.Error.WriteLine(error);
            return 1;
        }

        private static void PrintStatus(RegistrationStatusInfo status)
        {
            Console.WriteLine(status.Message);
            Console.WriteLine("User ID: " + status.UserId);
            Console.WriteLine(string.Format("Registered: {0}", status.Registered ? "yes" : "no"));
            // The expiry line is printed only when the program is registered. The trial counts are
            // printed in either case.
            if (status.Registered) Console.WriteLine(string.Format("Expires: {0} ({1} days remaining)", status.ExpirationDate, status.DaysRemaining));
            Console.WriteLine(string.Format("837P trial files: {0} of {1} created, {2} remaining.", status.TrialFilesCreated, status.TrialFileLimit, status.TrialFilesRemaining));
        }
    }
}
