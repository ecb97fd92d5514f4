# Stand-in for the API server that Test-APIToken pings (the real one cannot be had here).
# Answers GET <Prefix>ping with 200 when the request's token header holds a token of the database
# whose ValidUntil is empty or later than now, and with 401 otherwise. Stop it with Ctrl+C.
#   dotnet pwsh stubs/ApiTokenServer.ps1 -DatabaseFile ./t.json -Prefix http://127.0.0.1:8080/
param(
    [string]$DatabaseFile = 'tokens.json',
    [string]$Prefix = 'http://127.0.0.1:8080/',
    [string]$TokenHeader = 'X-API-Token',
    [string]$ModulePath = (Join-Path $PSScriptRoot '../src/PS/BelveZa.Security/bin/Debug/netstandard2.0/BelveZa.Security.dll')
)
Import-Module $ModulePath
$listener = [System.Net.HttpListener]::new()
$listener.Prefixes.Add($Prefix)
$listener.Start()
Write-Host "Serving $DatabaseFile on ${Prefix}ping"
try {
    while ($listener.IsListening) {
        $context = $listener.GetContext()
        $request = $context.Request
        $code = $request.Headers[$TokenHeader]
        $now = Get-Date
        $valid = (Open-APITokenDatabase -FileName $DatabaseFile).Tokens |
            Where-Object { $_.Token -eq $code -and ($null -eq $_.ValidUntil -or $_.ValidUntil -gt $now) }
        if ($request.HttpMethod -eq 'GET' -and $request.Url.AbsolutePath -eq ([uri]$Prefix).AbsolutePath + 'ping' -and $code -and $valid) {
            $context.Response.StatusCode = 200
            $body = [System.Text.Encoding]::UTF8.GetBytes('pong')
        }
        else {
            $context.Response.StatusCode = 401
            $body = [System.Text.Encoding]::UTF8.GetBytes('unauthorized')
        }
        $context.Response.OutputStream.Write($body, 0, $body.Length)
        $context.Response.Close()
    }
}
finally {
    $listener.Stop()
}
