# Stand-in for the Windows host's WMI, CIM and service manager, which this machine lacks.
# PowerShell loads it by module autoloading through PSModulePath; the machine's state comes from
# the JSON file named by the environment variable STUB_STATE.

function Get-WmiObject
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Class)

    if ($Class -ne 'Win32_OperatingSystem')
    {
        Write-Error "Invalid class `"$Class`""
        return
    }
    $osName = (Get-Content /etc/os-release | ConvertFrom-StringData).PRETTY_NAME.Trim('"')
    # Windows puts its folder and boot partition after a '|' in the name.
    [PSCustomObject]@{ Name = "$osName|/"; Version = [Environment]::OSVersion.Version }
}

function Get-CimInstance
{
    param([string]$Class)

    (Get-Content -Raw $env:STUB_STATE | ConvertFrom-Json).ComputerSystem
}

function Invoke-WmiMethod
{
    [CmdletBinding()]
    param([string]$Path, [string]$Name, [string]$ComputerName)

    if ($ComputerName -in 'localhost', '127.0.0.1', [Environment]::MachineName)
    {
        [PSCustomObject]@{ ReturnValue = 0 }
    }
    else
    {
        Write-Error 'The RPC server is unavailable.'
    }
}

function Get-Service
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name)

    $services = (Get-Content -Raw $env:STUB_STATE | ConvertFrom-Json).Services
    foreach ($serviceName in $(if ($Name) { $Name } else { $services }))
    {
        if ($serviceName -in $services)
        {
            [PSCustomObject]@{ Name = $serviceName; Status = 'Running' }
        }
        else
        {
            Write-Error "Cannot find any service with service name '$serviceName'."
        }
    }
}
