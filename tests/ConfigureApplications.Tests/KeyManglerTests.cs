/*
 * Checks that KeyMangler and KeyDemangler undo each other, that DemangleKey tolerates a damaged
 * piece, and that the authentication service rejects any reply checked against a validator it does
 * not have.
 */
using System;
using Xsa.SystemConfig;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class KeyManglerTests
    {
        [Fact]
        public void MangledKeyComesBackWholeThroughDemangleKey()
        {
            // A seeded Random gives the same 64 bytes on every run, twice the 32-byte length used
            // for the key sets.
            byte[] key = new byte[64];
            new Random(7).NextBytes(key);

            Assert.Equal(key, KeyDemangler.DemangleKey(KeyMangler.MangleKey(key)));
        }

        [Fact]
        public void MaskingTwiceWithTheSameMaskRestoresThePieces()
        {
            int[] ints = { 5, 3, 1092387456, -1 };
            byte[] bytes = { 0, 1, 0xFE, 0xFF, 0x80 };
            int mask = unchecked((int)0xF00DBEEF);

            // One pass with the mask changes the integers and a second pass with the same mask
            // restores them, for ints and bytes alike, including -1, 0xFF and 0x80.
            Assert.NotEqual(ints, KeyMangler.MangleIntegers(ints, mask));
            Assert.Equal(ints, KeyMangler.MangleIntegers(KeyMangler.MangleIntegers(ints, mask), mask));
            Assert.Equal(bytes, KeyMangler.MangleBytes(KeyMangler.MangleBytes(bytes, mask), mask));
        }

        [Fact]
        public void DemangleKeyGivesAPartialKeyInsteadOfThrowingOnBadPieces()
        {
            var pieces = KeyMangler.MangleKey(new byte[] { 1, 2, 3, 4, 5, 6 });
            // Piece 3 is the forward byte piece in MangleKey's order; shrinking it to one byte
            // still yields a key of the full 6-byte length.
            pieces[3] = new byte[1];

            Assert.Equal(6, KeyDemangler.DemangleKey(pieces).Length);
        }

        [Fact]
        public void NoAuthorizationReplyPassesForAMissingValidator()
        {
            AuthenticationService service = AuthenticationService.Instance;
            uint challenge = service.GenerateChallengeCode("ConfigureApplications");

            // The challenge is never expected to be zero.
            Assert.NotEqual(0u, challenge);
            Assert.False(service.ValidateAuthorizationCode("ConfigureApplications", 0u, "NoSuchValidator"));
            // A reply that is not a number is rejected as well, through the string overload.
            Assert.False(service.ValidateAuthorizationCode("ConfigureApplications", "not a number", "NoSuchValidator"));
        }
    }
}
