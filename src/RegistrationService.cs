/*
 * Manages the program's registration and free-trial state, all kept as values under one
 * current-user registry key in the 32-bit view. A six-digit user ID is built from the clock and
 * stored as a length-prefixed byte string, and a valid passcode starts with a fixed prefix plus
 * that ID run through a reversible digit shuffle. Register checks an entered passcode against the
 * current ID, then replaces the ID and stores a passcode built from the new one, along with
 * purchase and last-used dates in the same shuffled form. GetStatus rebuilds the state from these
 * values on each call, and a counter limits 837P files created while unregistered.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace CMS1500Windows
{
    internal sealed class RegistrationService
    {
        private const string RegistryPath = @"SOFTWARE\Lanreria\CMS1500 837P v1";
        private const string PasscodePrefix = "cms";
        private const string TrialCountValue = "837P Trial Files Created";
        public const int TrialFileLimit = 10;

        private RegistryKey OpenKey(bool writable)
        {
            // CreateSubKey creates the key if it is missing, so reads on a fresh machine find an
            // empty key. Every read and write opens the key anew and disposes it.
            return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).CreateSubKey(RegistryPath, writable);
        }

        private object ReadRaw(string name)
        {
            using (RegistryKey key = OpenKey(false)) return key == null ? null : key.GetValue(name, null);
        }

        private string ReadString(string name)
        {
            return ReadRaw(name) as string ?? "";
        }

        private int ReadInt(string name, int defaultValue = 0)
        {
            object raw = ReadRaw(name);
            // Negative stored values are clamped to zero, and a QWORD is clamped into int range
            // before the cast so it cannot wrap.
            if (raw is int) return Math.Max(0, (int)raw);
            if (raw is long) return (int)Math.Max(0L, Math.Min(int.MaxValue, (long)raw));
            int parsed;
            // A string value such as "3" is also accepted, so a count written by hand as text
            // still reads.
            if (raw != null && int.TryParse(raw.ToString(), out parsed)) return Math.Max(0, parsed);
            return Math.Max(0, defaultValue);
        }

        private string ReadLegacyCString(string name)
        {
            object raw = ReadRaw(name);
            if (raw is string text) return text;
            byte[] bytes = raw as byte[];
            if (bytes == null || bytes.Length == 0) return "";
            // The first byte holds the text length, so a value can hold at most 255 characters of
            // text. The value is rejected when the array is shorter than that length plus one.
            int length = bytes[0];
            if (length >= 0 && bytes.Length >= length + 1) return Encoding.Default.GetString(bytes, 1, length);
            return "";
        }

        private void WriteString(string name, string value)
        {
            using (RegistryKey key = OpenKey(true))
            {
                if (key == null) return;
                key.SetValue(name, value ?? "", RegistryValueKind.String);
            }
        }

        private void WriteInt(string name, int value)
        {
            using (RegistryKey key = OpenKey(true))
            {
                if (key == null) return;
                key.SetValue(name, Math.Max(0, value), RegistryValueKind.DWord);
            }
        }

        private void WriteLegacyCString(string name, string value)
        {
            byte[] ansi = Encoding.Default.GetBytes(value ?? "");
            // The length has to fit in the single prefix byte read back by ReadLegacyCString.
            if (ansi.Length > 254) throw new InvalidOperationException("Legacy registration value is too long.");
            byte[] bytes = new byte[ansi.Length + 1];
            bytes[0] = (byte)ansi.Length;
            Buffer.BlockCopy(ansi, 0, bytes, 1, ansi.Length);
            using (RegistryKey key = OpenKey(true))
            {
                if (key == null) return;
                key.SetValue(name, bytes, RegistryValueKind.Binary);
            }
        }

        private static string Digits(int value)
        {
            return value.ToString("D2");
        }

        private static string Scramble(string id)
        {
            // Splits the ID into three two-digit pairs, adds 17, 13 and 11 to them, and emits them
            // in reverse order. For example, "123456" gives a=29, b=47, c=67 and returns "674729".
            // Any length other than six, or a pair that does not parse, returns "".
            if (string.IsNullOrWhiteSpace(id) || id.Length != 6) return "";
            int a;
            if (!int.TryParse(id.Substring(0, 2), out a)) return "";
            int b;
            if (!int.TryParse(id.Substring(2, 2), out b)) return "";
            int c;
            if (!int.TryParse(id.Substring(4, 2), out c)) return "";
            a += 17;
            b += 13;
            c += 11;
            return Digits(c) + Digits(b) + Digits(a);
        }

        private static string Unscramble(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length != 6) return "";
            int a;
            if (!int.TryParse(id.Substring(0, 2), out a)) return "";
            int b;
            if (!int.TryParse(id.Substring(2, 2), out b)) return "";
            int c;
            if (!int.TryParse(id.Substring(4, 2), out c)) return "";
            // Reverses Scramble: the pairs are read in the shuffled order, so the first pair loses
            // 11 and the last loses 17. For example, "674729" gives c=12, b=34, a=56 and returns
            // "123456". A pair that would go negative means the input was never scrambled, so ""
            // is returned.
            c -= 17;
            b -= 13;
            a -= 11;
            if (c < 0 || b < 0 || a < 0) return "";
            return Digits(c) + Digits(b) + Digits(a);
        }

        private static string NewUserIdForTime(DateTime now)
        {
            // Seconds, minutes and hours stay below 60, 60 and 24, so after the offsets every pair
            // stays under 100 and the ID is always six digits.
            return Scramble(Digits(now.Second) + Digits(now.Minute) + Digits(now.Hour));
        }

        private static string NewUserId()
        {
            return NewUserIdForTime(DateTime.Now);
        }

        private static string NewUserIdDifferentFrom(string previousId)
        {
            string previous = (previousId ?? "").Trim();
            DateTime now = DateTime.Now;
            // Each second of offset changes the seconds pair, so a candidate differing from the
            // previous ID turns up within a second or two. The two-minute fallback is only reached
            // if no candidate differs.
            for (int offset = 0; offset < 120; offset++)
            {
                string candidate = NewUserIdForTime(now.AddSeconds(offset));
                if (candidate.Length == 6 && !string.Equals(candidate, previous, StringComparison.Ordinal)) return candidate;
            }

            return NewUserIdForTime(now.AddMinutes(2));
        }

        private string EnsureUserId()
        {
            string stored = ReadLegacyCString("User String").Trim();
            // A missing or malformed ID is replaced and saved at once, so later calls in the same
            // run see the same ID.
            if (stored.Length != 6)
            {
                stored = NewUserId();
                WriteLegacyCString("User String", stored);
            }
            return stored;
        }

        private static string EncodeDate(DateTime date)
        {
            return Scramble(date.ToString("MMddyy"));
        }

        private static bool TryDecodeDate(string stored, out DateTime date)
        {
            date = DateTime.MinValue;
            string digits = Unscramble((stored ?? "").Trim());
            if (digits.Length != 6) return false;
            int month;
            if (!int.TryParse(digits.Substring(0, 2), out month)) return false;
            int day;
            if (!int.TryParse(digits.Substring(2, 2), out day)) return false;
            int year;
            if (!int.TryParse(digits.Substring(4, 2), out year)) return false;
            // Two-digit years are taken as 2000 to 2099. Impossible dates such as month 13 make
            // the DateTime constructor throw, and that is reported as false.
            int fullYear = 2000 + year;
            try
            {
                date = new DateTime(fullYear, month, day);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool IsValidStoredPasscode(string passcode, string userId)
        {
            if (string.IsNullOrWhiteSpace(passcode) || passcode.Length < 9 || userId.Length != 6) return false;
            string prefix = PasscodePrefix + Scramble(userId);
            // Only the first nine characters, "cms" plus the scrambled ID, are compared,
            // case-insensitively. The two-character month suffix is not checked here.
            return string.Equals(passcode.Substring(0, 9), prefix, StringComparison.OrdinalIgnoreCase);
        }

        private RegistrationStatusInfo AddTrialInfo(RegistrationStatusInfo status)
        {
            int used = GetTrialFilesCreated();
            status.TrialFilesCreated = used;
            status.TrialFileLimit = TrialFileLimit;
            status.TrialFilesRemaining = Math.Max(0, TrialFileLimit - used);
            if (!status.Registered)
            {
                // The message is set only for unregistered states, so a registered status keeps
                // its expiry text. For example, 9 files used leaves 1 and yields the singular
                // "file".
                if (status.TrialFilesRemaining > 0) status.Message = string.Format("Unregistered trial: {0} of {1} 837P file{2} remaining.", status.TrialFilesRemaining, TrialFileLimit, status.TrialFilesRemaining == 1 ? "" : "s");
                else status.Message = string.Format("The {0}-file 837P trial is complete. Enter a registration passcode to create additional EDI files.", TrialFileLimit);
            }
            return status;
        }

        public RegistrationStatusInfo GetStatus()
        {
            string userId = EnsureUserId();
            string stored = ReadString("Passcode").Trim();
            DateTime lastUsed;
            // If today is earlier than the recorded last-used date, the clock has moved back. The
            // state is then reported as unregistered before the passcode is looked at.
            if (TryDecodeDate(ReadLegacyCString("Last Used Date"), out lastUsed) && DateTime.Today < lastUsed.Date)
            {
                return AddTrialInfo(new RegistrationStatusInfo { Registered = false, UserId = userId, DaysRemaining = 0, Message = "Registration requires attention." });
            }

            if (!IsValidStoredPasscode(stored, userId))
            {
                return AddTrialInfo(new RegistrationStatusInfo { Registered = false, UserId = userId, DaysRemaining = 0, Message = "This program is currently unregistered." });
            }

            DateTime purchaseDate;
            if (!TryDecodeDate(ReadLegacyCString("Purchase Date"), out purchaseDate))
            {
                return AddTrialInfo(new RegistrationStatusInfo { Registered = false, UserId = userId, DaysRemaining = 0, Message = "Registration date is unavailable." });
            }

            // Expiration is one year after the purchase date, so on the day a year after purchase
            // daysRemaining is 0 and the license is treated as expired.
            DateTime expiration = purchaseDate.AddYears(1).Date;
            int daysRemaining = (expiration - DateTime.Today).Days;
            if (daysRemaining <= 0)
            {
                WriteString("Passcode", "");
                // Clearing the passcode and replacing the ID together means the old passcode
                // prefix no longer matches, so the same passcode cannot be entered again. The ID
                // is read back so the returned status shows the one now stored.
                WriteLegacyCString("User String", NewUserIdDifferentFrom(userId));
                WriteLegacyCString("Last Used Date", EncodeDate(DateTime.Today));
                userId = ReadLegacyCString("User String");
                return AddTrialInfo(new RegistrationStatusInfo { Registered = false, UserId = userId, DaysRemaining = 0, ExpirationDate = expiration.ToString("MM/dd/yyyy"), Message = "Registration has expired." });
            }

            // Only a registered check updates the last-used date, which sets the baseline for the
            // clock-rollback test.
            WriteLegacyCString("Last Used Date", EncodeDate(DateTime.Today));
            return AddTrialInfo(new RegistrationStatusInfo { Registered = true, UserId = userId, DaysRemaining = daysRemaining, ExpirationDate = expiration.ToString("MM/dd/yyyy"), Message = string.Format("Software expires in {0} day{1}.", daysRemaining, daysRemaining == 1 ? "" : "s") });
        }

        public int GetTrialFilesCreated()
        {
            // Capped at the limit, so a stored count above ten still reads as ten.
            return Math.Min(TrialFileLimit, ReadInt(TrialCountValue, 0));
        }

        public int GetTrialFilesRemaining()
        {
            return Math.Max(0, TrialFileLimit - GetTrialFilesCreated());
        }

        public bool CanCreate837P(RegistrationStatusInfo status, out string error)
        {
            error = "";
            // A null status is treated as unregistered, so the trial count decides.
            if (status != null && status.Registered) return true;
            if (GetTrialFilesCreated() < TrialFileLimit) return true;
            error = string.Format("The free trial allows {0} 837P files. Register the software to create additional EDI files.", TrialFileLimit);
            return false;
        }

        public bool RecordTrial837PCreated(out int filesCreated, out int filesRemaining, out string error)
        {
            error = "";
            filesCreated = GetTrialFilesCreated();
            filesRemaining = Math.Max(0, TrialFileLimit - filesCreated);
            try
            {
                // GetStatus can write to the registry, for example when it expires a license, so
                // it sits inside the try. A registered user returns before the counter is
                // incremented.
                if (GetStatus().Registered) return true;
                if (filesCreated >= TrialFileLimit)
                {
                    error = string.Format("The free trial allows {0} 837P files.", TrialFileLimit);
                    return false;
                }

                filesCreated++;
                // The counter is written only after the limit check, so it never goes past
                // TrialFileLimit through this method.
                WriteInt(TrialCountValue, filesCreated);
                filesRemaining = Math.Max(0, TrialFileLimit - filesCreated);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public bool RemoveLicense(out string error)
        {
            error = "";
            try
            {
                string currentUserId = EnsureUserId();
                using (RegistryKey key = OpenKey(true))
                {
                    if (key != null)
                    {
                        key.SetValue("Passcode", "", RegistryValueKind.String);
                        // Passing false makes a missing value a no-op, and the extra catch keeps
                        // one failed delete from stopping the rest of the cleanup.
                        try { key.DeleteValue("Purchase Date", false); } catch { }
                        try { key.DeleteValue("Last Used Date", false); } catch { }
                    }
                }

                // The ID is replaced so a passcode issued for the old ID no longer validates.
                WriteLegacyCString("User String", NewUserIdDifferentFrom(currentUserId));
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public bool Register(string enteredPasscode, out string error)
        {
            error = "";
            string userId = EnsureUserId();
            string text = (enteredPasscode ?? "").Trim();
            // An entered passcode is nine characters of prefix followed by a two-digit suffix
            // between 0 and 24. For example, with ID "123456" the prefix must be "cms674729", and
            // "cms67472912" passes with suffix "12".
            if (text.Length != 11)
            {
                error = "The registration passcode must contain 11 characters.";
                return false;
            }

            string prefix = text.Substring(0, 9);
            string monthSuffix = text.Substring(9, 2);
            int month;
            if (!int.TryParse(monthSuffix, out month) || month < 0 || month > 24)
            {
                error = "The registration passcode is not valid.";
                return false;
            }

            string expectedPrefix = PasscodePrefix + Scramble(userId);
            if (!string.Equals(prefix, expectedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                error = "The registration passcode does not match this User ID.";
                return false;
            }

            // The stored passcode is built from a new ID written just before it. This keeps
            // IsValidStoredPasscode passing, while the entered passcode, which was tied to the old
            // ID, stops matching.
            string newUserId = NewUserIdDifferentFrom(userId);
            string newPasscode = PasscodePrefix + Scramble(newUserId) + monthSuffix;
            WriteLegacyCString("User String", newUserId);
            WriteString("Passcode", newPasscode);
            WriteLegacyCString("Purchase Date", EncodeDate(DateTime.Today));
            WriteLegacyCString("Last Used Date", EncodeDate(DateTime.Today));
            return true;
        }
    }
}
