/*
 * Builds "Class.Method" labels for log entries from a frame of the current call stack.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Connectivity.CommonOsAbstractions
{
    internal class LogUtilities
    {
        /// <summary>
        /// NoInlining keeps the frame count fixed: frame 0 is this method and frame 1 is its
        /// caller, so CheckAndOpenLogfile passing (this, 1) gets "LogToFile.CheckAndOpenLogfile".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MethodName(object thisObject, int frameNumber = 1)
        {
            StackFrame frame = new StackTrace().GetFrame(frameNumber);
            System.Reflection.MethodBase mbase = frame.GetMethod();

            string methodString = mbase.Name;
            if (thisObject != null)
            {
                string classString = thisObject.GetType().Name;
                return string.Format("{0}.{1}", classString, methodString);
            }

            return methodString;
        }

        /// <summary>
        /// Adds one frame to skip itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MethodName(int frameNumber = 1)
        {
            return MethodName(null, frameNumber + 1);
        }
    }
}
