/*
 * Check that malformed command lines print the usage text and end with the code that
 * StandInMachine.ExitCode gives for 10000, and that a user name with a domain part is refused with
 * code 5.
 */
using Xunit;

namespace SwitchUserAccount.Tests
{
    public class CommandLineTests
    {
        [Theory]
        [InlineData()]
        [InlineData("-unknown")]
        [InlineData("-newUser", "bob")]
        public void InvalidCommandLineShowsUsage(params string[] args)
        {
            using (StandInMachine machine = new StandInMachine())
            {
                var run = machine.Run(args);

                Assert.StartsWith("Usage: SwitchUserAccount [-newUser", run.Output);
                Assert.Equal(StandInMachine.ExitCode(10000), run.Code);
            }
        }

        [Fact]
        public void NameWithDomainPartIsRefused()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                var run = machine.Run("-newUser", @"PC\bob");

                Assert.Contains("Please, do not provide a user name with a domain part.", run.Output);
                Assert.Contains(@"Remove ""PC\"" from ""PC\bob""", run.Output);
                Assert.Equal(5, run.Code);
            }
        }
    }
}
