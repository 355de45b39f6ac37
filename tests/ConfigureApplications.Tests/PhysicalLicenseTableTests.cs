/*
 * Tests the table that stores physical licenses by key, its group lookups and subscriptions, and
 * the queue that runs license actions in the background. Group events arrive on another thread, so
 * the tests guard shared lists with a lock and poll for the expected counts. One test holds the
 * table's read lock on a thread of its own to show that subscribing to a new group waits until the
 * readers leave.
 */
using System.Collections.Generic;
using System.Threading;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandler;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenses;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class PhysicalLicenseTableTests
    {
        private static IPhysicalLicense License(string feature, string version)
        {
            var info = new PhysicalLicenseCreationInfo(feature, version, "", EnablesUiType.NoUserInterface, PhysicalLicenseOS.All, null);
            return new PhysicalLicenseBaseEx(null, info, version);
        }

        [Fact]
        public void LicensesAreFoundByFeatureBaseIdGroupAndStem()
        {
            var table = new PhysicalLicenseTable();
            foreach (IPhysicalLicense license in new[] { License("N9030B-B25", "2.000"), License("N9030B-B25", "1.000"),
                                                         License("N9030B-PLS", "1.000"), License("PLS-OPT", "1.000") })
                table.Add(license, false);

            // An any-version key returns the highest version held, here 2.000 of the two, while a
            // concrete version that is not held gives null.
            Assert.Equal("2.000", table[new PhysicalLicenseKey("N9030B-B25", "*")].Key.VersionText);
            Assert.Null(table[new PhysicalLicenseKey("N9030B-B25", "3.000")]);
            Assert.True(table.Contains("N9030B-B25", " "));
            // Feature lookup ignores case; BaseId N9030B matches the three licenses whose feature
            // starts with N9030B-, and StemId PLS matches only PLS-OPT, not N9030B-PLS.
            Assert.Equal(2, table.GetKeys("n9030b-b25", GroupByEnum.Feature).Length);
            Assert.Equal(3, table.GetKeys("N9030B", GroupByEnum.BaseId).Length);
            Assert.Equal(new PhysicalLicenseKey("PLS-OPT", "1.000"), Assert.Single(table.GetKeys("PLS", GroupByEnum.StemId)));
            // LicenseGroup with an empty name gives all four licenses, while All with a name gives
            // none.
            Assert.Equal(4, table.GetKeys("", GroupByEnum.LicenseGroup).Length);
            Assert.Equal(3, table.GetKeys("N9030", GroupByEnum.StartsWith).Length);
            Assert.Empty(table.GetKeys("N9030", GroupByEnum.All));
        }

        [Fact]
        public void AGroupTellsItsSubscribersOfLicensesJoiningAndLeaving()
        {
            var table = new PhysicalLicenseTable();
            var events = new List<string>();
            // The group name is given in lower case, yet the events report it in upper case.
            table.SubscribeToGroup("n9030b", GroupByEnum.BaseId, (group, key, license, type) => { lock (events) events.Add(group + " " + key + " " + type); });

            IPhysicalLicense option = table.Add(License("N9030B-B25", "1.000"), false);
            table.Add(License("PLS-OPT", "1.000"), false);
            // Only one event is expected, because PLS-OPT is not in the N9030B base group.
            RunningHandler.WaitFor(() => { lock (events) return events.Count == 1; });
            table.Remove(option);
            RunningHandler.WaitFor(() => { lock (events) return events.Count == 2; });

            Assert.Equal(new[] { "N9030B N9030B-B25:1.000 Added", "N9030B N9030B-B25:1.000 Removed" }, events);
        }

        [Fact]
        public void SubscribingToANewGroupWaitsForTheTablesReaders()
        {
            var table = new PhysicalLicenseTable();
            var reading = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            var reader = new Thread(() => table.StateLock.DoInReadLock(() => { reading.Set(); return release.WaitOne(); }));
            reader.Start();
            reading.WaitOne();

            var subscriber = new Thread(() => table.SubscribeToGroup("PLS", GroupByEnum.StemId, (group, key, license, type) => { }));
            subscriber.Start();
            // Not joining within 300 ms shows the subscriber is blocked while the reader holds the
            // lock.
            Assert.False(subscriber.Join(300));
            release.Set();
            Assert.True(subscriber.Join(5000));
            reader.Join();
        }

        [Fact]
        public void TheActionQueueRunsItsActionsInOrderUntilDisposed()
        {
            var queue = new QueuedLicenseActionManager();
            var ran = new List<PhysicalLicenseState>();
            var done = new ManualResetEvent(false);
            foreach (PhysicalLicenseState state in new[] { PhysicalLicenseState.Installed, PhysicalLicenseState.Expired, PhysicalLicenseState.Invalid })
                queue.Add(new LicenseInstallAction((prior, license) => { ran.Add(prior); if (ran.Count == 3) done.Set(); }, state, null));

            // The actions run on another thread, so the test waits for the third one before
            // checking.
            Assert.True(done.WaitOne(5000));
            queue.Dispose();
            // This action is added after Dispose and is expected never to run; the sleep gives it
            // time to show that it does not.
            queue.Add(new LicenseInstallAction((prior, license) => ran.Add(prior), PhysicalLicenseState.Unknown, null));
            Thread.Sleep(200);

            Assert.Equal(new[] { PhysicalLicenseState.Installed, PhysicalLicenseState.Expired, PhysicalLicenseState.Invalid }, ran.ToArray());
        }
    }
}
