/*
 * Run SwitchUserAccount against a fresh StandInMachine in each test and judge each run by three
 * things: the message it prints, the account and registry files it leaves, and its exit code. The
 * cases turn on whether the Exactive service exists and which account it runs under.
 */
using System.IO;
using Xunit;

namespace SwitchUserAccount.Tests
{
    public class AccountTests
    {
        [Fact]
        public void DeletesTheAccountWhenNoServiceIsInstalled()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                // Only NormalAccount is set, so the account starts enabled.
                machine.AddExactiveUser(StandInMachine.NormalAccount);

                var run = machine.Run("-deleteExactiveUser", "-force");

                Assert.Contains(@"User ""ExactiveUser"" deleted successfully.", run.Output);
                Assert.False(File.Exists(machine.ExactiveUserFile));
                Assert.Equal(0, run.Code);
            }
        }

        [Fact]
        public void RefusesToDeleteTheAccountThatTheServiceRunsUnder()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                machine.AddExactiveUser(StandInMachine.NormalAccount);
                // The service runs under the very account the run is asked to delete, which is
                // what blocks the deletion.
                machine.AddService(@".\ExactiveUser", "Running");

                var run = machine.Run("-deleteExactiveUser", "-force");

                Assert.Contains(@"Cannot delete the account ""ExactiveUser"" because it is used for running the Windows service.", run.Output);
                Assert.True(File.Exists(machine.ExactiveUserFile));
                Assert.Equal(7, run.Code);
            }
        }

        [Fact]
        public void RecordsTheAccountForTheNextInstallation()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                machine.AddExactiveUser(StandInMachine.NormalAccount);

                // No service is installed, so the new account is only recorded in the registry
                // values, as the asserts below check.
                var run = machine.Run("-newUser", "LocalService", "-force");

                Assert.Contains(@"The user account ""ExactiveUser"" has been disabled.", run.Output);
                Assert.Contains(@"<value name=""ExactiveUserName""", machine.ExactiveRegistryValues());
                Assert.Contains(">LOCAL SERVICE</value>", machine.ExactiveRegistryValues());
                // The expected flags are the starting flags with AccountDisable added, so the
                // account is disabled and its file is kept.
                Assert.Equal((StandInMachine.NormalAccount | StandInMachine.AccountDisable).ToString(),
                    StandInMachine.Field(machine.ExactiveUserFile, "UserFlags"));
                // Step8 ends the run with its own code once the registry holds the new account.
                Assert.Equal(8, run.Code);
            }
        }

        [Fact]
        public void RefusesAFreeAccountThatDoesNotExist()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                // No ExactiveUser or service is added, and bob is never created on the machine.
                var run = machine.Run("-newUser", "bob", "secret", "-force");

                Assert.Contains(@"The account ""bob"" cannot be used because it does not exist.", run.Output);
                Assert.Equal(5, run.Code);
            }
        }
    }
}
