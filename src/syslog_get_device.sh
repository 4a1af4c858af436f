#!/bin/bash
# 将设备类型（uname -s）写入脚本所在目录的 syslog_devicetype.txt
uname -s > "$(dirname "$0")/syslog_devicetype.txt"
