/*
 * Cover runs that change nothing: two that only report the state of the account and the service
 * and end with code 3, and one that is refused for lack of administrator rights and ends with code
 * 4.
 */
using Xunit;

namespace SwitchUserAccount.Tests
{
    public class StatusTests
    {
        [Fact]
        public void ReportsAccountAndServiceAndEndsWithNothingToDo()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                // The account is already disabled and the service runs under it. Only -force is
                // given, with no -newUser or -deleteExactiveUser, so the run just reports.
                machine.AddExactiveUser(StandInMachine.NormalAccount | StandInMachine.AccountDisable);
                machine.AddService(@".\ExactiveUser", "Running");

                var run = machine.Run("-force");

                Assert.Contains(@"The user account ""ExactiveUser"" exists on the current computer. However, the account is disabled.", run.Output);
                Assert.Contains(@"(""Exactive Service"") is installed.", run.Output);
                Assert.Contains("The service is installed in " + machine.Windir + "/Exactive/bin.", run.Output);
                Assert.Contains(@"The service is running under the account ""ExactiveUser"".", run.Output);
                Assert.Contains("No action is demanded", run.Output);
                Assert.Equal(3, run.Code);
            }
        }

        [Fact]
        public void DeletingAnAccountThatDoesNotExistIsNothingToDo()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                // On an empty machine, asking to delete the absent account counts as nothing to
                // do, not as a failure.
                var run = machine.Run("-deleteExactiveUser");

                Assert.Contains(@"The user account ""ExactiveUser"" does not exist on the current computer.", run.Output);
                Assert.Contains("No Windows service of the Exactive Series software product is installed.", run.Output);
                Assert.Equal(3, run.Code);
            }
        }

        [Fact]
        public void AsksToBeRunAsAdministrator()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                var run = machine.RunAsUser("-newUser", "LocalSystem", "-force");

                Assert.Contains("Please, run this program as administrator.", run.Output);
                Assert.Equal(4, run.Code);
            }
        }
    }
}
