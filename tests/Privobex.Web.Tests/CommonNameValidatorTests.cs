/*
 * Checks that each CommonNameValidator method applies its own naming rule and reports the result
 * through IsValid and Message. It refuses a leading space or 51 characters in a pipeline name, a
 * global:: prefix on a plan, a space in a script name or Docker repository, and a leading $ on a
 * variable, whose message says so.
 */
using Privobex.Web.HttpArgs;
using Xunit;

namespace Privobex.Web.Tests
{
    public sealed class CommonNameValidatorTests
    {
        [Fact]
        public void NamesFollowTheRuleOfWhatTheyName()
        {
            Assert.True(CommonNameValidator.Pipeline("Release Pipeline-2.x").IsValid);
            Assert.False(CommonNameValidator.Pipeline(" Leading").IsValid);
            Assert.False(CommonNameValidator.Pipeline(new string('a', 51)).IsValid);

            Assert.True(CommonNameValidator.Plan("Deploy-Web.v2").IsValid);
            Assert.False(CommonNameValidator.Plan("global::Deploy").IsValid);
            Assert.False(CommonNameValidator.Script("two words").IsValid);

            Assert.False(CommonNameValidator.Variable("$MyVar").IsValid);
            Assert.Contains("do not enter $", CommonNameValidator.Variable("$MyVar").Message);

            Assert.True(CommonNameValidator.DockerRepository("team/web_app").IsValid);
            Assert.False(CommonNameValidator.DockerRepository("web app").IsValid);
        }
    }
}
