using System;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.Licensing;
using Xunit;

namespace MSIGenerator.Tests.Program
{
    /// <summary>
    /// The licence key entered in the about box (job 17) is kept only if KeyValidator accepts it.
    /// </summary>
    public class KeyValidatorTests
    {
        [Fact]
        public void KeyThatDoesNotDecrypt_IsRejected()
        {
            var key = Convert.ToBase64String(new byte[16]);

            Assert.Equal(string.Empty, KeyValidator.DESDecrypt(key));
            Assert.False(KeyValidator.IsValid(key));
            Assert.False(KeyValidator.IsValid("not a key"));
            Assert.False(CurrentConfiguration.HasUnlimitedLicense);
        }
    }
}
