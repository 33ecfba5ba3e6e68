/*
 * Drives SubscriptionManager.CheckAsync with an in-memory API, an in-memory store and a settable
 * clock, to pin down how each server answer, failure and date maps to a status string. Create
 * wires the three together and returns a setter for today. A test can then move the clock between
 * checks while the store keeps the state the previous check saved. Api counts its calls, so tests
 * can tell whether a check went to the server or was answered without it.
 */
using System;
using System.Threading.Tasks;
using NORSAVAN.Model.Exceptions;
using NORSAVAN.Model.Licensing;
using NORSAVAN.Model.Managers;
using Xunit;

namespace NORSAVAN.Tests
{
    public class SubscriptionManagerTests
    {
        private static readonly DateTime Day0 = new DateTime(2026, 3, 1);

        private sealed class Api : ISubscriptionApi
        {
            /// <summary>
            /// Replaced between checks. A Reply that throws simulates a server failure of that
            /// exception type.
            /// </summary>
            public Func<UserInfo> Reply;
            public int Calls;

            public Task<UserInfo> GetSubscriptionInfo(string email, string password, string computerId)
            {
                Calls++;
                return Task.FromResult(Reply());
            }
        }

        private sealed class Store : ISubscriptionStore
        {
            public SubscriptionState State;
            public SubscriptionState Read() => State;
            public void Save(SubscriptionState state) => State = state;
            public void Delete() => State = null;
        }

        /// <summary>
        /// A server answer dated serverDate, with one licence for program code P.
        /// </summary>
        private static UserInfo Licensed(DateTime serverDate, DateTime expiration, string type = "paid", bool trialUnavailable = false) => new UserInfo
        {
            ServerDate = serverDate,
            SubscriptionLicenses = new[] { new LicenseInfo { ProgramCode = "P", LicenseType = type, ExpirationDate = expiration, TrialUnavailable = trialUnavailable } }
        };

        private static (SubscriptionManager manager, Api api, Store store, Func<DateTime, DateTime> setToday) Create(Func<UserInfo> reply)
        {
            var today = Day0;
            var api = new Api { Reply = reply };
            var store = new Store();
            // The clock lambda captures the local today, which the returned setter assigns, so
            // later checks of this manager see the new date.
            var manager = new SubscriptionManager(api, store, () => "PC-1", () => today);
            return (manager, api, store, d => today = d);
        }

        [Fact]
        public async Task Evaluation_follows_expiration_and_online_age()
        {
            var (manager, api, store, setToday) = Create(() => Licensed(Day0, Day0.AddDays(100)));

            var first = await manager.CheckAsync("a@b.c", "pw", "P");
            Assert.Equal("success", first.Status);
            // Online on day 0, offline use is allowed through day 9.
            Assert.Equal(Day0.AddDays(9), first.OfflineThroughDate);
            Assert.Equal(Day0, store.State.LastOnlineDate);

            // A failing server the next days: offline use goes on until ten days have passed.
            api.Reply = () => throw new LicenseServerUnavailableException();
            // On day 9, still inside that window, an unavailable server still gives success,
            // marked offline, and day 9 is recorded as the last run.
            setToday(Day0.AddDays(9));
            var offline = await manager.CheckAsync("a@b.c", "pw", "P");
            Assert.Equal("success", offline.Status);
            Assert.True(offline.IsOffline);
            Assert.Equal(Day0.AddDays(9), store.State.LastRunDate);

            // Day 10 is past the window, so the same failure now gives online-required.
            setToday(Day0.AddDays(10));
            Assert.Equal("online-required", (await manager.CheckAsync("a@b.c", "pw", "P")).Status);

            // A clock going backwards past the last run is refused without a call.
            setToday(Day0.AddDays(5));
            int calls = api.Calls;
            Assert.Equal("date-error", (await manager.CheckAsync("a@b.c", "pw", "P")).Status);
            // Calls is unchanged, so the date check happens before the server is asked.
            Assert.Equal(calls, api.Calls);
        }

        /// <summary>
        /// Expiration is today plus daysLeft: 31 is success, 30 and 0 are expiring, and -1 is
        /// expired.
        /// </summary>
        [Theory]
        [InlineData(30, "expiring")]
        [InlineData(31, "success")]
        [InlineData(0, "expiring")]
        [InlineData(-1, "expired")]
        public async Task Days_left_decide_expiring_and_expired(int daysLeft, string status)
        {
            var (manager, _, _, _) = Create(() => Licensed(Day0, Day0.AddDays(daysLeft)));
            Assert.Equal(status, (await manager.CheckAsync("a@b.c", "pw", "P")).Status);
        }

