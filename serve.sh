#!/usr/bin/env bash
# Starts MyCart on http://127.0.0.1:PORT (nginx in front of fastcgi-mono-server4) in the foreground and stops both on exit.
# Usage: ./serve.sh PORT [FASTCGI_PORT]   (build first: dotnet build src/MyCart)
set -eu
port=${1:?usage: serve.sh PORT [FASTCGI_PORT]}
fcgi=${2:-$((port + 1))}
root=$(cd "$(dirname "$0")/src/MyCart" && pwd)
tmp=$(mktemp -d)
cat > "$tmp/nginx.conf" <<EOF
daemon off; pid $tmp/nginx.pid; error_log $tmp/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $tmp; fastcgi_temp_path $tmp; proxy_temp_path $tmp; uwsgi_temp_path $tmp; scgi_temp_path $tmp;
  server {
    listen 127.0.0.1:$port;
    location = / { rewrite ^ /Home/Index last; }
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param REQUEST_URI \$uri\$is_args\$args;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$fcgi;
    }
  }
}
EOF
fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:"$fcgi" &
mono_pid=$!
nginx -c "$tmp/nginx.conf" &
nginx_pid=$!
trap 'kill $mono_pid $nginx_pid 2>/dev/null; rm -rf "$tmp"' EXIT
trap 'exit 143' INT TERM
wait -n $mono_pid $nginx_pid
