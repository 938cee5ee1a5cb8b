# Stand-in for the telemetry service's call-home cmdlets, which are only installed with the
# service on Windows. PowerShell loads it by module autoloading through PSModulePath; the settings
# come from CallHome in the JSON file named by the environment variable STUB_STATE.

function Get-ObrotroCallHome
{
    $callHome = (Get-Content -Raw $env:STUB_STATE | ConvertFrom-Json).CallHome
    [PSCustomObject]@{ IsEnabled = [bool]$callHome.IsEnabled }
}

function Get-ObrotroCallHomeSchedule
{
    $callHome = (Get-Content -Raw $env:STUB_STATE | ConvertFrom-Json).CallHome
    [PSCustomObject]@{
        UploadFrequency = $callHome.UploadFrequency
        DayOfWeek = $callHome.DayOfWeek
        StartTime = [TimeSpan]$callHome.StartTime
    }
}
