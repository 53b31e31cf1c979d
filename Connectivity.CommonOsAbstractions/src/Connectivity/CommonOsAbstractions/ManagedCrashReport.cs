/*
 * Builds a plain-text crash report for an exception from four sections: the exception chain with
 * stack traces, the OS version, every module loaded in the process, and every thread. Each section
 * catches its own failures, writes them to Trace and returns an empty string, so CreateReport
 * still joins whichever sections succeeded. The section methods are public and can also be called
 * on their own.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Connectivity.CommonOsAbstractions
{
    // no instances of this class should be created, static members only.
    // this class is not meant to be thread safe, static members only.
    internal static class ManagedCrashReport
    {
        public static string CreateReport(Exception exception)
        {
            string report = string.Empty;
            try
            {
                // Only an initial capacity; the builder grows as needed for long module lists.
                System.Text.StringBuilder reportBuilder = new System.Text.StringBuilder(2048);

                reportBuilder.Append(GetExceptionInformation(exception));
                reportBuilder.Append(GetPlatformInformation());
                reportBuilder.Append(GetProcessModuleInformation());
                reportBuilder.Append(GetProcessThreadInformation());

                report = reportBuilder.ToString();
            }
            catch (Exception _exc)
            {
                Trace.WriteLine(_exc.ToString());
            }

            return report;
        }


        public static string GetExceptionInformation(Exception exception)
        {
            string report = string.Empty;
            // A null exception gives an empty section and leaves the rest of the report intact.
            if (exception == null) { return report; }
            try
            {
                StringWriter sw = new StringWriter();

                Process currentProcess = Process.GetCurrentProcess();
                // Names the main executable and its file version, which can differ from the module
                // that threw.
                ProcessModule appModule = currentProcess.MainModule;
                String appName = appModule.ModuleName;
                String version = appModule.FileVersionInfo.FileVersion;

                sw.WriteLine("Exception Location - App: {0}, FileVersion: {1}", appName, version);

                // Frame 0 is where the outermost exception was thrown, and its declaring type is
                // reported as the module.
                StackTrace st = new StackTrace(exception, true);
                if (st.FrameCount > 0)
                {
                    Type declaringType = st.GetFrame(0).GetMethod().DeclaringType;
                    string location = declaringType != null ? declaringType.FullName : String.Empty;
                    sw.WriteLine("..................Module: {0}", location);
                }
                sw.WriteLine();

                int i = 1;
                // Walks the inner-exception chain, numbering from 1: an exception wrapping one
                // inner exception gives "Exception 1" and "Exception 2", each with its own stack
                // trace.
                for (Exception ex = exception; ex != null; ex = ex.InnerException)
                {
                    sw.WriteLine("Exception {0}: {1}", i++, ex.GetType().ToString());
                    sw.WriteLine("Message:  {0}", ex.Message);
                    sw.WriteLine("Source:   {0}", ex.Source);
                    sw.WriteLine("Site:     {0}", ex.TargetSite);
                    sw.WriteLine(GetStackTraceReport(ex));
                }

                report = sw.ToString();
            }
            catch (Exception _exc)
            {
                Trace.WriteLine(_exc.ToString());
            }

            return report;
        }

        public static string GetStackTraceReport(Exception exception)
        {
            string report = string.Empty;
            // An exception that was never thrown has no stack trace, so this section is empty for
            // it.
            if (string.IsNullOrEmpty(exception.StackTrace)) { return report; }
            try
            {
                StringWriter sw = new StringWriter();
                // Copies the trace line by line under a heading, so its line breaks become the
                // writer's own.
                StringReader reader = new StringReader(exception.StackTrace);

                sw.WriteLine("   *** Stack Trace ***");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    sw.WriteLine(line);
                }

                report = sw.ToString();
            }
            catch (Exception _exc)
            {
                Trace.WriteLine(_exc.ToString());
            }

            return report;
        }

        public static string GetPlatformInformation()
        {
            string report = string.Empty;
            try
            {
                StringWriter sw = new StringWriter();

                sw.WriteLine("*** Operating System Information ***");
                sw.WriteLine(Environment.OSVersion.ToString());

                sw.WriteLine();
                report = sw.ToString();
            }
            catch (Exception _exc)
            {
                Trace.WriteLine(_exc.ToString());
            }

            return report;
        }

        public static string GetProcessModuleInformation()
        {
            string report = string.Empty;
            try
            {
                StringWriter sw = new StringWriter();

                sw.WriteLine("*** Loaded Modules ***");

                // Maps each managed module's full path to its assembly version; the process module
                // count is only a capacity hint. When two assemblies list the same path, the first
                // one seen is kept.
                Hashtable moduleName2AssemblyVersion = new Hashtable(Process.GetCurrentProcess().Modules.Count);
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (System.Reflection.Module mdl in asm.GetModules(true))
                    {
                        if (!moduleName2AssemblyVersion.Contains(mdl.FullyQualifiedName))
                        {
                            moduleName2AssemblyVersion.Add(mdl.FullyQualifiedName, asm.GetName().Version.ToString());
                        }
                    }
                }

                int i = 1;
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    sw.WriteLine("Module {0}: {1}", i++, module.ModuleName);

                    FileVersionInfo itemInfo = module.FileVersionInfo;
                    sw.WriteLine("  File version: {0}.{1}.{2}.{3}", itemInfo.FileMajorPart,
                             itemInfo.FileMinorPart, itemInfo.FileBuildPart, itemInfo.FilePrivatePart);
                    // Native modules are not in the map, so only managed modules get an assembly
                    // version line.
                    if (moduleName2AssemblyVersion.Contains(module.FileName))
                    {
                        string assemblyVersion = (string)moduleName2AssemblyVersion[module.FileName];
                        sw.WriteLine("  Assembly version: {0}", assemblyVersion);
                    }

                    DateTime fileDateTime = File.GetLastWriteTime(module.FileName);
                    sw.WriteLine("  File date: {0:yyyy-MM-dd HH:mm:ss tt}", fileDateTime);

                    // Pads the base address to pointer width: 16 hex digits in a 64-bit process
                    // and 8 in a 32-bit one.
                    string address = IntPtr.Size == 8 ? "16" : "8";
                    sw.WriteLine("  Base address: 0x{0}", module.BaseAddress.ToString("X" + address));
                    sw.WriteLine("  Module memory size: {0} bytes", module.ModuleMemorySize);

                    sw.WriteLine();
                }
                sw.WriteLine();

                report = sw.ToString();
            }
            catch (Exception _exc)
            {
                Trace.WriteLine(_exc.ToString());
            }

            return report;
        }

        public static string GetProcessThreadInformation()
        {
            string report = string.Empty;
            try
            {
                StringWriter sw = new StringWriter();

                sw.WriteLine("*** Threads ***");

                int i = 1;
                foreach (ProcessThread item in Process.GetCurrentProcess().Threads)
                {
                    sw.WriteLine("Thread {0}: Id: {1}", i++, item.Id);
                    sw.Write("  Thread state:{0}", item.ThreadState);

                    // WaitReason can be read only while the thread is waiting; reading it in any
                    // other state throws.
                    if (item.ThreadState == System.Diagnostics.ThreadState.Wait)
                    {
                        sw.Write(", Wait reason: {0}", item.WaitReason);
                    }
                    sw.WriteLine();
                    sw.WriteLine("  Base priority: {0}, Current Priority: {1}, Priority boost enabled: {2}", item.BasePriority, item.CurrentPriority, item.PriorityBoostEnabled);
                    sw.WriteLine("  Total processor time: {0}, User processor time: {1}, Priviledged processor time: {2}",
                             item.TotalProcessorTime, item.UserProcessorTime, item.PrivilegedProcessorTime);
                    sw.WriteLine("  Start address: 0x{0:X8}", item.StartAddress);
                }
                sw.WriteLine();

                report = sw.ToString();
            }
            catch (Exception _exc)
            {
                Trace.WriteLine(_exc.ToString());
            }

            return report;
        }
    }
}
