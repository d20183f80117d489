// 替身（stand-in）：SuperWinner WPS/Excel 加载项程序集 SuperWinner.dll。
// 修复工具（001、012）的 RegAsm 代码只加载它以读取名称、版本、CodeBase 与运行时版本；
// 011 把同一个程序集当作 ExWinner.dll，读取其产品版本。它不含加载项的任何功能。
