#!/usr/bin/env bash
# Stand-in for a SharePoint 2013 web front end, which can't be had here: builds the web root
# (WebRoot.csproj => web/root), writes the registry key of an installed SharePoint SKU, and serves
# the site on http://127.0.0.1:8080 (the sample farm's web application) with Mono's
# fastcgi-mono-server4 behind nginx. SHAREPOINT_FARM defaults to the sample farm; what the code
# logs goes to web/eventlog. Ctrl-C stops both servers.
set -euo pipefail
repo=$(cd "$(dirname "$0")/../../.." && pwd)
web=$repo/web
export SHAREPOINT_FARM=${SHAREPOINT_FARM:-$repo/stubs/SharePoint/farm.xml}
export MONO_EVENTLOG_TYPE=local:$web/eventlog MONO_REGISTRY_PATH=$web/registry
mkdir -p "$web/run" "$web/eventlog" "$web/registry"

dotnet build "$repo/stubs/SharePoint/Web/WebRoot.csproj" -nologo -v q
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0\WSS\InstalledProducts").SetValue("90150000-110D-0000-1000-0000000FF1CE", "C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C");'

cat > "$web/run/nginx.conf" <<EOF
daemon off;
pid $web/run/nginx.pid;
error_log $web/run/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $web/run/body; fastcgi_temp_path $web/run/fastcgi; proxy_temp_path $web/run/proxy;
    uwsgi_temp_path $web/run/uwsgi; scgi_temp_path $web/run/scgi;
    server {
        listen 127.0.0.1:8080;
        root $web/root;
        location / {
            fastcgi_pass 127.0.0.1:9009;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
EOF

fastcgi-mono-server4 /applications=/:"$web/root" /socket=tcp:127.0.0.1:9009 &
trap 'kill $!' EXIT
echo "http://127.0.0.1:8080/_layouts/15/NorraNo/PageMainSite.aspx (Ctrl-C stops)"
nginx -c "$web/run/nginx.conf"
