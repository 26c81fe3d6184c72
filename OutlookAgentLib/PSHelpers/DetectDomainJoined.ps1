# Reads the device's join state from "dsregcmd /status" and hands it back to GetDSRegStatus as a
# PSOutput whose properties are the join fields, each "YES" or "NO".
$result = New-Object OutlookAgentLib.PSHelpers.PSOutput
$fields = 'AzureAdJoined', 'DomainJoined', 'EnterpriseJoined', 'WorkplaceJoined', 'IsDeviceJoined', 'IsUserAzureAD'
try {
    $status = & dsregcmd /status
    foreach ($line in $status) {
        if ($line -match '^\s*(\w+)\s*:\s*(\S+)\s*$' -and $fields -contains $Matches[1]) {
            $result.SetProperty($Matches[1], $Matches[2])
        }
    }
}
catch {
    $result.ResultCode = 1
    $result.Log = $_.Exception.Message
}
$result
