using System.IO;
using Xunit;

namespace SwitchUserAccount.Tests
{
    public class SwitchTests
    {
        [Fact]
        public void SwitchesTheServiceToABuiltInAccount()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                machine.AddExactiveUser(StandInMachine.NormalAccount);
                machine.InstallService();

                var run = machine.Run("-newUser", "LocalSystem", "-force");

                Assert.Contains("Operation completed successfully.", run.Output);
                // LocalSystem is written to the service record as .\SYSTEM, just as NetworkService
                // becomes .\NETWORK SERVICE below.
                Assert.Equal(@".\SYSTEM", StandInMachine.Field(machine.ServiceFile, "ServiceAccountName"));
                Assert.Equal("Running", StandInMachine.Field(machine.ServiceFile, "Status"));
                // Without -deleteExactiveUser the old account is only disabled: AccountDisable is
                // added to its flags.
                Assert.Equal((StandInMachine.NormalAccount | StandInMachine.AccountDisable).ToString(),
                    StandInMachine.Field(machine.ExactiveUserFile, "UserFlags"));
                Assert.Equal(0, run.Code);
            }
        }

        [Fact]
        public void SwitchesTheServiceAndDeletesTheAccountItRanUnder()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                machine.AddExactiveUser(StandInMachine.NormalAccount);
                machine.InstallService();

                var run = machine.Run("-newUser", "NetworkService", "-deleteExactiveUser", "-force");

                Assert.Contains("Operation completed successfully.", run.Output);
                Assert.False(File.Exists(machine.ExactiveUserFile));
                Assert.Equal(@".\NETWORK SERVICE", StandInMachine.Field(machine.ServiceFile, "ServiceAccountName"));
                Assert.Equal("Running", StandInMachine.Field(machine.ServiceFile, "Status"));
                Assert.Equal(0, run.Code);
            }
        }

        [Fact]
        public void SwitchesTheServiceBackToTheSoftwaresAccount()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                // The service is installed only after this first run, so its account comes from
                // what that run recorded, as the next assert shows.
                Assert.Equal(0, machine.Run("-newUser", "LocalSystem", "-force").Code);
                machine.InstallService();
                Assert.Equal(@".\SYSTEM", StandInMachine.Field(machine.ServiceFile, "ServiceAccountName"));

                var run = machine.Run("-newUser", "ExactiveUser", "-force");

                Assert.Contains("Operation completed successfully.", run.Output);
                // Switching back to ExactiveUser removes ExactiveUserName from the registry values
                // instead of storing that name.
                Assert.DoesNotContain("ExactiveUserName", machine.ExactiveRegistryValues());
                Assert.Equal(@".\ExactiveUser", StandInMachine.Field(machine.ServiceFile, "ServiceAccountName"));
                Assert.Equal("Running", StandInMachine.Field(machine.ServiceFile, "Status"));
                Assert.Equal(0, run.Code);
            }
        }

        [Fact]
        public void RollsBackAFailedSwitchAndReportsWhatFailedInTheRollback()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                machine.AddExactiveUser(StandInMachine.NormalAccount);
                machine.InstallService();
                // Removing the Logs folder makes the switch fail, which starts the rollback.
                Directory.Delete(Path.Combine(machine.Windir, "Logs"));

                var run = machine.Run("-newUser", "LocalSystem", "-force");

                Assert.Contains("Rolling back...", run.Output);
                Assert.Contains("The Exactive installation is probably not in the state as it was", run.Output);
                // All three must be restored: the old account, the Running status and the flags
                // without AccountDisable.
                Assert.Equal(@".\ExactiveUser", StandInMachine.Field(machine.ServiceFile, "ServiceAccountName"));
                Assert.Equal("Running", StandInMachine.Field(machine.ServiceFile, "Status"));
                Assert.Equal(StandInMachine.NormalAccount.ToString(), StandInMachine.Field(machine.ExactiveUserFile, "UserFlags"));
                Assert.Equal(StandInMachine.ExitCode(1145 + 5000), run.Code);
            }
        }

        [Fact]
        public void RollbackKeepsThePasswordOfTheLocalAccountTheServiceRanUnder()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                // The service's account here is the local svcUser with its password, not
                // ExactiveUser.
                machine.RecordServiceAccount("svcUser", "Secret1");
                machine.InstallService();
                Directory.Delete(Path.Combine(machine.Windir, "Logs"));

                var run = machine.Run("-newUser", "LocalSystem", "-force");

                Assert.Contains("Rolling back...", run.Output);
                Assert.Equal(@".\svcUser", StandInMachine.Field(machine.ServiceFile, "ServiceAccountName"));
                // The verbatim string holds a line break between the name and type attributes. It
                // matches only if ExactiveRegistryValues breaks the element at that point, with
                // the same line ending as this source file.
                Assert.Contains(@"<value name=""ExactiveUserPassword""
type=""string"">Secret1</value>", machine.ExactiveRegistryValues());
            }
        }

        [Fact]
        public void AnsweringNoLeavesEverythingAsItWas()
        {
            using (StandInMachine machine = new StandInMachine())
            {
                machine.AddExactiveUser(StandInMachine.NormalAccount);
                machine.InstallService();
                // These snapshots of both records are compared after the run to prove that nothing
                // was written.
                string service = File.ReadAllText(machine.ServiceFile);
                string account = File.ReadAllText(machine.ExactiveUserFile);

                // No -force is given, so the program asks, and RunInTerminal answers n.
                var run = machine.RunInTerminal("n", "-newUser", "LocalSystem");

                Assert.Contains(@"Shall the Windows service account be switched from """" to ""LocalSystem""?  [Y]es or [n]o? n", run.Output);
                Assert.Equal(service, File.ReadAllText(machine.ServiceFile));
                Assert.Equal(account, File.ReadAllText(machine.ExactiveUserFile));
                Assert.Equal("", machine.ExactiveRegistryValues());
                Assert.Equal(111, run.Code);
            }
        }
    }
}
