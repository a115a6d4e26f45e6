#!/usr/bin/env bash
# 在后台构建并启动站点（./start.sh），通过 nginx 运行 tests/ 中的测试，再停止所启动的进程；以测试的结果退出
set -u
cd "$(dirname "$0")"
export PORT=${PORT:-8080}
mkdir -p run
./start.sh > run/start.log 2>&1 &
pid=$!
for i in $(seq 120); do
    kill -0 $pid 2>/dev/null || break
    curl -sf -o /dev/null "http://127.0.0.1:$PORT/Base/imageUpload/imagesShow.aspx" && break
    sleep 1
done
dotnet test tests/ImagesShow.Tests.csproj
status=$?
kill $pid
wait $pid
exit $status
