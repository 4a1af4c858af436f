@echo off
rem 将设备类型写入脚本所在目录的 syslog_devicetype.txt（经由 syslog_info.txt）
ver > "%~dp0syslog_info.txt"
for /f "usebackq tokens=2" %%i in ("%~dp0syslog_info.txt") do echo %%i> "%~dp0syslog_devicetype.txt"
