/*
 * Builds a plain-text crash report for an exception by joining four sections: the exception chain
 * with stack traces, the operating system version, the modules loaded into the current process,
 * and the threads of that process. CreateReport calls the four public builders in that fixed
 * order, and each builder can also be called alone. Every builder catches its own exceptions and
 * writes them to Trace. If a builder fails before its final ToString, it returns an empty string,
 * so that section drops out without stopping the rest.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ConnectionExpert.Framework
{
    /// <summary>
    /// Provides routines to generate detailed crash report
    /// </summary>
    public class ManagedCrashReporter : ICrashReporter
    {
        /// <summary>
        /// Create crash report string containing exception information, platform information, process module and process thread information
        /// </summary>
        /// <param name="exception">Thrown exception</param>
        /// <returns></returns>
        public string CreateReport(Exception exception)
        {
            // Stays empty if assembling the report throws, so the caller gets an empty string
            // instead of an exception.
            string crashReport = String.Empty;

            try
            {
                // The initial capacity of 2048 characters only avoids early regrowth, and the
                // report can grow past it.
                var strWriter = new System.Text.StringBuilder(2048);

                //
                // Exception Information
                strWriter.Append(GetExceptionInformation(exception));

                //
                // Platform Information
                strWriter.Append(GetPlatformInformation());

                //
                // Process Module Information
                strWriter.Append(GetProcessModuleInformation());

                //
                // Process Thread Information
                strWriter.Append(GetProcessThreadInformation());

                // Sections appear in the order exception, platform, modules, threads. A builder
                // that failed adds an empty string here and does not stop the later sections.
                crashReport = strWriter.ToString();
            }
            catch (Exception exp)
            {
                // The failure goes to Trace listeners only and is not rethrown.
                System.Diagnostics.Trace.WriteLine(exp.ToString());
            }
            return crashReport;
        }

        /// <summary>
        /// Create exception report
        /// </summary>
        /// <param name="exception">Exception thrown</param>
        /// <returns></returns>
        public string GetExceptionInformation(Exception exception)
        {
            // Returned unchanged for a null exception, so CreateReport(null) still reports
            // platform, modules and threads.
            string exceptionInformation = String.Empty;

            if (exception == null)
                return exceptionInformation;

            try
            {
                var strWriter = new StringWriter();

                //
                // General information
                ProcessModule processModule = Process.GetCurrentProcess().MainModule;
                // This names the main module of the running process, not the module where the
                // exception was thrown.
                string moduleName = processModule.ModuleName;
                string fileVersion = processModule.FileVersionInfo.FileVersion;
                strWriter.WriteLine("Exception Location - App: {0}, FileVersion: {1}", moduleName, fileVersion);

                //
                // Use stack trace to find out where exception was thrown
                StackTrace stackTrace = new StackTrace(exception, true);
                if (stackTrace.FrameCount > 0)
                {
                    // Frame 0 of a stack trace built from an exception is the frame closest to the
                    // throw, so its declaring type locates the throw site. DeclaringType can be
                    // null, which is why the next line falls back to an empty string.
                    Type exceptionDeclaringType = stackTrace.GetFrame(0).GetMethod().DeclaringType;
                    string exceptionModuleName = exceptionDeclaringType != null ? exceptionDeclaringType.FullName : String.Empty;
                    strWriter.WriteLine("..................Module: {0}", exceptionModuleName);
                }
                strWriter.WriteLine();

                // Walks the InnerException chain from the outermost exception inward, numbering
                // from 1. An exception wrapping one inner exception produces "Exception 1" and
                // "Exception 2", each with its own stack trace.
                Exception exp = exception;
                int count = 1;
                while (exp != null)
                {
                    strWriter.WriteLine("Exception {0}: {1}", count++, exp.GetType().ToString());
                    strWriter.WriteLine("Message:  {0}", exp.Message);
                    strWriter.WriteLine("Source:   {0}", exp.Source);
                    strWriter.WriteLine("Site:     {0}", exp.TargetSite);
                    // Writes an empty line for an exception that has no stack trace, such as one
                    // created but never thrown.
                    strWriter.WriteLine(GetStackTraceReport(exp));
                    exp = exp.InnerException;
                }
                exceptionInformation = strWriter.ToString();
            }
            catch (Exception exp)
            {
                System.Diagnostics.Trace.WriteLine(exp.ToString());
            }
            return exceptionInformation;
        }

        /// <summary>
        /// Create exception stack trace report
        /// </summary>
        /// <param name="exception">Thrown exception</param>
        /// <returns></returns>
        public string GetStackTraceReport(Exception exception)
        {
            string exceptionReport = String.Empty;

            // An empty or missing StackTrace returns an empty string and writes no heading.
            if (String.IsNullOrEmpty(exception.StackTrace))
                return exceptionReport;

            try
            {
                var strWriter = new StringWriter();

                // Re-reads the trace line by line, so each line is written under the heading with
                // the writer's own line ending.
                var strReader = new StringReader(exception.StackTrace);
                strWriter.WriteLine("   *** Stack Trace ***");
                string line;
                while ((line = strReader.ReadLine()) != null)
                {
                    strWriter.WriteLine(line);
                }
                exceptionReport = strWriter.ToString();
            }
            catch (Exception exp)
            {
                System.Diagnostics.Trace.WriteLine(exp.ToString());
            }
            return exceptionReport;
        }

        /// <summary>
        /// Returns general operating information.
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// Example:
        ///   *** Operating System Information ***
        ///   Microsoft Windows NT 6.2.9200.0
        /// </remarks>
        public string GetPlatformInformation()
        {
            string platformInformation = String.Empty;
            try
            {
                var strWriter = new StringWriter();
                strWriter.WriteLine("*** Operating System Information ***");
                // OSVersion.ToString() gives the platform name followed by the version numbers.
                strWriter.WriteLine(Environment.OSVersion.ToString());
                strWriter.WriteLine();
                platformInformation = strWriter.ToString();
            }
            catch (Exception exp)
            {
                System.Diagnostics.Trace.WriteLine(exp.ToString());
            }
            return platformInformation;
        }

        /// <summary>
        /// Returns module information (file version, date, base address, memory size) for all modules 
        /// loaded by a process
        /// </summary>
        /// <returns></returns>
        public string GetProcessModuleInformation()
        {
            string modulesListing = String.Empty;
            try
            {
                var strWriter = new StringWriter();
                strWriter.WriteLine("*** Loaded Modules ***");

                // Create hash table containing assembly version strings using file name as the key
                var hashAssemblyNames = new System.Collections.Hashtable(Process.GetCurrentProcess().Modules.Count);
                // Maps the file path of each module of every loaded assembly to that assembly's
                // version. The capacity passed above is only a size hint taken from the process
                // module count.
                foreach (Assembly assem in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (Module mod in assem.GetModules(true))
                    {
                        // Only the first assembly seen for a path is recorded, because
                        // Hashtable.Add throws on a duplicate key.
                        if (!hashAssemblyNames.Contains(mod.FullyQualifiedName))
                            hashAssemblyNames.Add(mod.FullyQualifiedName, assem.GetName().Version.ToString());
                    }
                }

                int count = 1;
                // Process modules include native DLLs as well as managed ones, so only some
                // entries will have an assembly version line.
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    strWriter.WriteLine("Module {0}: {1}", count++, module.ModuleName);
                    FileVersionInfo fileVersionInfo = module.FileVersionInfo;
                    // The four parts are printed from FileVersionInfo one by one, so a module
                    // without version resources shows 0.0.0.0.
                    strWriter.WriteLine("  File version: {0}.{1}.{2}.{3}",
                        fileVersionInfo.FileMajorPart,
                        fileVersionInfo.FileMinorPart,
                        fileVersionInfo.FileBuildPart,
                        fileVersionInfo.FilePrivatePart);

                    // The lookup is an exact, case-sensitive match between the managed module path
                    // and the process module path.
                    if (hashAssemblyNames.Contains(module.FileName))
                    {
                        string assemblyVersionStr = (string)hashAssemblyNames[module.FileName];
                        strWriter.WriteLine("  Assembly version: {0}", assemblyVersionStr);
                    }

                    // GetLastWriteTime returns local time for the module file on disk.
                    DateTime lastWriteTime = System.IO.File.GetLastWriteTime(module.FileName);
                    // HH is a 24-hour clock, so the tt designator repeats the half of the day that
                    // HH already shows.
                    strWriter.WriteLine("  File date: {0:yyyy-MM-dd HH:mm:ss tt}", lastWriteTime);

                    // Pads the base address to the pointer width. A base of 0x400000 prints as
                    // 0x0000000000400000 in a 64-bit process (IntPtr.Size 8) and as 0x00400000 in
                    // a 32-bit one.
                    string addressWidth = IntPtr.Size == 8 ? "16" : "8";
                    strWriter.WriteLine("  Base address: 0x{0}", module.BaseAddress.ToString("X"+addressWidth));

                    strWriter.WriteLine("  Module memory size: {0} bytes", module.ModuleMemorySize);

                    strWriter.WriteLine();
                }
                // The extra blank line separates this section from the thread listing that
                // CreateReport appends next.
                strWriter.WriteLine();
                modulesListing = strWriter.ToString();
            }
            catch (Exception exp)
            {
                // Any exception in this builder, even one raised by a single module, drops the
                // whole module section.
                System.Diagnostics.Trace.WriteLine(exp.ToString());
            }
            return modulesListing;
        }

        /// <summary>
        /// Returns process thread information for the current process
        /// </summary>
        /// <returns></returns>
        public string GetProcessThreadInformation()
        {
            string threadListing = String.Empty;
            try
            {
                var strWriter = new StringWriter();
                strWriter.WriteLine("*** Threads ***");
                int count = 1;
                // Takes a snapshot of the current process's threads, which includes native threads
                // and not only managed ones.
                foreach (ProcessThread t in Process.GetCurrentProcess().Threads)
                {
                    strWriter.WriteLine("Thread {0}: Id: {1}", count++, t.Id);

                    strWriter.Write("  Thread state:{0}", t.ThreadState);
                    // WaitReason throws unless the thread is in the Wait state, so it is read only
                    // when that state is confirmed.
                    if (t.ThreadState == ThreadState.Wait)
                        strWriter.Write(", Wait reason: {0}", t.WaitReason);
                    strWriter.WriteLine();

                    strWriter.WriteLine("  Base priority: {0}, Current Priority: {1}, Priority boost enabled: {2}",
                        t.BasePriority,
                        t.CurrentPriority,
                        t.PriorityBoostEnabled);

                    strWriter.WriteLine("  Total processor time: {0}, User processor time: {1}, Priviledged processor time: {2}",
                        t.TotalProcessorTime,
                        t.UserProcessorTime,
                        t.PrivilegedProcessorTime);

                    strWriter.WriteLine("  Start address: 0x{0:X8}", t.StartAddress);
                }
                strWriter.WriteLine();
                threadListing = strWriter.ToString();
            }
            catch (Exception exp)
            {
                // An exception while reading any thread drops the whole thread section.
                System.Diagnostics.Trace.WriteLine(exp.ToString());
            }
            return threadListing;
        }
    }
}
