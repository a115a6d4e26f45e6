#!/usr/bin/env bash
# 启动本页面：SQL Server 替身（stubs/）、fastcgi-mono-server4 和 nginx，页面在 http://127.0.0.1:${PORT:-8080}/Base/imageUpload/imagesShow.aspx
# 留在前台，Ctrl-C 时结束它启动的进程。
set -eu
ROOT=$(cd "$(dirname "$0")" && pwd)
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
RUN=$ROOT/run
mkdir -p "$RUN"
dotnet build "$ROOT/src/imagesShow.csproj" -v q -nologo
[ "$RUN/sqlServerStandIn.exe" -nt "$ROOT/stubs/sqlServerStandIn.cs" ] || mcs -nologo -out:"$RUN/sqlServerStandIn.exe" -r:System.Data -r:Mono.Data.Sqlite "$ROOT/stubs/sqlServerStandIn.cs"
sed -e "s|@ROOT@|$ROOT|; s|@PORT@|$PORT|; s|@FASTCGI_PORT@|$FASTCGI_PORT|" "$ROOT/nginx.conf" > "$RUN/nginx.conf"
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap 'exit 130' INT TERM
mono "$RUN/sqlServerStandIn.exe" "$RUN/SysBase.db" "$ROOT/sql/SysBase.sql" &
fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" &
nginx -p "$RUN" -e "$RUN/error.log" -c "$RUN/nginx.conf" &
echo "http://127.0.0.1:$PORT/Base/imageUpload/imagesShow.aspx"
wait
