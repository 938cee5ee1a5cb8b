# Detects this machine's roles from its installed services and prints one string:
# <server roles>|<DDC list>|<agent roles>, the roles separated by commas.
$DetectConnector = $false

$serverRoles = @()
if (Get-Service -Name ObrotroBrokerService -ErrorAction SilentlyContinue) { $serverRoles += 'DDC' }
if (Get-Service -Name ObrotroStoreFront -ErrorAction SilentlyContinue) { $serverRoles += 'SF' }
if (Get-Service -Name ObrotroStreamService -ErrorAction SilentlyContinue) { $serverRoles += 'PVS' }

$agentRoles = @()
$listOfDDCs = ''
if (Get-Service -Name ObrotroDesktopService -ErrorAction SilentlyContinue)
{
    $agentRoles += 'VDA'
    $listOfDDCs = (Get-ItemProperty -Path 'HKLM:\SOFTWARE\Obrotro\VirtualDesktopAgent' -Name ListOfDDCs -ErrorAction SilentlyContinue).ListOfDDCs
}
if ($DetectConnector -and (Get-Service -Name ObrotroCloudConnector -ErrorAction SilentlyContinue)) { $agentRoles += 'Connector' }

($serverRoles -join ',') + '|' + $listOfDDCs + '|' + ($agentRoles -join ',')
