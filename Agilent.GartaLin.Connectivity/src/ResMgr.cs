using System;
using System.Globalization;
using System.Resources;

namespace Agilent.GartaLin.Connectivity {
    /// <summary>
    ///  A strongly-typed resource class, for looking up localized strings, etc. </summary>
    internal sealed class ResMgr {

        internal const string DialogTitle_ConnectionExpert = "DialogTitle_ConnectionExpert";
        internal const string DialogMessage_HelpUnavailable = "DialogMessage_HelpUnavailable";

        private static ResourceManager s_rm;

        // utility class; disallow instance creation
        private ResMgr () {}

        /// <summary>
        ///  Returns the cached ResourceManager instance used by this class. </summary>
        internal static ResourceManager ResourceManager {
            get {
                if (s_rm == null) {
                    InitResourceManager();
                }
                return s_rm;
            }
        }

        private static ResourceManager InitResourceManager () {
            if (s_rm == null) {

                // Lock to avoid inadvertent creation of two instances of s_rm
                // when several threads get here at the same time.
                Type type = typeof(ResMgr);
                lock (type) {

                    if (s_rm == null) {
                        string resLocation = type.Namespace + ".Res";
                        s_rm = new ResourceManager (resLocation, type.Module.Assembly);
                    }
                }
            }
            return s_rm;
        }

        internal static String GetString(string name) {
            if (s_rm == null) {
                InitResourceManager();
            }
            return s_rm.GetString(name);
        }

        internal static String GetString(string name, CultureInfo culture) {
            if (s_rm == null) {
                InitResourceManager();
            }
            return s_rm.GetString(name, culture);
        }

        internal static object GetObject(string name) {
            if (s_rm == null) {
                InitResourceManager();
            }
            return s_rm.GetObject(name);
        }

        internal static object GetObject(string name, CultureInfo culture) {
            if (s_rm == null) {
                InitResourceManager();
            }
            return s_rm.GetObject(name, culture);
        }

    } // end of class ResMgr

}
