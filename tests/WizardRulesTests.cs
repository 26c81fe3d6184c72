using System;
using System.Reflection;
using ObvaTro.DUA.Common.Api.Models;
using OutlookAgent;
using OutlookAgentLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The wizard's own rules, called on a wizard made as the program makes it (tests/run.sh runs
    /// the tests under Xvfb); its members are private, so they are reached by reflection.
    /// </summary>
    public class WizardRulesTests
    {
        private readonly AgentWizardForm wizard = new AgentWizardForm(new string[0]);

        private object Field(string name) => typeof(AgentWizardForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(wizard);

        private object Call(string name, params object[] args) => typeof(AgentWizardForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(wizard, args);

        [Fact]
        public void StatusStringsGoToTheBackendAndComeBack()
        {
            var describe = (Func<OutlookState, string>)Field("GetEnumDescription");
            var parse = (Func<string, OutlookState>)Field("DeserializeEnum");

            Assert.Equal("Completed", describe(OutlookState.Success));
            Assert.Equal("", describe(OutlookState.NotStarted));
            foreach (var state in new[] { OutlookState.Success, OutlookState.Skipped, OutlookState.NotInstalled, OutlookState.Error, OutlookState.NotStarted })
                Assert.Equal(state, parse(describe(state)));
            Assert.Equal(OutlookState.NotStarted, parse("Pending"));
        }

        [Fact]
        public void LatestRunOfThisMachineDecidesWhatRunsAgain()
        {
            var options = new SwitchAppsOptionsWithPreviousRunsProxy
            {
                PreviousRuns = new[]
                {
                    new PreviousRun { Hostname = Environment.MachineName, RunDateUtc = "2026-01-02T00:00:00Z", OutlookStatus = "Completed" },
                    new PreviousRun { Hostname = Environment.MachineName, RunDateUtc = "2026-01-01T00:00:00Z", OutlookStatus = "Failed" },
                    new PreviousRun { Hostname = "other", RunDateUtc = "2026-01-03T00:00:00Z", OutlookStatus = "Failed" }
                }
            };

            var previousRun = (PreviousRun)Call("GetPreviousRun", options);
            Assert.Equal("2026-01-02T00:00:00Z", previousRun.RunDateUtc);

            Assert.Equal((OutlookState.Success, false), Call("ConsiderPreviousResult", true, OutlookState.NotStarted, "Completed", false));
            Assert.Equal((OutlookState.NotStarted, true), Call("ConsiderPreviousResult", true, OutlookState.NotStarted, "Completed", true));
            Assert.Equal((OutlookState.NotStarted, true), Call("ConsiderPreviousResult", true, OutlookState.NotStarted, "Failed", false));
            Assert.Equal((OutlookState.Error, false), Call("ConsiderPreviousResult", false, OutlookState.NotStarted, "Failed", false));
        }

        [Fact]
        public void HelperCommandLineMakesTheProfileStage()
        {
            var profile = "wizard" + Environment.TickCount;
            var args = (ProgramArguments)Field("m_ProgramArgs");
            args.Identity = "id";
            args.Address = args.UserName = args.PreviousUserName = profile + "@target.example";
            args.LogFilePath = "wizard-helper.log";
            args.AadAuthority = "https://login.microsoftonline.com/tenant";
            args.ExchangeEndpoint = "https://mail.target.example/EWS/Exchange.asmx";
            wizard.ProfileName = profile;
            typeof(AgentWizardForm).GetField("m_ConfigStage", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(wizard, ConfigurationStages.OutlookProfile);

            Call("StartBitAgentWithArgs", true, ConfigurationStages.ParseArgs);
            Call("WaitForBitAgentToExit");

            Assert.Equal(0, wizard.ProfileProcessExitCode);
            Assert.True(new OutlookRegistry().CheckProfileEmailAddress(profile, profile + "@target.example"));
        }
    }
}
