/*
 * Runs the OutlookAgent32 and OutlookAgent64 helpers under mono as child processes and checks
 * their exit codes, the processingResult line they print, and the Outlook profile state they leave
 * behind. Profile names end in a per-run suffix so that a run does not collide with profiles left
 * by earlier runs. The fix and store-moving stages are tested by first running the
 * profile-generation stage, because they work on a profile that already exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using OutlookAgentLib;
using Redemption;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the helpers as the wizard does: "mono OutlookAgentNN.exe ... -wu (int)stage".
    /// </summary>
    public class HelperProgramTests
    {
        /// <summary>
        /// TickCount at class load differs between runs, so profile names built from it are new
        /// each time; all tests in one run share it, which is why each test uses its own prefix.
        /// </summary>
        private static readonly string Suffix = Environment.TickCount.ToString();

        /// <summary>
        /// Standard output is read to the end before WaitForExit, so a helper that fills the pipe
        /// cannot block while the test waits for it to exit.
        /// </summary>
        private static (int exitCode, string output) RunHelper(string exe, string arguments)
        {
            var info = new ProcessStartInfo("mono", exe + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// The stage is passed as its integer value after -wu, and every helper writes its log to
        /// the same file in the temp directory.
        /// </summary>
        private static string ProfileArgs(string profile, string address, ConfigurationStages stage) =>
            $"-o {profile} -a {address} -u {address} -i id -l {Path.GetTempPath()}helper.log -wu {(int)stage}";

        [Fact]
        public void InvalidCommandLineIsRefused()
        {
            // Only the stage is given, with no profile or address, so the helper must refuse the
            // command line.
            var (exitCode, output) = RunHelper("OutlookAgent64.exe", "-wu 1");

            Assert.Equal((int)ProfileResults.InvalidProgramArgs, exitCode);
            Assert.Contains("processingResult:InvalidProgramArgs", output);
        }

        [Fact]
        public void OutlookStageGeneratesTheProfile()
        {
            var (exitCode, output) = RunHelper("OutlookAgent32.exe", ProfileArgs("gen" + Suffix, "gen@target.example", ConfigurationStages.OutlookProfile));

            Assert.Equal(0, exitCode);
            Assert.Contains("processingResult:Success", output);
            Assert.True(new OutlookRegistry().CheckProfileEmailAddress("gen" + Suffix, "gen@target.example"));
        }

        [Fact]
        public void FixProfileStageRenamesTheAccount()
        {
            RunHelper("OutlookAgent64.exe", ProfileArgs("fix" + Suffix, "fix@target.example", ConfigurationStages.OutlookProfile));

            var (exitCode, output) = RunHelper("OutlookAgent64.exe", ProfileArgs("fix" + Suffix, "fix@target.example", ConfigurationStages.FixProfile));

            Assert.Equal(0, exitCode);
            Assert.Contains("processingResult:Success", output);
            Assert.Contains("fix" + Suffix, new OutlookRegistry().FindProfileName("fix@target.example"));
        }

        [Fact]
        public void PstTransferStageMovesTheOldProfilesStores()
        {
            RunHelper("OutlookAgent32.exe", ProfileArgs("pstold" + Suffix, "pst@source.example", ConfigurationStages.OutlookProfile));
            RunHelper("OutlookAgent32.exe", ProfileArgs("pstnew" + Suffix, "pst@target.example", ConfigurationStages.OutlookProfile));
            // A PST store is attached to the old profile directly through Redemption, which gives
            // the post-processing stage a store to move.
            var session = RedemptionLoader.new_RDOSession();
            session.Logon("pstold" + Suffix, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            session.Stores.AddPSTStore("/tmp/Old.pst", rdoStoreType.olStoreDefault, "Old");
            session.Logoff();

            // -pa and -sourceprofilename name the old profile's address and profile, which the
            // post-processing stage takes the stores from.
            var (exitCode, _) = RunHelper("OutlookAgent32.exe", ProfileArgs("pstnew" + Suffix, "pst@target.example", ConfigurationStages.OutlookPostProcessing) + $" -pa pst@source.example -sourceprofilename pstold{Suffix}");

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "/tmp/Old.pst" }, new OutlookRegistry().FindProfilePSTPaths("pstnew" + Suffix).ToArray());
        }
    }
}
