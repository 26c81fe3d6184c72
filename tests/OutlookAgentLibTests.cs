using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using ObvaTro.DUA.AccessToken;
using OutlookAgentLib;
using OutlookAgentLib.PSHelpers;
using Redemption;
using RedemptionCommon;
using Xunit;

namespace Tests
{
    public class OutlookAgentLibTests
    {
        [Fact]
        public void HelperResultsMapToExitCodesAndBack()
        {
            Assert.Equal(0, AgentLibUtils.ProfileResultsToExitCode(ProfileResults.Success));
            Assert.Equal(1, AgentLibUtils.ProfileResultsToExitCode(ProfileResults.Fail));
            Assert.Equal(10, AgentLibUtils.ProfileResultsToExitCode(ProfileResults.PostOutlookLaunchProcessingRequired));
            Assert.Equal(5, AgentLibUtils.ProfileResultsToExitCode(ProfileResults.InvalidProgramArgs));

            Assert.True(AgentLibUtils.IsExitCodeSuccess(ExitCodes.PostOutlookLaunchProcessingRequired));
            Assert.False(AgentLibUtils.IsExitCodeSuccess(ExitCodes.LogOnError));
            Assert.Equal(OperationOutcome.Success, AgentLibUtils.ConvertToOperationResult(10).Result);
            Assert.Equal("Fail", AgentLibUtils.ConvertToOperationResult(1).ErrorMessage);
            Assert.Equal("Fail", AgentLibUtils.ConvertToOperationResult(ProfileResults.Fail).ErrorMessage);
        }

        [Fact]
        public void IpcRequestRunsInTheServiceAndItsResultCrossesThePipeProtocol()
        {
            var sid = "S-1-5-21-7-" + Environment.TickCount;
            var request = JsonConvert.DeserializeObject<IpcOperationRequest>(JsonConvert.SerializeObject(new IpcOperationRequest { Operation = "SetDisableCustomRootValue", Args = new[] { "tenant-1", sid } }));

            var result = JsonConvert.DeserializeObject<OperationResult>(JsonConvert.SerializeObject(IpcWrapper.ProcessRequest(request)));

            Assert.Equal(OperationOutcome.Success, result.Result);
            using (var key = Registry.Users.OpenSubKey(sid + "\\" + ODBRegistry.OneDriveDisableCustomRoot))
                Assert.Equal(1, key.GetValue("tenant-1"));
            IpcWrapper.ProcessRequest(new IpcOperationRequest { Operation = "DeleteDisableCustomRootValue", Args = new[] { "tenant-1", sid } });
            using (var key = Registry.Users.OpenSubKey(sid + "\\" + ODBRegistry.OneDriveDisableCustomRoot))
                Assert.Null(key.GetValue("tenant-1"));
        }

        [Fact]
        public void InstalledAccessTokenIsReadBackAndAMissingOneGivesAnEmptyToken()
        {
            var registry = new DuaAppRegistry();
            registry.DeleteValue("AccessToken");
            Assert.Null(registry.ReadSecuredAccessToken().OrganizationId);

            registry.SetStringValue("AccessTokenPassphrase", "installer secret");
            registry.SetStringValue("AccessToken", new AccessTokenHandler().GenerateToken("installer secret", "org-9", "http://127.0.0.1:5080"));
            var token = registry.ReadSecuredAccessToken();

            Assert.Equal("org-9", token.OrganizationId);
            Assert.Equal("http://127.0.0.1:5080", token.DuaEndpoint);
        }

        [Fact]
        public void RegistryExtensionsReadAndWriteTextByKind()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\DUATests\Extensions"))
            {
                key.UpdateKeyTextType("bin", "sig text");
                Assert.Equal(RegistryValueKind.Binary, key.GetValueKind("bin"));
                Assert.Equal("sig text", key.GetKeyText("bin"));

                key.UpdateKeyTextType("str", "  padded ", RegistryValueKind.String);
                Assert.Equal(RegistryValueKind.String, key.GetValueKind("str"));
                Assert.Equal("padded", key.GetKeyText("str", true));
                Assert.Equal("  padded ", key.GetKeyText("str", false));

                key.SetValue("count", 3, RegistryValueKind.DWord);
                Assert.Equal(3, key.GetKeyDword("count"));
                key.DeleteValueAndName("count");
                key.DeleteValueAndName("count");
                Assert.Equal(0, key.GetKeyDword("count"));
                Assert.Equal(string.Empty, key.GetKeyText("count"));
            }
        }

        [Fact]
        public void RenamingTheAccountOfAMissingProfileOrMovingPstsToItFails()
        {
            Assert.Equal(ProfileResults.Fail, new RedCommon().SetProfileAccountName("no such profile", "x"));

            var source = "pstsource" + Environment.TickCount;
            var address = source + "@source.example";
            Assert.Equal(ProfileResults.Success, new RedCommon().DoProfileGeneration(new ProgramArguments { ProfileName = source, Address = address, UserName = address, Identity = "id" }));
            var session = RedemptionLoader.new_RDOSession();
            session.Logon(source, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            session.Stores.AddPSTStore("/tmp/Source.pst", rdoStoreType.olStoreDefault, "Source");
            session.Logoff();

            var pa = new ProgramArguments { ProfileName = "no such profile", PreviousAddress = address, SourceProfileName = source };
            Assert.Equal(ProfileResults.Fail, new RedCommon().TransferPSTsFromOldProfile(pa));
        }

        [Fact]
        public void ScriptOutputAndErrorsComeBackFromPowerShell()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dua-scripts-" + Guid.NewGuid())).FullName;
            var ok = Path.Combine(dir, "ok.ps1");
            File.WriteAllText(ok, "param($SourceEmail, $SourceUserPrincipalName, $TargetEmail, $TargetUserPrincipalName)\n$o = New-Object OutlookAgentLib.PSHelpers.PSOutput\n$o.SetProperty('Target', $TargetEmail)\n$o");
            var failing = Path.Combine(dir, "failing.ps1");
            File.WriteAllText(failing, "Write-Error 'no mailbox'\n'done'");

            var output = new ScriptRoutines().RunPowerShellScriptPSDirect(ok, TimeSpan.FromMinutes(2), new ProgramArguments { Address = "new@target.example" });
            Assert.Equal(0, output.ResultCode);
            Assert.Equal("new@target.example", output.Properties["Target"]);

            var failed = new ScriptRoutines().RunPowerShellScriptPSDirect(failing, TimeSpan.FromMinutes(2));
            Assert.Equal(4, failed.ResultCode);
            Assert.Contains("Error: no mailbox", failed.Log);
            Assert.Contains("Message: done", failed.Log);

            var throwing = Path.Combine(dir, "throwing.ps1");
            File.WriteAllText(throwing, "throw 'no mailbox'");
            Assert.Equal(2, new ScriptRoutines().RunPowerShellScriptPSDirect(throwing, TimeSpan.FromMinutes(2)).ResultCode);
        }
    }
}
