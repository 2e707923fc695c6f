# Request handling of the LAN-Share-Tool local agent: the status API and the files of the web page.
$pages = @{ '/' = 'index.html', 'text/html'; '/app.js' = 'app.js', 'application/javascript'; '/styles.css' = 'styles.css', 'text/css' }

function Invoke-LanShareRequest($Context, $Version, $WebRoot) {
    $path = $Context.Request.Url.AbsolutePath
    $page = $pages[$path]
    if ($path -eq '/v1/status') {
        # Setup scans the text for "version":" with no space after the colon.
        $Context.Response.ContentType = 'application/json'
        $body = [Text.Encoding]::UTF8.GetBytes((@{ version = $Version } | ConvertTo-Json -Compress))
    } elseif ($page) {
        $Context.Response.ContentType = $page[1] + '; charset=utf-8'
        $body = [IO.File]::ReadAllBytes((Join-Path $WebRoot $page[0]))
    } else {
        $Context.Response.StatusCode = 404
        $body = [byte[]]@()
    }
    $Context.Response.Close($body, $false)
}

Export-ModuleMember -Function Invoke-LanShareRequest
