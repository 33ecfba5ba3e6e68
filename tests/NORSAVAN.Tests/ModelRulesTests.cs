/*
 * Pins down two licensing rules: how MsiVersion parses version text, and when
 * SubscriptionReminders shows an expiry reminder. The reminder tests use a fixed today and a
 * temporary history folder. They create a new instance for each call, so only the saved history
 * links one call to the next.
 */
using System;
using System.IO;
using NORSAVAN.Model.Licensing;
using NORSAVAN.Model.Managers;
using Xunit;

namespace NORSAVAN.Tests
{
    public class ModelRulesTests
    {
        /// <summary>
        /// Two parts gain a zero third part, and a zero fourth part is dropped. A nonzero fourth
        /// part, a first part over 255, a third part over 65535, non-numeric text and null all
        /// fail.
        /// </summary>
        [Theory]
        [InlineData("1.2.3", "1.2.3")]
        [InlineData("1.2", "1.2.0")]
        [InlineData("1.2.3.0", "1.2.3")]
        [InlineData("1.2.3.4", null)]
        [InlineData("256.0.0", null)]
        [InlineData("1.2.65536", null)]
        [InlineData("x", null)]
        [InlineData(null, null)]
        public void MsiVersion_keeps_three_parts_within_installer_ranges(string text, string expected)
        {
            bool parsed = MsiVersion.TryParse(text, out var version);
            Assert.Equal(expected != null, parsed);
            if (parsed) Assert.Equal(Version.Parse(expected), version);
        }

        [Theory]
        [InlineData(10, true, true)]
        [InlineData(11, true, false)]
        [InlineData(19, false, true)]
        [InlineData(20, false, false)]
        [InlineData(-1, false, false)]
        public void Reminder_periods_differ_for_startup(int daysLeft, bool startup, bool expected)
        {
            var today = new DateTime(2026, 5, 1);
            // At startup the period takes 10 days left but not 11; otherwise it takes 19 but not
            // 20. A date already passed (-1) is out, and so is an expired status in both modes.
            var result = new LicenseCheckResult { Status = "expiring", ExpirationDate = today.AddDays(daysLeft) };
            Assert.Equal(expected, SubscriptionReminders.InPeriod(result, today, startup));
            Assert.False(SubscriptionReminders.InPeriod(new LicenseCheckResult { Status = "expired", ExpirationDate = today }, today, startup));
        }

        [Fact]
        public void Reminder_shows_once_a_day_and_every_five_days_before_the_last_ten()
        {
            var directory = Path.Combine(Path.GetTempPath(), "norsavan-reminders-" + Guid.NewGuid().ToString("N"));
            var today = new DateTime(2026, 5, 1);
            var result = new LicenseCheckResult { Status = "expiring", ExpirationDate = today.AddDays(19) };
            int shown = 0;
            // Counts each showing and calls confirm every time.
            Action<Action> display = confirm => { shown++; confirm(); };
            try
            {
                new SubscriptionReminders(directory, () => today).ShowIfDue("user@x", result, false, display);
                Assert.Equal(1, shown);
                // A new instance reads the history file: not again the same day, nor within five days.
                new SubscriptionReminders(directory, () => today).ShowIfDue(" USER@X ", result, false, display);
                new SubscriptionReminders(directory, () => today.AddDays(4)).ShowIfDue("user@x", result, false, display);
                Assert.Equal(1, shown);
                // Day 5 is five days after the first showing, so the second one appears.
                new SubscriptionReminders(directory, () => today.AddDays(5)).ShowIfDue("user@x", result, false, display);
                Assert.Equal(2, shown);
                // Within ten days of expiration it shows daily.
                new SubscriptionReminders(directory, () => today.AddDays(10)).ShowIfDue("user@x", result, false, display);
                new SubscriptionReminders(directory, () => today.AddDays(11)).ShowIfDue("user@x", result, false, display);
                // With 19 days left, day 10 leaves 9 and day 11 leaves 8. Both fall within the
                // last ten days, so each shows, for four showings in all.
                Assert.Equal(4, shown);
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
