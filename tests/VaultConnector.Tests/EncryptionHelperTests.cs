/*
 * Checks that EncryptionHelper.Encrypt changes its input and that Decrypt with the same key
 * restores it, and that a key of the wrong length is refused.
 */
using Xunit;

namespace VaultConnector.Tests
{
    public class EncryptionHelperTests
    {
        [Fact]
        public void EncryptedTextDecryptsBackWithTheSameKey()
        {
            var encrypted = EncryptionHelper.Encrypt("{\"db\":{\"pass\":\"s3cret\"}}", "abc123");

            Assert.NotEqual("{\"db\":{\"pass\":\"s3cret\"}}", encrypted);
            Assert.Equal("{\"db\":{\"pass\":\"s3cret\"}}", EncryptionHelper.Decrypt(encrypted, "abc123"));
        }

        [Fact]
        public void KeyThatIsNotSixCharactersThrows()
        {
            // abc1234 has seven characters, while the six-character abc123 above is accepted.
            Assert.Throws<ArgumentException>(() => EncryptionHelper.Encrypt("text", "abc1234"));
        }
    }
}
