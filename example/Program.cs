/*
 * Dispatches the subcommand named by the first argument to one PSUtils call and writes its result
 * to standard output. An unknown or missing subcommand gets a usage line on standard error and
 * exit code 1. Every handled subcommand returns 0, whatever its result. The journal is set before
 * the switch so calls that journal have somewhere to write. Later arguments go through a helper
 * that yields null when absent, and the two shared string locals receive the ref outputs.
 */
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.Schedule;
using ScoutUtil.Utils.TelemetryService;
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading;

namespace ScoutUtil.Example
{
    /// <summary>
    /// Runs one PSUtils job per subcommand and prints its result; see README.md for the commands.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Appends to journal.log in the current working directory, not beside the executable.
            UploadContext.journal = new Journal("journal.log");
            // Missing arguments become null rather than throwing. For example, "version" alone
            // passes Arg(1) as null to CheckPSVersion.
            string Arg(int index) => args.Length > index ? args[index] : null;
            string first = null, second = null;

            switch (Arg(0))
            {
                case "run":
                    // The optional fourth argument is a timeout in seconds. For example, "run
                    // script.ps1 x 5" cancels the token after 5 seconds. A non-numeric value makes
                    // int.Parse throw, and that exception is not caught here.
                    CancellationToken token = Arg(3) == null
                        ? CancellationToken.None
                        : new CancellationTokenSource(TimeSpan.FromSeconds(int.Parse(Arg(3)))).Token;
                    // Only cancellation is caught, so a timed-out run prints "Cancelled" and still
                    // exits 0.
                    try
                    {
                        Console.WriteLine(PSUtils.ExecutePSScript(Arg(1), token, Arg(2)));
                    }
                    catch (OperationCanceledException)
                    {
                        Console.WriteLine("Cancelled");
                    }
                    break;
                case "command":
                    // Every argument after the command name is added as a positional string
                    // argument, in order.
                    PSCommand command = new PSCommand().AddCommand(Arg(1));
                    for (int i = 2; i < args.Length; i++)
                    {
                        command.AddArgument(args[i]);
                    }
                    Console.WriteLine(PSUtils.ExecutePSCommand(command));
                    break;
                case "output":
                    Console.WriteLine(PSUtils.GetPSScriptOutput(Arg(1)));
                    break;
                case "version":
                    Console.WriteLine(PSUtils.CheckPSVersion(Arg(1)));
                    break;
                case "appdata":
                    Console.WriteLine(PSUtils.GetLocalAppDataDir(Arg(1)));
                    break;
                case "rename":
                    Console.WriteLine(PSUtils.RenameFile(Arg(1), Arg(2), Arg(3)));
                    break;
                case "info":
                    // C# evaluates the arguments left to right, so first and second are read only
                    // after GetMachineInfo has filled them through ref.
                    Console.WriteLine("{0} {1} {2}", PSUtils.GetMachineInfo(ref first, ref second, Arg(1)), first, second);
                    break;
                case "wmi":
                    Console.WriteLine("{0} {1} {2}", PSUtils.IsWMIReachable(ref first, ref second, Arg(1)), first, second);
                    break;
                case "firewall":
                    Console.WriteLine("{0} {1} {2}", PSUtils.IsWMINoFirewall(ref first, ref second, Arg(1)), first, second);
                    break;
                case "schedule":
                    UploadSchedule schedule = PSUtils.GetScheduleStatus(Arg(1));
                    // Minutes and hours are padded to two digits, so hour 8 and minute 5 print as
                    // "08:05". A null schedule prints "null".
                    Console.WriteLine(schedule == null
                        ? "null"
                        : string.Format("{0} day {1} {2:00}:{3:00}", schedule.frequency, schedule.day, schedule.hour, schedule.minute));
                    break;
                case "role":
                    Console.WriteLine(PSUtils.GetRemoteMachineRole(Arg(1)));
                    break;
                case "roles":
                    // first carries the context string into GetMachineRoles and holds whatever the
                    // call leaves there. The second argument is true only when no host is given.
                    first = Arg(1);
                    List<InstallationType> roles = PSUtils.GetMachineRoles(Arg(2), Arg(2) == null, ref first);
                    Console.WriteLine("{0} context: {1}", string.Join(",", roles), first);
                    break;
                case "pvs-state":
                    // The task id must parse as an integer, or int.Parse throws.
                    Console.WriteLine(PSUtils.GetPVSTaskState(Arg(1), int.Parse(Arg(2)), Arg(3), CancellationToken.None));
                    break;
                case "pvs-stop":
                    Console.WriteLine(PSUtils.StopPvsTask(Arg(1), int.Parse(Arg(2)), Arg(3)));
                    break;
                case "pvs-dir":
                    // A null directory prints as "null".
                    Console.WriteLine(PSUtils.GetPVSConsoleTargetDir(Arg(1), CancellationToken.None) ?? "null");
                    break;
                case "install-dir":
                    Console.WriteLine(PSUtils.GetTelemetryInstallDir(Arg(1)));
                    break;
                case "telemetry-version":
                    Console.WriteLine(PSUtils.GetTelemetryVersion(Arg(1)));
                    break;
                case "open":
                    // open and explore print nothing and exit 0.
                    PSUtils.LaunchUrl(Arg(1));
                    break;
                case "explore":
                    PSUtils.ExploreFile(Arg(1));
                    break;
                default:
                    Console.Error.WriteLine("usage: see README.md for the subcommands");
                    return 1;
            }
            return 0;
        }
    }
}
