/*
 * Checks that code run under the write lock can take the read lock again, that DoInWriteLock
 * passes its two extra arguments to the delegate and returns its result, and that neither lock
 * stays held once the calls return.
 */
using Agilent.SA.LicenseHandlerInterfaces;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class LicenseReaderWriterLockTests
    {
        [Fact]
        public void WriterMayTakeTheReadLockAgainAndLocksAreReleasedAfterwards()
        {
            var stateLock = new LicenseReaderWriterLock("test");
            bool readHeldInside = false;

            int result = stateLock.DoInWriteLock((int a, int b) =>
            {
                readHeldInside = stateLock.DoInReadLock(s => stateLock.VerifyReadLockHeld(s), "nested read");
                return a + b;
            }, 1, 2);

            Assert.Equal(3, result);
            Assert.True(readHeldInside);
            Assert.False(stateLock.VerifyReadLockHeld("after"));
            Assert.False(stateLock.VerifyWriteLockHeld("after"));
            // Taking only the read lock must not count as holding the write lock.
            Assert.False(stateLock.DoInReadLock(() => stateLock.VerifyWriteLockHeld("reader")));
        }
    }
}
