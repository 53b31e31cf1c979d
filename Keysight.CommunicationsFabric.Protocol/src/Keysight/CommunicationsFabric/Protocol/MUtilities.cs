/*
 * Static helpers for the communication layer: a timeout diagnosis that probes a fixed sequence of
 * services and reports the first failure, wrappers that wait for a service to become ready,
 * password hashing that packs a user's salted credentials into an ArgMap, a routine that forces
 * the invariant culture, and a pair of routines that truncate and rebuild long arrays inside
 * nested ArgMap and IList structures. ShortenArrays replaces each array longer than ten elements
 * with an ArgList of its first ten values plus a marker string holding the type name and original
 * length. RestoreArrays parses that marker back with ShortenedArrayPattern and rebuilds an array
 * of the original length, so only the first ten values survive and the rest hold the element
 * type's default. One PasswordHasher is created on first use and shared by the hashing methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    internal static partial class MUtilities
    {
        /// <summary>
        /// Parses the marker string that ShortenArrays appends. For example, "... type=Int32[],
        /// length=25" gives group 1 "Int32" (the element type name, cut off at the bracket) and
        /// group 2 "25" (the original length). The leading dots are regex wildcards, so any three
        /// characters are accepted there.
        /// </summary>
        private static readonly Regex ShortenedArrayPattern = new Regex("^... \\w+\\=(\\w+)\\[.+\\=(\\d+)$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Created on first use by HashLocalUserParameters or PreHashPassword and then reused, so
        /// every hash made in this process reads its Salt from the same instance.
        /// </summary>
        private static PasswordHasher passwordHasher;

        /// <summary>
        /// Runs the diagnosis against the process-wide CommunicationManager.Instance.
        /// </summary>
        public static DiagnoseTimeoutError DiagnoseTimeout(string serviceName)
        {
            return DiagnoseTimeout(serviceName, CommunicationManager.Instance);
        }

        /// <summary>
        /// This method diagnoses why the call service management frame work failed to find a particular service.  Although it
        /// takes at service as parameter, currently it does not test whether the service exist or not.  It just simply run a few
        /// tests using the call mechanism to see if there is any problem with communication.
        /// </summary>
        /// <param name="unresponsiveServiceName">Name of a service in the system, such as "Trigger". It will be used by diagnostic routine.</param>
        /// <param name="communicationManager">The communication manager.</param>
        /// <returns>An enumeration specifies underlying problem.</returns>
        public static DiagnoseTimeoutError DiagnoseTimeout(string unresponsiveServiceName, ICommunicationManager communicationManager)
        {
            if (communicationManager == null)
            {
                throw new ArgumentNullException("communicationManager");
            }

            Logger logger = LogManager.GetLogger("DiagnoseTimeout");
            // The probes run in this order and go from near to far: a local debug service, then
            // the mManager service, then the service that timed out. The last probe has no
            // operation id, so it is only looked up and never called, and its not-available error
            // is never used.
            IList<ServiceProbe> testsInfo = new List<ServiceProbe>
            {
                new ServiceProbe("<debug>", "Counters", DiagnoseTimeoutError.LocalNotFound, DiagnoseTimeoutError.LocalNotAvailable),
                new ServiceProbe("mManager", "<echo>", DiagnoseTimeoutError.WindowsServiceNotFound, DiagnoseTimeoutError.WindowsServiceNotAvailable),
                new ServiceProbe(unresponsiveServiceName, null, DiagnoseTimeoutError.ServerNotFound, DiagnoseTimeoutError.ServerNotFound)
            };

            CommunicationDirectory directory = CommunicationDirectory.GetInstance(communicationManager);

            DiagnoseTimeoutError finalResult = DiagnoseTimeoutError.NoError;

            // Every probe runs even after one fails, so all outcomes are logged, but only the
            // first failure is kept. For example, if the local probe's call fails and the named
            // service is also missing, the result is LocalNotAvailable.
            foreach (ServiceProbe testInfo in testsInfo)
            {
                string serviceNameToTest = testInfo.ServiceName;
                try
                {
                    logger.Error(string.Format(
                        CultureInfo.InvariantCulture,
                        "Determining if service '{0}' is available",
                        serviceNameToTest));

                    IMServiceDescription description = directory.FindServiceByName(serviceNameToTest, "service");
                    // A null description means the directory has no entry for the name. This is
                    // reported as the probe's not-found error, and the call step is skipped.
                    if (description == null)
                    {
                        logger.Error(string.Format(
                            CultureInfo.InvariantCulture,
                            "Could not find service '{0}'",
                            serviceNameToTest));
                        if (finalResult == DiagnoseTimeoutError.NoError)
                        {
                            finalResult = testInfo.NotFoundError;
                        }

                        continue;
                    }

                    logger.Error(string.Format(
                        CultureInfo.InvariantCulture,
                        "Found service '{0}'",
                        serviceNameToTest));

                    string operationIdToTest = testInfo.OperationId;
                    // Probes that have an operation id go on to make a real call. This separates
                    // "registered but unreachable" from "not registered".
                    if (operationIdToTest != null)
                    {
                        logger.Error(string.Format(
                            CultureInfo.InvariantCulture,
                            "Attempting to call service '{0}' with opId '{1}'",
                            serviceNameToTest,
                            operationIdToTest));

                        string serviceHost = description.Node;
                        try
                        {
                            // The call is sent to the node recorded in the directory entry with an
                            // empty argument map. It counts as failed if it throws, which includes
                            // going past the 2000 ms limit.
                            communicationManager.CallWait(serviceHost, serviceNameToTest, operationIdToTest, new ArgMap(), 2000L);
                            logger.Error(string.Format(
                                CultureInfo.InvariantCulture,
                                "Call to service '{0}' succeeded, host = '{1}'",
                                serviceNameToTest,
                                serviceHost));
                        }
                        catch (Exception exception)
                        {
                            logger.Error(string.Format(
                                CultureInfo.InvariantCulture,
                                "Call to service '{0}' failed, host = '{1}'",
                                serviceNameToTest,
                                serviceHost), exception);
                            if (finalResult == DiagnoseTimeoutError.NoError)
                            {
                                finalResult = testInfo.NotAvailableError;
                            }

                            continue;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failure during lookup or logging is only logged. It does not change
                    // finalResult, so that probe counts as passed.
                    logger.Error(string.Format(
                        CultureInfo.InvariantCulture,
                        "Attempt to retrieve info failed, service = '{0}'",
                        serviceNameToTest), exception);
                }
            }

            // NoError only when every lookup that returned normally found its service and every
            // attempted call succeeded.
            return finalResult;
        }

        /// <summary>
        /// Passes a null communication manager through to
        /// CommunicationDirectory.WaitForServiceReady.
        /// </summary>
        public static bool WaitForServiceReady(string serviceName, long timeoutMilliseconds)
        {
            return WaitForServiceReady(serviceName, timeoutMilliseconds, null);
        }

        /// <summary>
        /// Waits for the specified service to be active until the specified timeout.
        /// </summary>
        /// 
        /// <param name="serviceName">The service name to use.</param>
        /// <param name="timeoutMilliseconds">The timeout (in ms).</param>
        /// <param name="communicationManager">The communication manager.</param>
        /// 
        /// <returns>
        ///     True if the service was found and is active before the specified timeout, otherwise false.
        /// </returns>
        public static bool WaitForServiceReady(string serviceName, long timeoutMilliseconds, ICommunicationManager communicationManager)
        {
            return CommunicationDirectory.WaitForServiceReady(serviceName, null, timeoutMilliseconds, communicationManager);
        }

        /// <summary>
        /// Hash local user parameters for WindowsAuthenticationService.AddUser or WindowsAuthenticationService.ChangePassword methods.
        /// </summary>
        public static ArgMap HashLocalUserParameters(string user, string password)
        {
            return HashLocalUserParameters(user, password, true);
        }

        /// <summary>
        /// Hash local user parameters for WindowsAuthenticationService.AddUser or WindowsAuthenticationService.ChangePassword methods.
        /// </summary>
        public static ArgMap HashLocalUserParameters(string user, string password, bool enabled)
        {
            // The string password is copied character by character into a SecureString so it can
            // go through the SecureString overload. A null password is first treated as empty.
            SecureString secure = new SecureString();
            char[] passwordChars = (password ?? string.Empty).ToCharArray();
            foreach (char c in passwordChars)
            {
                secure.AppendChar(c);
            }

            // Zeroes the temporary character copy. The caller's string itself is left as it was.
            Array.Clear(passwordChars, 0, passwordChars.Length);

            // A null password becomes a null SecureString rather than an empty one, so the result
            // then carries no salt or hash entries.
            return HashLocalUserParameters(user, password == null ? null : secure, enabled);
        }

        /// <summary>
        /// Hash local user parameters for WindowsAuthenticationService.AddUser or WindowsAuthenticationService.ChangePassword methods.
        /// </summary>
        public static ArgMap HashLocalUserParameters(string user, SecureString password)
        {
            return HashLocalUserParameters(user, password, true);
        }

        /// <summary>
        /// Hash local user parameters for WindowsAuthenticationService.AddUser or WindowsAuthenticationService.ChangePassword methods.
        /// </summary>
        public static ArgMap HashLocalUserParameters(string user, SecureString password, bool enabled)
        {
            // The result always holds localUsername and localEnabled. The keys salt, saltedPw and
            // i are added only when a password is given.
            ArgMap result = new ArgMap {{"localUsername", user}};
            if (password != null)
            {
                // The hasher is created lazily, and the same instance serves later calls.
                if (passwordHasher == null)
                {
                    passwordHasher = new PasswordHasher();
                }

                string salt = passwordHasher.Salt;
                result["salt"] = salt;
                result["saltedPw"] = passwordHasher.PasswordToBytes(password, salt, 16, true);
                // The key "i" carries the same 16 that was passed as PasswordToBytes' third
                // argument, so the receiver sees the value the hash was made with.
                result["i"] = 16;
            }

            result["localEnabled"] = enabled;
            return result;
        }

        public static string PreHashPassword(string password)
        {
            if (passwordHasher == null)
            {
                passwordHasher = new PasswordHasher();
            }

            return passwordHasher.PreHashPassword(password);
        }

        /// <summary>
        /// Sets the invariant culture on the current thread, then uses reflection to write
        /// non-public static CultureInfo fields named like user-default culture holders.
        /// </summary>
        internal static void SetInvariantCulture()
        {
            Type type = typeof(CultureInfo);
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;

            Thread currentThread = Thread.CurrentThread;
            currentThread.CurrentCulture = invariantCulture;
            currentThread.CurrentUICulture = invariantCulture;

            try
            {
                // Each pair of field names is tried in its own block, and any failure is
                // swallowed. A missing pair therefore does not stop the other pair from being
                // tried, and the method never throws from here.
                type.InvokeMember("s_userDefaultCulture", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetField, null, invariantCulture, new object[] { invariantCulture }, invariantCulture);
                type.InvokeMember("s_userDefaultUICulture", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetField, null, invariantCulture, new object[] { invariantCulture }, invariantCulture);
            }
            catch
            {
            }

            try
            {
                // The same assignment under the alternative field names. Whichever names exist on
                // the running CultureInfo type get written.
                type.InvokeMember("m_userDefaultCulture", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetField, null, invariantCulture, new object[] { invariantCulture }, invariantCulture);
                type.InvokeMember("m_userDefaultUICulture", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetField, null, invariantCulture, new object[] { invariantCulture }, invariantCulture);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks ArgMap values and IList items recursively and replaces each array longer than ten
        /// elements in place. Arrays of ten or fewer elements are left as they are. Values that are
        /// arrays are never searched for nested maps or lists.
        /// </summary>
        internal static void ShortenArrays(object value)
        {
            if (value is ArgMap)
            {
                ArgMap argMap = (ArgMap) value;
                ArgMap newMap = new ArgMap();

                foreach (string key in argMap.Keys)
                {
                    object val = argMap[key];
                    if (val is Array)
                    {
                        Array arr = (Array) val;
                        // For example, an int[25] becomes an ArgList of its first 10 values
                        // followed by "... type=Int32[], length=25", which makes 11 entries in
                        // total. RestoreArrays looks for exactly that count.
                        if (arr.Length > 10)
                        {
                            Array array = Array.CreateInstance(arr.GetType().GetElementType(), 10);
                            Array.Copy(arr, array, 10);

                            // The element type name and the original length go into the trailing
                            // string, because the truncated ArgList no longer carries them.
                            ArgList argList = new ArgList(array) {
                                "... type=" + arr.GetType().Name + ", length=" + Convert.ToString(arr.Length, CultureInfo.InvariantCulture)
                            };
                            newMap[key] = argList;
                        }
                    }
                    else
                    {
                        // Values that are not arrays are searched for nested maps and lists. Any
                        // other value simply falls through both type checks.
                        ShortenArrays(val);
                    }
                }

                // Replacements are gathered in newMap and applied after the loop, so argMap is not
                // changed while its keys are being enumerated.
                argMap.Add(newMap);
            }
            else if (value is IList)
            {
                IList list = (IList) value;
                for (int j = 0; j < list.Count; j++)
                {
                    object val = list[j];
                    if (val is Array)
                    {
                        Array arr = (Array) val;
                        if (arr.Length > 10)
                        {
                            Array array = Array.CreateInstance(arr.GetType().GetElementType(), 10);
                            Array.Copy(arr, array, 10);

                            ArgList argList = new ArgList(array) {
                                "... type=" + arr.GetType().Name + ", length=" + Convert.ToString(arr.Length, CultureInfo.InvariantCulture)
                            };

                            // Lists are changed in place by index, because replacing an item does
                            // not change the count being iterated.
                            list[j] = argList;
                        }
                    }
                    else
                    {
                        ShortenArrays(val);
                    }
                }
            }
        }

        /// <summary>
        /// Reverses ShortenArrays. An ArgList with exactly 11 entries whose last entry matches the
        /// marker pattern becomes a typed array of the recorded length. Any other ArgList, map or
        /// list is searched recursively instead.
        /// </summary>
        internal static void RestoreArrays(object value)
        {
            if (value is ArgMap)
            {
                ArgMap argMap = (ArgMap) value;

                ArgMap newMap = new ArgMap();

                foreach (string key in argMap.Keys)
                {
                    object replace = argMap[key];
                    if (replace is ArgList)
                    {
                        ArgList argList = (ArgList) replace;
                        // Only the 11-entry shape made by ShortenArrays is considered. An ArgList
                        // of any other length is treated as ordinary data and searched for nested
                        // content.
                        if (argList.Count == 11)
                        {
                            string arrayValue = argList.GetString(10);
                            // An 11-entry ArgList whose last string does not match is also
                            // ordinary data, so it is searched rather than rebuilt.
                            Match match = ShortenedArrayPattern.Match(arrayValue);
                            if (match.Success)
                            {
                                string type = match.Groups[1].ToString();
                                int num = Convert.ToInt32(match.Groups[2].ToString(), CultureInfo.InvariantCulture);

                                // The type name is resolved inside the System namespace. With the
                                // example marker, the result is an Int32 array of length 25, where
                                // indexes 10 to 24 stay 0.
                                Type elementType = Type.GetType("System." + type);
                                Array array = Array.CreateInstance(elementType, num);

                                // Byte arrays get their own path. Each value is read as a signed
                                // byte and then cast to byte, so a value such as -1 is stored as
                                // 255.
                                if ("Byte".Equals(type))
                                {
                                    for (int i = 0; i < 10; i++)
                                    {
                                        // Only the first ten slots are filled, because those are
                                        // all the truncated list carries.
                                        array.SetValue((byte) Convert.ToSByte(argList[i], CultureInfo.InvariantCulture), i);
                                    }
                                }
                                else
                                {
                                    for (int i = 0; i < 10; i++)
                                    {
                                        array.SetValue(Convert.ChangeType(argList[i], elementType, CultureInfo.InvariantCulture), i);
                                    }
                                }

                                // Rebuilt arrays are collected and merged into argMap after the
                                // key loop finishes, just as ShortenArrays does.
                                newMap[key] = array;
                            }
                            else
                            {
                                RestoreArrays(replace);
                            }
                        }
                        else
                        {
                            RestoreArrays(replace);
                        }
                    }
                    else
                    {
                        RestoreArrays(replace);
                    }
                }

                argMap.Add(newMap);
            }
            else if (value is IList)
            {
                IList list = (IList) value;

                for (int i = 0; i < list.Count; i++)
                {
                    object replace = list[i];
                    if (replace is ArgList)
                    {
                        ArgList argList = (ArgList) replace;
                        if (argList.Count == 11)
                        {
                            string arrayValue = argList.GetString(10);
                            Match match = ShortenedArrayPattern.Match(arrayValue);
                            if (match.Success)
                            {
                                string arrayType = match.Groups[1].ToString();
                                int arrayLength = Convert.ToInt32(match.Groups[2].ToString(), CultureInfo.InvariantCulture);

                                Type typeOfElements = Type.GetType("System." + arrayType);
                                Array arr = Array.CreateInstance(typeOfElements, arrayLength);

                                // In lists, every element type, Byte included, is converted with
                                // Convert.ChangeType. There is no signed-byte step here.
                                for (int j = 0; j < 10; j++)
                                {
                                    arr.SetValue(Convert.ChangeType(argList[j], typeOfElements, CultureInfo.InvariantCulture), j);
                                }

                                list[i] = arr;
                            }
                            else
                            {
                                RestoreArrays(replace);
                            }
                        }
                        else
                        {
                            RestoreArrays(replace);
                        }
                    }
                    else
                    {
                        RestoreArrays(replace);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the action once for each element, in enumeration order, and returns nothing. A null
        /// source fails as soon as enumeration starts.
        /// </summary>
        internal static void ForEach<TSource>(this IEnumerable<TSource> source, Action<TSource> action)
        {
            foreach (TSource value in source)
            {
                action(value);
            }
        }


        /// <summary>
        /// An immutable description of one diagnosis step: the service to look up, an optional
        /// operation to call, and the error to report at each stage where it can fail.
        /// </summary>
        private struct ServiceProbe
        {
            private readonly string serviceName;
            private readonly string operationId;
            private readonly DiagnoseTimeoutError notFoundError;
            private readonly DiagnoseTimeoutError notAvailableError;

            public ServiceProbe(string serviceName, string operationId, DiagnoseTimeoutError notFoundError, DiagnoseTimeoutError notAvailableError)
            {
                this.serviceName = serviceName;
                this.operationId = operationId;
                this.notFoundError = notFoundError;
                this.notAvailableError = notAvailableError;
            }

            public string ServiceName
            {
                get
                {
                    return this.serviceName;
                }
            }

            public string OperationId
            {
                get
                {
                    return this.operationId;
                }
            }

            public DiagnoseTimeoutError NotFoundError
            {
                get
                {
                    return this.notFoundError;
                }
            }

            public DiagnoseTimeoutError NotAvailableError
            {
                get
                {
                    return this.notAvailableError;
                }
            }
        }
    }
}
