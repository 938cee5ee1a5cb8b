/*
 * Checks the machine queries on the local host in the prepared environment. It covers OS and
 * hardware text, WMI reachability and firewall checks, and role detection from the state file's
 * service list. GetMachineRoles also reads and rewrites a context string passed by reference.
 */
using ScoutUtil.Properties;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using System;
using System.IO;
using Xunit;

namespace ScoutUtil.Tests
{
    public class WindowsHostTests : StubEnvironment
    {
        [Fact]
        public void GetMachineInfoReadsOsAndHardware()
        {
            string osInfo = null, hardwareSpec = null;
            Assert.True(PSUtils.GetMachineInfo(ref osInfo, ref hardwareSpec));
            // The OS text is expected to contain no "|" separator and to end with "-" followed by
            // the running OS version.
            Assert.DoesNotContain("|", osInfo);
            Assert.EndsWith("-" + Environment.OSVersion.Version, osInfo);
            Assert.Equal("Contoso-Virtual Machine", hardwareSpec);
        }

        [Fact]
        public void WmiChecksPassLocallyAndReportFirewallForUnknownHost()
        {
            string statusText = null, fix = null;
            Assert.True(PSUtils.IsWMIReachable(ref statusText, ref fix));
            Assert.True(PSUtils.IsWMINoFirewall(ref statusText, ref fix, Environment.MachineName));
            // A passing check leaves statusText null.
            Assert.Null(statusText);

            // An unknown host fails the firewall check and fills both status and fix text from the
            // resource strings.
            Assert.False(PSUtils.IsWMINoFirewall(ref statusText, ref fix, "no-such-host"));
            Assert.Equal(Resources.RowStatusWMIFireWall, statusText);
            Assert.Equal(Resources.RowFixWMIFireWall, fix);
        }

        [Fact]
        public void GetRemoteMachineRoleTakesFirstRole()
        {
            // With the default state the first detected role is XDDDC. A service list with no
            // known service gives None.
            Assert.Equal(InstallationType.XDDDC, PSUtils.GetRemoteMachineRole(null));
            File.WriteAllText(State, "{\"Services\":[\"OtherService\"]}");
            Assert.Equal(InstallationType.None, PSUtils.GetRemoteMachineRole(null));
        }

        [Fact]
        public void GetMachineRolesFollowsContext()
        {
            string context = "";
            // An empty context gives XDDDC and XDVDA. "DetectDeploymentType" adds XDConnector, and
            // "GetListOfDDCs" is cleared to "" by the call.
            Assert.Equal(new[] { InstallationType.XDDDC, InstallationType.XDVDA }, PSUtils.GetMachineRoles(null, true, ref context));

            context = "DetectDeploymentType";
            Assert.Equal(new[] { InstallationType.XDDDC, InstallationType.XDVDA, InstallationType.XDConnector },
                PSUtils.GetMachineRoles(null, true, ref context));

            context = "GetListOfDDCs";
            PSUtils.GetMachineRoles(null, true, ref context);
            Assert.Equal("", context);
        }
    }
}
