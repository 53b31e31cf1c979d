// Reads the log4net section of ConnectionExpert.VisaUsageMonitor.exe.config for the logger "MyLogger".
[assembly: log4net.Config.XmlConfigurator]
