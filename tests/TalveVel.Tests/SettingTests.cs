using norveRio;
using Xunit;

namespace TalveVel.Tests
{
    public class SettingTests
    {
        [Fact]
        public void SettingsFileHoldsNoPlainPassword()
        {
            var json = wJson.serializeJsonToString(new Setting { id = "admin", pw = "secret" }, false);
            Assert.Contains("\"admin\"", json);
            // Serialization must never write the plain pw value.
            Assert.DoesNotContain("secret", json);
        }
    }
}
