#!/bin/bash
# Stand-in for lib/ffmpeg.exe, the Windows build of ffmpeg the program starts: hands on to
# Debian's ffmpeg. Windows paths become native ones (a backslash is a slash, a drive letter is
# dropped, \\.\pipe\NAME is the FIFO pipe/NAME here), and options that today's ffmpeg dropped
# are translated (-deinterlace is the yadif filter, -b the video bit rate, and -r and -s given
# before an input that isn't raw video set the output's rate and size).
args=(-nostdin -y -hide_banner)
pending=()
output_options=()
while [ $# -gt 0 ]; do
    case "$1" in
        -deinterlace) args+=(-vf yadif) ;;
        -b) args+=(-b:v "$2"); shift ;;
        -r|-s) pending+=("$1" "$2"); shift ;;
        -i)
            if [[ "$2" == *.yuv ]]; then
                args+=("${pending[@]}")
            else
                output_options+=("${pending[@]}")
            fi
            pending=()
            args+=(-i) ;;
        *\\*)
            path="${1#\\\\.\\}"
            path="${path#\\.\\}"
            path="${path#[A-Za-z]:}"
            path="${path//\\//}"
            if [[ "$path" == pipe/* ]]; then
                mkdir -p pipe
                [ -p "$path" ] || mkfifo "$path"
            fi
            args+=("$path") ;;
        *) args+=("$1") ;;
    esac
    shift
done
# The last argument is the output.
exec ffmpeg "${args[@]:0:${#args[@]}-1}" "${output_options[@]}" "${pending[@]}" "${args[-1]}"
