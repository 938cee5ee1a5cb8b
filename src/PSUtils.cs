/*
 * Runs Windows PowerShell commands and scripts, locally or on a named remote machine, and turns
 * their results into plain values. The methods run commands, read registry values, versions and
 * environment folders, check WMI access, read an upload schedule, detect machine roles and manage
 * provisioning tasks. Each public method builds a PSCommand or script text, runs it in its own
 * PowerShell instance that is disposed afterwards, and turns the output objects or the first error
 * record into a bool, string, enum or object. Remote work goes through Invoke-Command with
 * ComputerName, mostly built by getPSCommand, and text spliced into remote script blocks is quoted
 * by QuoteForScript. Cancellable calls pass through InvokePS. Most failures are caught and
 * reported through Logging or the shared UploadContext.journal, and the method then returns a
 * fallback such as false, null, an empty string or -1.
 */
using ScoutUtil.Properties;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.Schedule;
using ScoutUtil.Utils.TelemetryService;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Security.Principal;
using System.Text;
using System.Threading;
namespace ScoutUtil.Utils
{
    /// <summary>
    /// The class keeps no state of its own. Every call creates and disposes a separate PowerShell
    /// instance, so calls never share a runspace or script variables.
    /// </summary>
    public static class PSUtils
    {
        #region Public