        [Fact]
        public async Task Licence_types_and_trial_flag_decide_what_is_licensed()
        {
            // The trial-unavailable flag outranks a paid licence that is still valid. An unknown
            // licence type, or a program code with no licence, is not-licensed.
            var (trial, _, _, _) = Create(() => Licensed(Day0, Day0.AddDays(100), trialUnavailable: true));
            Assert.Equal("trial-unavailable", (await trial.CheckAsync("a@b.c", "pw", "P")).Status);

            var (unknown, _, _, _) = Create(() => Licensed(Day0, Day0.AddDays(100), type: "demo"));
            Assert.Equal("not-licensed", (await unknown.CheckAsync("a@b.c", "pw", "P")).Status);
            Assert.Equal("not-licensed", (await unknown.CheckAsync("a@b.c", "pw", "OTHER")).Status);
        }

        [Fact]
        public async Task A_failure_is_cached_for_the_day_and_a_refresh_calls_again()
        {
            var (manager, api, store, setToday) = Create(() => throw new AuthenticationException());
            store.State = new SubscriptionState { Email = "a@b.c", ComputerId = "pc-1", LastOnlineDate = Day0, LastRunDate = Day0, Licenses = Array.Empty<LicenseInfo>() };

            // An authentication failure deletes the saved state.
            Assert.Equal("authentication-error", (await manager.CheckAsync("a@b.c", "pw", "P")).Status);
            Assert.Null(store.State);
            // The same email with spaces around it is answered from the cached failure; the API
            // was called only once.
            Assert.Equal("authentication-error", (await manager.CheckAsync(" a@b.c ", "pw", "P")).Status);
            Assert.Equal(1, api.Calls);

            api.Reply = () => Licensed(Day0, Day0.AddDays(100));
            // refresh: true bypasses the cached failure and calls the server again.
            Assert.Equal("success", (await manager.CheckAsync("a@b.c", "pw", "P", refresh: true)).Status);
            Assert.Equal(2, api.Calls);

            setToday(Day0.AddDays(1));
            api.Reply = () => throw new LicenseServerResponseException();
            // Unlike the unavailable-server failure, which allowed offline use above, a
            // LicenseServerResponseException gives server-error, even though an online check
            // succeeded the day before.
            Assert.Equal("server-error", (await manager.CheckAsync("a@b.c", "pw", "P")).Status);
        }

        [Fact]
        public async Task Server_answers_that_block_the_computer_or_lack_a_date_are_refused()
        {
            // A blocked computer and an exceeded computer limit each map to their own status. An
            // answer with no server date is refused, and a server date one day ahead of today
            // gives date-error.
            var (blocked, _, _, _) = Create(() => new UserInfo { HasComputerBlockedError = true, ServerDate = Day0 });
            Assert.Equal("computer-blocked", (await blocked.CheckAsync("a@b.c", "pw", "P")).Status);

            var (limit, _, _, _) = Create(() => new UserInfo { HasLimetExceededError = true, ServerDate = Day0 });
            Assert.Equal("computer-limit", (await limit.CheckAsync("a@b.c", "pw", "P")).Status);

            var (noDate, _, _, _) = Create(() => new UserInfo());
            Assert.Equal("server-date-unavailable", (await noDate.CheckAsync("a@b.c", "pw", "P")).Status);

            var (ahead, _, _, _) = Create(() => Licensed(Day0.AddDays(1), Day0.AddDays(100)));
            Assert.Equal("date-error", (await ahead.CheckAsync("a@b.c", "pw", "P")).Status);
        }

        [Fact]
        public async Task Arguments_and_storage_errors_give_their_status()
        {
            var (manager, _, _, _) = Create(() => Licensed(Day0, Day0.AddDays(100)));
            // A blank program code is invalid-arguments, while an empty email is
            // authentication-required.
            Assert.Equal("invalid-arguments", (await manager.CheckAsync("a@b.c", "pw", " ")).Status);
            Assert.Equal("authentication-required", (await manager.CheckAsync("", "pw", "P")).Status);

            // A store that throws IOException on read and save yields storage-error.
            var failing = new SubscriptionManager(new Api { Reply = () => Licensed(Day0, Day0.AddDays(100)) }, new FailingStore(), () => "PC", () => Day0);
            Assert.Equal("storage-error", (await failing.CheckAsync("a@b.c", "pw", "P")).Status);

            var noComputer = new SubscriptionManager(new Api(), new Store(), () => null, () => Day0);
            // A null computer id gives computer-id-unavailable.
            Assert.Equal("computer-id-unavailable", (await noComputer.CheckAsync("a@b.c", "pw", "P")).Status);
        }

        /// <summary>
        /// Every member except Delete throws IOException.
        /// </summary>
        private sealed class FailingStore : ISubscriptionStore
        {
            public SubscriptionState Read() => throw new System.IO.IOException();
            public void Save(SubscriptionState state) => throw new System.IO.IOException();
            public void Delete() { }
        }
    }
}
