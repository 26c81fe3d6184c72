// Stand-in for classic Teams' Teams.exe, which the agent finds under LocalAppData
// Microsoft\Teams\current by its version resource and starts once it has rewritten the Teams
// config (with --logout and --quit when Teams is running). Teams is a host program and is not
// rebuilt: this appends "Teams.exe <arguments>" to the file named by TEAMS_LOG (default
// /tmp/teams.log) and exits.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        File.AppendAllText(Environment.GetEnvironmentVariable("TEAMS_LOG") ?? "/tmp/teams.log", "Teams.exe " + string.Join(" ", args) + Environment.NewLine);
    }
}
