#!/bin/bash
# Stands in for the two USB cameras (wide and close-up): makes, once, looping clips in /tmp/prw-cams that
# show QR labels of tracking numbers (VN100000001..3, 5 s each, then 25 s without a label), which
# appsettings Camera:WideInput / CloseUpInput read through FFmpeg like a device. Needs qrencode, ffmpeg.
dir=/tmp/prw-cams
[ -f $dir/wide.mp4 ] && [ -f $dir/close.mp4 ] && exit 0
mkdir -p $dir && cd $dir || exit 1
for n in 1 2 3; do qrencode -s 8 -m 4 -o qr$n.png "VN10000000$n" || exit 1; done
# wide: small label on a desk-coloured scene with a moving test pattern; close-up: the label large
ffmpeg -v error -y -loop 1 -t 5 -i qr1.png -loop 1 -t 5 -i qr2.png -loop 1 -t 5 -i qr3.png \
  -f lavfi -i testsrc2=s=320x180:r=25:d=40 -filter_complex \
  "[0][1][2]concat=n=3,fps=25,tpad=stop_duration=25:color=white,split[a][b];[a]scale=260:-1:flags=neighbor,pad=1280:720:600:300:0x8b6f47[w];[w][3]overlay=60:60,format=yuv420p[wide];[b]scale=600:-1:flags=neighbor,pad=1280:720:-1:-1:white,format=yuv420p[close]" \
  -map "[wide]" -c:v libx264 -preset veryfast tmp_wide.mp4 -map "[close]" -c:v libx264 -preset veryfast tmp_close.mp4 &&
  mv tmp_wide.mp4 wide.mp4 && mv tmp_close.mp4 close.mp4