        /// <summary>
        /// Runs the command with no way to cancel. The token overload describes how success is
        /// judged.
        /// </summary>
        public static bool ExecutePSCommand(PSCommand command, string successString = null)
        {
            return ExecutePSCommand(command, CancellationToken.None, successString);
        }
        /// <summary>
        /// Success is judged in one of two ways. With no successString, the run succeeds when the
        /// error stream is empty. With one, it succeeds when any output object's text contains it,
        /// ignoring case, and errors are then ignored; for example "ok" matches an output of
        /// "Status: OK". A cancelled token makes InvokePS throw OperationCanceledException, which
        /// is not a RuntimeException, so it passes out of this method to the caller.
        /// </summary>
        public static bool ExecutePSCommand(PSCommand command, CancellationToken token, string successString = null)
        {
            try
            {
                using (var powershell = PowerShell.Create())
                {
                    powershell.Commands = command;
                    PSDataCollection<PSObject> output = InvokePS(powershell, token);
                    if (string.IsNullOrEmpty(successString))
                    {
                        if (powershell.Streams.Error.Count > 0)
                        {
                            // Only the first error record is logged, and any later ones are
                            // dropped.
                            Logging.Error(powershell.Streams.Error[0].Exception.Message);
                            return false;
                        }

                        return true;
                    }


                    // This loop is reached only when a successString is given. If no output
                    // matches, control leaves the using block and reaches the final return false.
                    foreach (PSObject result in output)
                    {
                        if (result.ToString().IndexOf(successString, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }



                }
            }
            catch (RuntimeException ex)
            {
                // Terminating PowerShell errors land here and count as failure. Other exception
                // types, including cancellation, are not caught here.
                Logging.Error(ex.Message, ex, "ExecutePSCommand");

            }
            return false;
        }

        /// <summary>
        /// Runs the script without cancellation or parameters by delegating to the four-argument
        /// overload.
        /// </summary>
        public static bool ExecutePSScript(string script, string successString = null)
        {
            return ExecutePSScript(script, CancellationToken.None, successString, null);
        }

        /// <summary>
        /// Runs the script with named parameters and no successString, so success means an empty
        /// error stream.
        /// </summary>
        public static bool ExecutePSScript(string script, Dictionary<string, string> parameters)
        {
            return ExecutePSScript(script, CancellationToken.None, null, parameters);
        }

        /// <summary>
        /// Unlike the other overloads, this one cannot be cancelled and ignores the output objects.
        /// BeginInvoke followed at once by EndInvoke blocks until the pipeline ends, and success
        /// depends only on the error stream.
        /// </summary>
        public static bool ExecutePSScript(PSCommand command)
        {
            try
            {
                using (var powershell = PowerShell.Create())
                {
                    //To execute a script(.ps1), set command instead of script
                    if (command != null)
                    {
                        powershell.Commands = command;
                    }

                    IAsyncResult async = powershell.BeginInvoke();

                    powershell.EndInvoke(async);

                    if (powershell.Streams.Error.Count > 0)
                    {
                        Logging.Error(powershell.Streams.Error[0].Exception.Message);
                        return false;
                    }

                    return true;
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex, "ExecutePSScript");
            }

            return false;
        }

        /// <summary>
        /// Uses the same success rules as the token overload of ExecutePSCommand. Here the input is
        /// script text added with AddScript, so it is parsed and run as a script block in the new
        /// runspace.
        /// </summary>
        public static bool ExecutePSScript(
            string script,
            CancellationToken token,
            string successString = null,
            Dictionary<string, string> parameters = null)
        {
            try
            {
                using (var powershell = PowerShell.Create())
                {
                    // use this script is just for auto-detect after install.ps1 installed.
                    // because powershell has no idea the env refresh call by install.ps1
                    // we force a var set according here.
                    // if it's not executed as script but AddCommand
                    // it doesn't help either.
                    powershell.AddScript(script);

                    //AddParameters is not used by testers, but verified it's working.
                    if (parameters != null)
                    {
                        // Each key/value pair binds as a named parameter to the script added
                        // above, so {"Path", "C:\x"} acts like -Path C:\x.
                        powershell.AddParameters(parameters);
                    }

                    // Blocks until the script ends or the token is cancelled, and cancellation
                    // throws out of this method.
                    PSDataCollection<PSObject> output = InvokePS(powershell, token);

                    if (string.IsNullOrEmpty(successString))
                    {
                        if (powershell.Streams.Error.Count > 0)
                        {
                            Logging.Error(powershell.Streams.Error[0].Exception.Message);
                            return false;
                        }

                        //successful if there is no error on simple test,
                        //some actions returns no result but also indicates a success
                        return true;
                    }

                    foreach (PSObject result in output)
                    {
                        if (result.ToString().IndexOf(successString, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            
            catch (RuntimeException e)
            {
                // Script parse errors and terminating errors are both RuntimeExceptions; they are
                // logged with the method name and give false.
                Logging.Error(e.Message, e, "ExecutePSScript");
            }

            return false;
        }

        /// <summary>
        /// Returns the script's output as one string, joining the text of each output object with a
        /// single space; outputs "a" and "b" give "a b". Any error record makes it return an empty
        /// string even if output was produced, and so does a terminating error.
        /// </summary>
        public static string GetPSScriptOutput(string script)
        {
            string output = string.Empty;
            try
            {
                using (var powershell = PowerShell.Create())
                {
                    powershell.AddScript(script);

                    PSDataCollection<PSObject> resultsPS = InvokePS(powershell, CancellationToken.None);
                    if (powershell.Streams.Error.Count > 0)
                    {
                        Logging.Error(powershell.Streams.Error[0].Exception.Message);
                        return output;
                    }

                    output = string.Join(" ", resultsPS.Select(item => item.ToString()).ToArray());
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex, "GetPSScriptOutput");
            }
            return output;
        }

        /// <summary>
        /// Reads the InstallLocation value of a fixed HKLM registry key. Locally it runs
        /// Get-ItemProperty with bound parameters; remotely it sends the same command as script
        /// text through Invoke-Command. The result stays an empty string when nothing is read.
        /// </summary>
        public static string GetTelemetryInstallDir(string remoteMachineName = null)
        {
            PSCommand command = new PSCommand();

            if (remoteMachineName == null)
            {
                command.AddCommand("Get-ItemProperty")
                                                                    .AddParameter("Path", @"Registry::HKEY_LOCAL_MACHINE\Software\Obrotro\Install\TelemetryService")
                                                                    .AddParameter("Name", "InstallLocation");
            }
            else
            {
                ScriptBlock scriptBlock = ScriptBlock.Create(@"Get-ItemProperty -Path Registry::HKEY_LOCAL_MACHINE\Software\Obrotro\Install\TelemetryService  -Name InstallLocation");
                command.AddCommand("Invoke-Command")
                   .AddParameter("ComputerName", remoteMachineName)
                   .AddArgument(scriptBlock);
            }


            string installDir = "";

            try
            {
                using (var powershell = PowerShell.Create())
                {
                    powershell.Commands = command;

                    Collection<PSObject> results = powershell.Invoke();
                    // Only a property named exactly InstallLocation is taken, and if several
                    // objects carry it the last one wins.
                    foreach (PSObject psObject in results)
                    {
                        foreach (PSPropertyInfo psProperty in psObject.Properties)
                        {

                            if (psProperty.Name == "InstallLocation")
                            {
                                installDir = psProperty.Value as string;
                            }
                        }
                    }
                    // Errors are checked only after the loop. A value read locally before an error
                    // record therefore survives the catch, while for a remote machine the catch
                    // clears it.
                    if (powershell.Streams.Error.Count > 0)
                    {
                        // Rethrowing the first error record's exception sends it to the journal in
                        // the catch below.
                        throw powershell.Streams.Error[0].Exception;
                    }
                }
            }
            catch (Exception ex)
            {
                // The journal is written only when it is set; this failure is not logged anywhere
                // else.
                if (UploadContext.journal != null)
                {
                    UploadContext.journal.AddMessage(
                        typeof(PSUtils).Name,
                        "GetTelemetryInstallDir failed: {0}",
                        ex.Message);
                }
                if (!string.IsNullOrEmpty(remoteMachineName)) installDir = string.Empty;
            }

            return installDir;
        }

        /// <summary>
        /// Reads the display version of the installed service from the uninstall registry entries.
        /// For a remote machine it first tries to start the service there. Returns an empty string
        /// when nothing matches, on error records, or on an exception.
        /// </summary>
        public static string GetTelemetryVersion(string remoteMachineName = null)
        {
            if (remoteMachineName != null)

            {
                // Runs before the version query. Its own failures are only logged at debug level
                // and never stop the query.
                TryStartRemoteTelemetryService(remoteMachineName);
            }

            string version = string.Empty;
            try
            {
                using (var powershell = PowerShell.Create())
                {
                    // Both the native and the 32-bit (Wow6432Node) uninstall keys are searched.
                    // The @( ) wrapper lets .DisplayVersion work on zero, one or many matching
                    // entries.
                    var scriptBlockCode = "@(Get-ItemProperty 'HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*'," +
                                          "'HKLM:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*' " +
                                          "| Where { $_.DisplayName -like 'Obrotro Telemetry Service*'}).DisplayVersion";
                    Logging.Debug("Ready to go check telemetry version!");


                    // The query is wrapped in Invoke-Command, with ComputerName only when a remote
                    // machine is named.
                    powershell.Commands = getPSCommand(scriptBlockCode, remoteMachineName);

                    // If several entries match, each version is a separate output object and only
                    // the first one is used.
                    PSObject result = powershell.Invoke().FirstOrDefault();

                    // Errors from the query are logged and give an empty version.
                    if (powershell.Streams.Error.Count > 0)
                    {
                        Logging.Error(powershell.Streams.Error[0].Exception.Message);
                        return version;
                    }

                    if (result != null)
                    {
                        version = result.ToString();
                        return version;
                    }

                }
            }
            catch (Exception ex)
            {
                UploadContext.journal.AddMessage(
                                typeof(PSUtils).Name,
                                "CheckTelemetryVersion failed: {0}",
                                ex.Message);
            }
            return version;
        }

        /// <summary>
        /// Starts the remote service only when its start mode is Auto and it is not already
        /// running, so a Manual or Disabled service is left alone. The script is sent as one script
        /// block through Invoke-Command. Its output and error records are ignored, and only a
        /// thrown exception is logged.
        /// </summary>
        private static void TryStartRemoteTelemetryService(string remoteMachineName)
        {


            // The service name sits inside single quotes in the script text, so the remote side
            // reads it as a literal string.
            var scriptBlockCode = new string[]  {
            "$ServiceName = '"+Constants.OBROTRO_TELEMETRY_SERVICE+"' ",
            "$arrService = Get-Service -Name $ServiceName",
            "$startMode = (Get-WmiObject -Class Win32_Service -Property StartMode -Filter \"Name = '$ServiceName'\").StartMode",
             "if (\"Auto\" -ieq $startMode -and $arrService.Status -ne 'Running' ){ ",
            "   Start-Service $ServiceName  } "};
            // Joining with newlines gives a multi-line script whose if block spans the last two
            // lines.
            var scriptBlockCodeJoined = string.Join(Environment.NewLine, scriptBlockCode);

            PSCommand command = new PSCommand();
            ScriptBlock scriptBlock = ScriptBlock.Create(scriptBlockCodeJoined);
            command.AddCommand("Invoke-Command")
               .AddParameter("ComputerName", remoteMachineName)
               .AddArgument(scriptBlock);
            try
            {
                using (var powershell = PowerShell.Create())
                {
                    powershell.Commands = command;

                    powershell.Invoke();
                }
            }
            catch (Exception ex)
            {
                Logging.Debug("try to start remote machine [" + remoteMachineName + "] Telemetry Service failed: " +ex.Message);
            }
        }

        /// <summary>
        /// Probes remote WMI by calling the Create method of win32_process through
        /// Invoke-WmiMethod; no output means the call did not get through. For the local machine
        /// nothing is run and true is returned. On failure, statusText and fix receive the
        /// remote-access resource pair when the first error text contains "Access is denied", and
        /// the WMI firewall pair otherwise. On success both ref values are left unchanged.
        /// </summary>
        public static bool IsWMINoFirewall(ref string statusText, ref string fix, string remoteMachineName = null)
        {
            
            PSCommand command = new PSCommand();
            if (remoteMachineName == null)
            {
                return true;
            }
            else
            {
                command.AddCommand("Invoke-WmiMethod")
                .AddParameter("Path", "win32_process")
                 .AddParameter("ComputerName", remoteMachineName)
                 .AddParameter("Name", "create");
            }

            try
            {
                using (var powershell = PowerShell.Create())
                {
                    powershell.Commands = command;
                    Collection<PSObject> results = powershell.Invoke();
                    if (results.Count == 0)
                    {
                        var errors = powershell.Streams.Error;
                        // Only the first error record is inspected, using a case-sensitive
                        // substring match on its text.
                        if (errors.Count > 0 && errors[0].ToString().Contains("Access is denied"))
                        {
                            statusText = Resources.RowStatusRemoteAccess;
                            fix = Resources.RowFixRemoteAccess;
                        }
                        else
                        {
                            statusText = Resources.RowStatusWMIFireWall;
                            fix = Resources.RowFixWMIFireWall;
                        }

                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the call is journaled and logged, gives false, and leaves
                // statusText and fix unchanged.
                UploadContext.journal.AddMessage(
                               typeof(PSUtils).Name,
                               "WMI firewall check failed: {0}",
                               ex.Message);
                Logging.Error("WMI firewall check failed: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that Win32_OperatingSystem can be read over WMI, on the local machine directly or
        /// remotely through Invoke-Command. Any returned object counts as reachable. With no
        /// result, statusText and fix are chosen as in IsWMINoFirewall, except that the fallback
        /// pair is the general WMI pair.
        /// </summary>
        public static bool IsWMIReachable(ref string statusText, ref string fix, string remoteMachineName = null)
        {
            PSCommand command = new PSCommand();
            if (remoteMachineName == null)
            {
                command.AddCommand("Get-WmiObject")
                    .AddArgument("Win32_OperatingSystem")
                    .AddParameter("ErrorVariable", "errVal");
            }
            else
            {
                var scriptBlockCode = "Get-WmiObject Win32_OperatingSystem -ErrorVariable errVal";
                ScriptBlock scriptBlock = ScriptBlock.Create(scriptBlockCode);
                command.AddCommand("Invoke-Command")
                   .AddParameter("ComputerName", remoteMachineName)
                   .AddArgument(scriptBlock);
            }

            try
            {
                using (var powershell = PowerShell.Create())
                {
                    powershell.Commands = command;
                    Collection<PSObject> results = powershell.Invoke();
                    if (results.Count == 0)
                    {
                        var errors = powershell.Streams.Error;
                        if (errors.Count > 0 && errors[0].ToString().Contains("Access is denied"))
                        {
                            statusText = Resources.RowStatusRemoteAccess;
                            fix = Resources.RowFixRemoteAccess;
                        }
                        else
                        {
                            statusText = Resources.RowStatusWMI;
                            fix = Resources.RowFixWMI;
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                UploadContext.journal.AddMessage(
                               typeof(PSUtils).Name,
                               "WMI check failed: {0}",
                               ex.Message);
                Logging.Error("WMI check failed: " + ex.Message);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Builds an UploadSchedule in two steps. It first reads the IsEnabled flag, and only when
        /// the flag is true reads the schedule command's output through setScheduleStatus. A
        /// disabled schedule comes back with frequency Off as the only field set here. Null means
        /// an error record, an output object that setScheduleStatus rejected, or a
        /// RuntimeException.
        /// </summary>
        public static UploadSchedule GetScheduleStatus(string remoteMachineName = null)
        {
            try
            {
                using (var powershell = PowerShell.Create())
                {
                    bool IsEnabled = false;

                    // Runs the call-home status command through Invoke-Command, locally or on the
                    // named machine.
                    powershell.Commands = getPSCommand("Get-ObrotroCallHome",remoteMachineName);

                    // Every output object is read. The last one with a Boolean IsEnabled decides,
                    // and objects whose IsEnabled is not a Boolean leave the flag as it was.
                    foreach (PSObject result in powershell.Invoke())
                    {
                        if (result.Properties["IsEnabled"].Value is Boolean)
                        {
                            IsEnabled = (Boolean)result.Properties["IsEnabled"].Value;
                        }
                    }

                    if (powershell.Streams.Error.Count > 0)
                    {
                        Logging.Error(powershell.Streams.Error[0].Exception.Message);
                        return null;
                    }

                    var upload = new UploadSchedule();

                    if (IsEnabled)
                    {

                        // The same PowerShell instance is reused, and assigning Commands replaces
                        // the first command before the second Invoke.
                        powershell.Commands = getPSCommand("Get-ObrotroCallHomeSchedule", remoteMachineName);


                        foreach (PSObject result in powershell.Invoke())
                        {

                            // Each output object is applied to the same schedule, so later objects
                            // overwrite earlier values. One rejected object makes the whole result
                            // null.
                            if (setScheduleStatus(upload, result) == null)
                                return null;

                        }

                        if (powershell.Streams.Error.Count > 0)
                        {
                            Logging.Error(powershell.Streams.Error[0].Exception.Message);
                            return null;
                        }

                        return upload;

                    }
                    else
                    {
                        // When the schedule is disabled, the schedule query is skipped.
                        upload.frequency = ScheduleFrequency.Off;
                        return upload;
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(string.Format("GetSchedule failed: {0}", ex.Message));
                UploadContext.journal.AddMessage(
                    typeof(PSUtils).Name,
                    "GetSchedule failed: {0}",
                    ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Wraps script text in a ScriptBlock and an Invoke-Command call. With no machine name,
        /// Invoke-Command runs the block in the local session. With one, ComputerName runs the
        /// block on that machine over PowerShell remoting. ScriptBlock.Create compiles the text
        /// here, so a syntax error throws from this method rather than from Invoke.
        /// </summary>
        static PSCommand getPSCommand(string cmdText, string machineName = null)
        {
            ScriptBlock scriptBlock = ScriptBlock.Create(cmdText);
            PSCommand command = new PSCommand();
            if (machineName == null)
            {
                command.AddCommand("Invoke-Command")
.AddArgument(scriptBlock);
            }
            else
            {
                command.AddCommand("Invoke-Command")
                       .AddParameter("ComputerName", machineName)
                       .AddArgument(scriptBlock);
            }

            return command;
        }
        /// <summary>
        /// Copies UploadFrequency, DayOfWeek and StartTime from a schedule output object into the
        /// given schedule and returns it. It returns null when StartTime is not a TimeSpan.
        /// "Weekly" sets the weekly frequency and the day, "Daily" sets daily, and any other text
        /// leaves frequency as it was. Hour and minute are set in every non-null case.
        /// </summary>
        public static UploadSchedule setScheduleStatus(UploadSchedule schedule, PSObject result)
        {
            var frequency = result.Properties["UploadFrequency"].Value.ToString();
            var day = result.Properties["DayOfWeek"].Value.ToString();
            TimeSpan startTime;
            // A missing or differently typed StartTime makes the whole schedule read fail with
            // null.
            if (result.Properties["StartTime"].Value is TimeSpan)
            {
                startTime = (TimeSpan)result.Properties["StartTime"].Value;
            }
            else
            {
                return null;
            }
            // This is an ordinal, case-sensitive comparison, so "weekly" matches neither branch.
            if (frequency.Equals("Weekly"))
            {
                schedule.frequency = ScheduleFrequency.Weekly;
                // The day name is parsed case-insensitively to DayOfWeek and stored as its number,
                // with Sunday as 0; for example "monday" gives 1.
                schedule.day = (int)(DayOfWeek)Enum.Parse(typeof(DayOfWeek), day, true);
            }
            else if (frequency.Equals("Daily"))
            {
                schedule.frequency = ScheduleFrequency.Daily;
            }
            // Only hours and minutes are kept. A StartTime of 14:30:45 gives hour 14 and minute
            // 30, and the seconds are dropped.
            schedule.hour = startTime.Hours;
            schedule.minute = startTime.Minutes;
            return schedule;

        }
        /// <summary>
        /// Reads the LocalAppData environment variable, locally or as seen by the remote session.
        /// Get-ChildItem on the Env: drive returns an entry whose Value property holds the path,
        /// and the last such property found wins. An empty string is returned when none is found or
        /// on an exception.
        /// </summary>
        public static string GetLocalAppDataDir(string remoteMachineName = null)
        {
            PSCommand command = new PSCommand();

            if (remoteMachineName == null)
            {
                command.AddCommand("Get-ChildItem").AddArgument("Env:LocalAppData");
            }
            else
            {
                ScriptBlock scriptBlock = ScriptBlock.Create(@"Get-ChildItem Env:LocalAppData");
                command.AddCommand("Invoke-Command")
     .AddParameter("ComputerName", remoteMachineName)
     .AddArgument(scriptBlock);
            }

            string appDataDir = "";
            try
            {
                using (var powershell = PowerShell.Create())
                {
                    powershell.Commands = command;
                    Collection<PSObject> results = powershell.Invoke();
                    foreach (PSObject psObject in results)
                    {
                        foreach (PSPropertyInfo psProperty in psObject.Properties)
                        {
                            if (psProperty.Name == "Value")
                            {
                                appDataDir = psProperty.Value as string;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UploadContext.journal.AddMessage(
                               typeof(PSUtils).Name,
                               "GetLocalAppDataDir failed: {0}",
                               ex.Message);
                Logging.Error("GetLocalAppDataDir failed: " + ex.Message);
            }
            return appDataDir;
        }

        /// <summary>
        /// Runs the pipeline asynchronously and waits until it completes or the token is cancelled,
        /// whichever comes first. On cancellation the pipeline is stopped and
        /// OperationCanceledException is thrown, so callers get no partial output. Otherwise
        /// EndInvoke returns the collected output and rethrows any terminating error. Error records
        /// stay on ps for the caller to inspect.
        /// </summary>
        public static PSDataCollection<PSObject> InvokePS(PowerShell ps, CancellationToken cancel)
        {
            IAsyncResult async = ps.BeginInvoke();

            // WaitAny returns as soon as either handle is signaled; with CancellationToken.None,
            // only the completion handle can end the wait.
            WaitHandle.WaitAny(new WaitHandle[] { async.AsyncWaitHandle, cancel.WaitHandle });

            if (cancel.IsCancellationRequested)
            {
                // Stop halts the running pipeline before the throw, so the script does not keep
                // running after this method leaves.
                ps.Stop();
            }

            cancel.ThrowIfCancellationRequested();

            return ps.EndInvoke(async);
        }

        /// <summary>
        /// Opens a URL with the shell's default handler. When a journal exists, it records which
        /// URL is opened. Failures to start are journaled, when a journal exists, and never thrown.
        /// </summary>
        public static void LaunchUrl(string url)
        {
            // This article is used whenever url is null or empty.
            const string DefaultSupportArticle = @"https://support.obrotro.com/article/CTX130147";
            if (UploadContext.journal != null)
            {
                UploadContext.journal.AddMessage(
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Load Support Article {0}",
                    string.IsNullOrEmpty(url) ? DefaultSupportArticle : url);
            }
            try
            {
                // A null or empty url opens the default support article; the log above records
                // the url that is opened.
                if (string.IsNullOrEmpty(url))
                {
                    Process.Start(new ProcessStartInfo(DefaultSupportArticle) { UseShellExecute = true });
                }
                else
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                if (UploadContext.journal != null)
                {
                    // The logged url is the caller's value, so it is null or empty when the
                    // default article failed to open.
                    UploadContext.journal.AddMessage(
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "Failed to open url: {0} , threw {1}",
                        url,
                        ex.Message);
                }
            }

        }

        /// <summary>
        /// Opens Explorer with the file selected. The path is first made absolute, against the
        /// current directory when it is relative, and then wrapped in double quotes so spaces
        /// survive; C:\a b\log.txt becomes the arguments /select,"C:\a b\log.txt". Errors,
        /// including a bad path rejected by GetFullPath, are only logged.
        /// </summary>
        public static void ExploreFile(string filePath)
        {
            try
            {
                filePath = Path.GetFullPath(filePath);
                Process.Start(
                    "explorer.exe",
                    string.Format("/select,\"{0}\"", filePath));
            }
            catch (Exception ex)
            {
                Logging.Error("Fail to open filepath with exception" + ex.Message);
            }

        }

        /// <summary>
        /// Returns the major PowerShell version, running the query through getPSCommand so it works
        /// locally or remotely; a 5.1 session gives 5. Returns -1 on error records, no output,
        /// unparsable output or any exception.
        /// </summary>
        public static int CheckPSVersion(string remoteMachineName = null)
        {
            Logging.Debug("Ready to go check PS version!");

            try
            {
                using (var powershell = PowerShell.Create())
                {
                    var scriptBlockCode = "$PSVersionTable.PSVersion.Major";

                    powershell.Commands = getPSCommand(scriptBlockCode, remoteMachineName);

                    // As in GetTelemetryVersion, errors from the query are logged, and -1 means
                    // the version is unknown.
                    PSObject result = powershell.Invoke().FirstOrDefault();
                    if (powershell.Streams.Error.Count > 0)
                    {
                        Logging.Error(powershell.Streams.Error[0].Exception.Message);
                        return -1;
                    }

                    if (result != null)
                    {
                        return Int32.Parse(result.ToString());
                    }

                }
            }
            catch (Exception ex)
            {

                UploadContext.journal.AddMessage(
                                typeof(PSUtils).Name,
                                "CheckPSVersion failed: {0}",
                                ex.Message);

                Logging.Error("CheckPSVersion failed", ex);

            }
            return -1;
        }

        /// <summary>
        /// Moves sourcePath to targetName with Move-Item -Force. Locally it binds the parameters
        /// directly; remotely it builds Move-Item script text. Returns true only when the call
        /// leaves no error record, and any failure is journaled and gives false.
        /// </summary>
        public static bool RenameFile(string sourcePath, string targetName, string machineName = null)
        {
            PSCommand command = new PSCommand();
            try
            {
                if (machineName == null)
                {
                    command.AddCommand("Move-Item");
                    {
                        // A name-only AddParameter adds the -Force switch.
                        command.AddParameter("Force");
                        command.AddParameter("Path", sourcePath);
                        command.AddParameter("Destination", targetName);
                    }
                }
                else
                {
                    // Both paths are single-quoted and escaped by QuoteForScript, so C:\it's.log
                    // reaches the remote script as 'C:\it''s.log' and cannot end the literal
                    // early.
                    ScriptBlock scriptBlock = ScriptBlock.Create(@"Move-Item -Force -Path " + QuoteForScript(sourcePath) + " -Destination " + QuoteForScript(targetName));
                    command.AddCommand("Invoke-Command")
         .AddParameter("ComputerName", machineName)
         .AddArgument(scriptBlock);
                }

                using (var powershell = PowerShell.Create())
                {
                    powershell.Commands = command;
                    powershell.Invoke();
                    // A non-terminating error from Move-Item goes to the catch below, which
                    // journals it and returns false.
                    if (powershell.Streams.Error.Count > 0)
                    {
                        throw powershell.Streams.Error[0].Exception;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {

                UploadContext.journal.AddMessage(
                                                typeof(PSUtils).Name,
                                                "RenameFile failed: {0}",
                                                ex.Message);
            }
            return false;
        }
        
        /// <summary>
        /// Runs the role detection script stored as a resource and maps its text output to one
        /// installation type. Output objects are joined with spaces, and if splitting on '|' gives
        /// exactly three parts the middle part is dropped. Roles are tested in the order DDC, VDA,
        /// SF, PVS, and the first substring found wins; output "VDA|x|PVS" becomes "VDAPVS" and
        /// gives XDVDA. No output or no match gives None.
        /// </summary>
        public static InstallationType GetRemoteMachineRole(string machineName)
        {
            try
            {
                using (var powershell = PowerShell.Create())
                {
					// Editing the resource in Visual Studio doesn't work because the tools ignore non-compliant UTF8 encodings.
					string getRoleScript = System.Text.Encoding.UTF8.GetString(Properties.Resources.DetectMachineRole);

                    powershell.Commands = getPSCommand(getRoleScript, machineName);
                    PSDataCollection<PSObject> output = InvokePS(powershell, CancellationToken.None);

                    if (output.Count > 0)
                    {
                        var result = string.Join(" ", output.Select(item => item.ToString()).ToArray());
                        var split = result.Split("|".ToCharArray());
                        if (split.Length == 3)
                        {
                            result = split[0] + split[2];
                        }
                        if (result.Contains("DDC"))
                        {
                            return InstallationType.XDDDC;
                        }
                        else if (result.Contains("VDA"))
                        {
                            return InstallationType.XDVDA;
                        }
                        else if (result.Contains("SF"))
                        {
                            return InstallationType.StoreFront;
                        }
                        else if (result.Contains("PVS"))
                        {
                            return InstallationType.PVS;
                        }
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
            }
            return InstallationType.None;
           
        }

        /// <summary>
        /// Runs the same detection script as GetRemoteMachineRole but returns every matching role,
        /// and the ref context both selects options and receives data. "DetectDeploymentType"
        /// switches on connector detection by text replacement. "GetListOfDDCs" makes context
        /// receive the middle '|' part when there are three parts. For output "DDC
        /// VDA|host1|Connector" with "GetListOfDDCs", the text becomes "DDC VDAConnector", context
        /// becomes "host1", and the list holds the DDC, VDA and Connector roles.
        /// </summary>
        public static List<InstallationType> GetMachineRoles(string machineName, bool isLocalMachine, ref string context)
        {
            var rolesList = new List<InstallationType>();
            try
            {
                using (var powershell = PowerShell.Create())
                {
					// Editing the resource in Visual Studio doesn't work because the tools ignore non-compliant UTF8 encodings.
					string machineRoleScript = System.Text.Encoding.UTF8.GetString(Properties.Resources.DetectMachineRole);

                    if (context == "DetectDeploymentType") //indicates detecting Deployment type
                    {
                        // The replacement takes effect only when the script contains exactly this
                        // assignment text; otherwise the script runs unchanged.
                        machineRoleScript = machineRoleScript.Replace("$DetectConnector = $false", "$DetectConnector = $true");
                    }

                    powershell.Commands = getPSCommand(machineRoleScript, machineName);

                    PSDataCollection<PSObject> output = InvokePS(powershell, CancellationToken.None);

                    if (output.Count > 0)
                    {
                        var result = string.Join(" ", output.Select(item => item.ToString()).ToArray());
                        var split = result.Split("|".ToCharArray());
                        if (split.Length == 3)
                        {
                            result = split[0] + split[2];
                            if (context == "GetListOfDDCs")
                            {
                                context = split[1];
                            }
                        }

                        // Each key is an independent substring test, so one output can add several
                        // roles.
                        Dictionary<string, InstallationType> detectedRole = new Dictionary<string, InstallationType>();
                        detectedRole.Add("DDC", InstallationType.XDDDC);
                        detectedRole.Add("VDA", InstallationType.XDVDA);
                        detectedRole.Add("SF", InstallationType.StoreFront);
                        detectedRole.Add("PVS", InstallationType.PVS);
                        detectedRole.Add("Connector", InstallationType.XDConnector);
                        foreach (string key in detectedRole.Keys)
                        {
                            if (result.Contains(key)) rolesList.Add(detectedRole[key]);
                        }

                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
            }
            return rolesList;
        }

        /// <summary>
        /// Reads the ConsoleTargetDir registry value, locally or remotely, and returns the text of
        /// the first output object. Returns null when there is no output or on a RuntimeException.
        /// Cancelling the token throws out to the caller.
        /// </summary>
        public static string GetPVSConsoleTargetDir(string machineName, CancellationToken token)
        {

            try
            {
                using (var powershell = PowerShell.Create())
                {
                    var getPVSConsoleTargetDirScript = @"(Get-ItemProperty -Path Registry::HKEY_LOCAL_MACHINE\SOFTWARE\obrotro\ProvisioningServices -Name ConsoleTargetDir).ConsoleTargetDir";

                    powershell.Commands = getPSCommand(getPVSConsoleTargetDirScript, machineName);

                    PSDataCollection<PSObject> output = InvokePS(powershell, token);
                    if (output.Count > 0 && output[0] != null)
                    {
                        return output[0].ToString();
                    }

                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error("GetPVSConsoleTargetDir exception: " + ex.Message);

            }

            return null;
        }


        /// <summary>
        /// Imports the snap-in module found under snapInLocation and reads one task's State. State
        /// 0, 1 and 2 map to Started, Cancelled and Completed; any other number, no output or a
        /// RuntimeException gives Unknown. The module path is snapInLocation plus the DLL file
        /// name, single-quoted by QuoteForScript, and the task id is written as a plain integer, so
        /// id 7 ends the script with Get-PvsTask -TaskId 7.
        /// </summary>
        public static PVSCollectionState GetPVSTaskState(string snapInLocation, int taskId, string machineName, CancellationToken token)
        {

            try
            {
                using (var powershell = PowerShell.Create())
                {
                    var getPVSTaskStateScriptFormat = @"Import-Module {0}; Get-PvsTask -TaskId {1}";
                    var getPVSTaskStateScript = String.Format(getPVSTaskStateScriptFormat, QuoteForScript(snapInLocation + @"\Citrix.PVS.SnapIn.dll"), taskId);

                    powershell.Commands = getPSCommand(getPVSTaskStateScript, machineName);
                    PSDataCollection<PSObject> output = InvokePS(powershell, token);

                    if (output.Count > 0 && output[0] != null)
                    {
                        // State is read as text and parsed as an integer before it is mapped.
                        switch (Int32.Parse(output[0].Properties["State"].Value.ToString()))
                        {
                            case 0: return PVSCollectionState.Started;

                            case 1: return PVSCollectionState.Cancelled;

                            case 2: return PVSCollectionState.Completed;
                        }

                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error("GetPVSTaskState exception: " + ex.Message);

            }

            return PVSCollectionState.Unknown;
        }

        /// <summary>
        /// Stops a task after the same snap-in import, with no cancellation. Success means the run
        /// left no error record; otherwise the first error's message is logged.
        /// </summary>
        public static bool StopPvsTask(string snapInLocation, int taskId, string machineName)
        {
            try
            {
                using (var powershell = PowerShell.Create())
                {
                    var stopPvsTaskScriptFormat = @"Import-Module {0}; Stop-PvsTask -TaskId {1}";
                    var stopPvsTaskScript = String.Format(stopPvsTaskScriptFormat, QuoteForScript(snapInLocation + @"\Citrix.PVS.SnapIn.dll"), taskId);

                    powershell.Commands = getPSCommand(stopPvsTaskScript, machineName);
                    InvokePS(powershell, CancellationToken.None);

                    // The error stream, not the output, decides success, and whatever the stop
                    // command prints is discarded.
                    if (powershell.Streams.Error.Count == 0)
                    {
                        return true;
                    }
                    else
                    {
                        Logging.Error("StopPvsTask Exception: " + powershell.Streams.Error[0].Exception.Message);
                    }


                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error("StopPvsTask exception: " + ex.Message);

            }

            return false;
        }

        /// <summary>
        /// Fills osInfo with the OS name and version, and hardwareSpec with manufacturer and model,
        /// each through getPSCommand so it can run remotely. Both queries share one PowerShell
        /// instance and run in order. A query with no output leaves its ref value unchanged.
        /// Returns false only when an exception escapes.
        /// </summary>
        public static bool GetMachineInfo(ref string osInfo, ref string hardwareSpec, string remoteMachineName = null)
        {
            try
            {
                PSCommand commandOs = getPSCommand("Get-WMIObject win32_OperatingSystem | select-Object Name, Version", remoteMachineName);
                PSCommand commandCS = getPSCommand("Get-CimInstance -Class CIM_ComputerSystem | Select-Object Manufacturer, Model " , remoteMachineName);
                using (var powershell = PowerShell.Create())
                {
                    powershell.Commands = commandOs;
                    var result = powershell.Invoke().FirstOrDefault();
                    if (result != null)
                    {
                        var namefield = result.Properties["Name"].Value.ToString();
                        // The OS Name value holds several '|'-separated fields, and only the text
                        // before the first '|' is kept; "A|B|C" with version 10.0 gives "A-10.0".
                        namefield = namefield.Split(new char[] { '|' }, 2)[0];
                        osInfo = namefield + "-" + result.Properties["Version"].Value.ToString();
                    }
                    powershell.Commands = commandCS;
                    result = powershell.Invoke().FirstOrDefault();
                    if (result != null)
                    {
                        // Manufacturer M and model X give "M-X".
                        hardwareSpec = result.Properties["Manufacturer"].Value.ToString()
                            + "-" + result.Properties["Model"].Value.ToString();
                    }
                    Logging.Debug(string.Format("Get machine info:{0} {1}", osInfo, hardwareSpec));
                }
                return true;
            }
            catch (Exception ex)
            {
                Logging.Error("GetMachineInfo: " + ex.Message);
                return false;
            }
        }



        #endregion

        #region Private

        /// <summary>
        /// Returns value as a single-quoted PowerShell literal with embedded single quotes escaped,
        /// ready to splice into script text; null becomes ''.
        /// </summary>
        private static string QuoteForScript(string value)
        {
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty) + "'";
        }

        #endregion
    }
}
