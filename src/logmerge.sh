#!/bin/bash
# 合并系统日志（日志目录下的 syslog、messages、secure、auth.log）到当前目录的 data.txt，每行一条。
# 日志目录默认为 /var/log，可由环境变量 LOG_DIR 指定。
LOG_DIR="${LOG_DIR:-/var/log}"
: > data.txt
for name in syslog messages secure auth.log
do
    if [ -f "$LOG_DIR/$name" ]; then
        # 末行没有换行时补上，免得与下一个文件的首行连在一起
        sed -e '$a\' "$LOG_DIR/$name" >> data.txt
    fi
done
