/*
 * Pins the JSON conventions of the FromJson, ToJson and IsJsonValid extensions: property names
 * match regardless of case when reading, enums travel as their names, nulls are left out when
 * writing, and invalid text yields false with an error message.
 */
using ObvaTro.DUA.Common.Api;
using ObvaTro.DUA.Common.Api.Models;
using Xunit;

namespace Tests
{
    public class CommonApiJsonTests
    {
        [Fact]
        public void EnumsAreNamesAndPropertyNamesMatchCaseInsensitively()
        {
            var options = "{\"sourceemail\":\"a@b.c\",\"DUAPOWERSHELLAFTEREXECUTIONTYPE\":\"LoggedInUser\"}".FromJson<SwitchAppsOptions>();

            Assert.Equal("a@b.c", options.SourceEmail);
            Assert.Equal(PowershellExecutionType.LoggedInUser, options.DuaPowershellAfterExecutionType);
            // Writing uses the declared property name, not the casing that was read in.
            Assert.Contains("\"DuaPowershellAfterExecutionType\":\"LoggedInUser\"", options.ToJson());
        }

        [Fact]
        public void NullsAreLeftOutWhenWriting()
        {
            var json = new PreviousRun { Hostname = "pc" }.ToJson();

            Assert.Equal("{\"Hostname\":\"pc\"}", json);
        }

        [Fact]
        public void IsJsonValidReportsBadText()
        {
            Assert.True("{\"a\":1}".IsJsonValid(out var none));
            Assert.Null(none);
            Assert.False("{\"a\":".IsJsonValid(out var error));
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
