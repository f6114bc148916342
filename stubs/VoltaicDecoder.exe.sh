#!/bin/bash
# Stand-in for lib/VoltaicDecoder.exe, the program's H.264 decoder: "-i IN -o OUT" decodes the
# elementary video IN to raw YUV 4:2:0 in OUT, a file or the pipe (pipe\NAME is the FIFO
# pipe/NAME here), with Debian's ffmpeg, and prints "Percentage = N.N" lines as it goes.
native() {
    local path="${1#\\\\.\\}"
    path="${path#\\.\\}"
    path="${path#[A-Za-z]:}"
    echo "${path//\\//}"
}
while [ $# -gt 0 ]; do
    case "$1" in
        -i) in=$(native "$2"); shift ;;
        -o) out=$(native "$2"); shift ;;
    esac
    shift
done
if [[ "$out" == pipe/* ]]; then
    mkdir -p pipe
    [ -p "$out" ] || mkfifo "$out"
    # Opened here, so that the reader sees the pipe end even when ffmpeg fails before writing.
    exec 3>"$out"
    out=pipe:3
fi
frames=$(ffprobe -v error -f h264 -count_packets -select_streams v:0 -show_entries stream=nb_read_packets -of csv=p=0 "$in")
[ "${frames:-0}" -gt 0 ] 2>/dev/null || frames=1
exec ffmpeg -nostdin -y -v error -nostats -f h264 -i "$in" -f rawvideo -pix_fmt yuv420p -progress pipe:1 "$out" \
    > >(exec 3>&-; while IFS='=' read -r key value; do
            [ "$key" = frame ] && tenths=$(( value * 1000 / frames > 1000 ? 1000 : value * 1000 / frames )) &&
                echo "Percentage = $(( tenths / 10 )).$(( tenths % 10 ))"
        done)
