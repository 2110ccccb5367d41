SyteVia.ClientUpdater.WaitForExecutablesExitProcess.exe %*
