/*
 * Parses a VISA resource address string, such as GPIB0::7::INSTR, into an interface type and name,
 * a board number, a list of '::'-separated parameters and a resource class, then rebuilds a
 * normalized address from those parts. Both constructors store the input and parse it at once, so
 * every property reflects that single parse and ParseError reports whether it failed. Parse strips
 * a known resource class suffix (defaulting to INSTR), splits off the interface name and its
 * trailing board digits, and matches the name against VisaInterfaceType. It then splits the rest
 * into parameters, keeping a '::' that falls inside the first bracketed part together.
 * GetSiclAddress and the parameter getters only read the parsed fields.
 */
using System;
using Connectivity.Common;

namespace ConnectionExpert.Framework
{
    public class VisaInfo
    {
        // Constructors
        public VisaInfo(string visaAddress)
        {
            _inputString = visaAddress;
            _log = null;
            // Parse reads _inputString and _log, so both must be assigned before this call.
            Parse();
        }

        public VisaInfo(string visaAddress, ILogger log)
        {
            _inputString = visaAddress;
            _log = log;
            Parse();
        }

        // Parsing error flag
        public bool ParseError { get { return _parseError; } }

        // Input VISA address string
        public string InputString { get { return _inputString; } }

        // VISA interface URL Prefix string (e.g. GPIB0, USB0, TCPIP18, etc.)
        public string VisaInterfaceName { get { return _visaInterfaceName; } }

        // VISA interface resource ID (e.g. GPIB0, USB0, TCPIP18, etc.)
        public string VisaInterfaceId
        {
            get
            {
                // Puts the board number back after the name, whose digits were stripped. TCPIP18
                // parses to name TCPIP and board 18 and returns TCPIP18, while an input with no
                // board digits gets 0, so GPIB returns GPIB0.
                return _visaInterfaceName + BoardNumber.ToString();
            }
        }

        // VISA URL prefix string (all fields befor resource class string)
        public string VisaAddressPrefix { get { return _visaAddressPrefix; } }

        // VISA URL string for resource manager
        public string VisaAddress { get { return _visaAddress; } }

        // VISA interface type
        public VisaInterfaceType InterfaceType { get { return _interfaceType; } }
        /// <summary>
        /// GetVisaInterfaceTypeString spells GPIBVXI back as GPIB-VXI.
        /// </summary>
        public string InterfaceTypeString { get { return GetVisaInterfaceTypeString(_interfaceType); } }
        // VISA board index
        public int BoardNumber { get { return _boardNumber; } }

        // VISA resource class name
        public VisaResourceClass ResourceClass { get { return _resourceClass; } }
        /// <summary>
        /// GetEnumName is used so that a class value with several enum names always prints its
        /// first declared name.
        /// </summary>
        public string ResourceClassString { get { return GetEnumName(_resourceClass); } }

        // Address params
        public string[] ParamArray { get { return _paramArray; } }

        public string HostnameOrIpAddress
        {
            // hostname or IP address
            get
            {
                // Only TCPIP addresses carry a host, and it is the first parameter after the
                // interface. TCPIP0::myhost::inst0::INSTR yields myhost, and any other interface
                // yields an empty string.
                if (InterfaceType == VisaInterfaceType.TCPIP && ParamArray.Length > 0)
                    return ParamArray[0];
                return string.Empty;
            }
        }

        // SICL URL string for resource manager
        public string GetSiclAddress(string siclName)
        {
            string address = string.Empty;

            // An empty result also means the mix of resource class, interface type and parameter
            // count has no mapping below.
            if (siclName == string.Empty || _parseError)
                return address;

            // Each branch handles one resource class. Within it, the interface type and the exact
            // parameter count choose the form, and any other mix leaves the address empty.
            if (_resourceClass == VisaResourceClass.INSTR)
            {
                switch (_interfaceType)
                {
                    case VisaInterfaceType.GPIB:
                        if (_paramArray.Length == 1 || _paramArray.Length == 2)
                        {
                            // With siclName gpib0, GPIB0::7::INSTR gives "gpib0,7", and a second
                            // parameter adds another part, so GPIB0::7::2::INSTR gives
                            // "gpib0,7,2".
                            address = siclName + "," + _paramArray[0];
                            if (_paramArray.Length == 2)
                            {
                                address += "," + _paramArray[1];
                            }
                        }
                        break;

                    case VisaInterfaceType.USB:
                        if (_paramArray.Length == 3 || _paramArray.Length == 4)
                        {
                            // With siclName usb0, USB0::a::b::c::INSTR gives "usb0[a::b::c]", and
                            // a fourth parameter is added inside the brackets after another '::'.
                            address = siclName + "[" + _paramArray[0] + "::" + _paramArray[1] + "::" + _paramArray[2];
                            if (_paramArray.Length == 4)
                            {
                                address += "::" + _paramArray[3];
                            }
                            address += "]";
                        }
                        break;

                    case VisaInterfaceType.TCPIP:
                        if (_paramArray.Length == 1 || _paramArray.Length == 2)
                        {
                            // The host goes in brackets, followed by ':' and the device name,
                            // which defaults to inst0 when absent. With siclName lan,
                            // TCPIP0::myhost::INSTR gives "lan[myhost]:inst0".
                            address = siclName + "[" + _paramArray[0] + "]:";
                            if (_paramArray.Length == 2)
                                address += _paramArray[1];
                            else
                                address += "inst0";
                        }
                        break;

                    case VisaInterfaceType.ASRL:
                        // A serial instrument maps only when it has no parameters, in which case
                        // ",488" is appended.
                        if (_paramArray.Length == 0)
                            address = siclName + ",488";
                        break;

                    case VisaInterfaceType.VXI:
                        // A VXI instrument needs exactly one parameter, which is appended after a
                        // comma.
                        if (_paramArray.Length == 1)
                            address = siclName + "," + _paramArray[0];
                        break;

                    case VisaInterfaceType.RSIB:
                        if (_paramArray.Length == 1)
                            address = siclName + "[" + _paramArray[0] + "]";
                        break;

                    case VisaInterfaceType.PXI:
                        if (_paramArray.Length == 1)
                            address = siclName + "[" + _paramArray[0] + "]";
                        break;
                }
            }
            else if (_resourceClass == VisaResourceClass.INTFC)
            {
                // Interface resources: only GPIB and USB with no parameters, and TCPIP with two,
                // produce an address.
                switch (_interfaceType)
                {
                    case VisaInterfaceType.ASRL:
                    case VisaInterfaceType.VXI:
                    case VisaInterfaceType.GPIBVXI:
                    case VisaInterfaceType.RSIB:
                    case VisaInterfaceType.PXI:
                        break;

                    case VisaInterfaceType.GPIB:
                        if (_paramArray.Length == 0)
                            address = siclName;
                        break;

                    case VisaInterfaceType.USB:
                        if (_paramArray.Length == 0)
                            address = siclName;
                        break;

                    case VisaInterfaceType.TCPIP:
                        if (_paramArray.Length == 2)
                            address = siclName + "[" + _paramArray[0] + "]" + ":" + _paramArray[1];
                        break;
                }
            }
            else if (_resourceClass == VisaResourceClass.SOCKET)
            {
                switch (_interfaceType)
                {
                    case VisaInterfaceType.GPIB:
                    case VisaInterfaceType.USB:
                    case VisaInterfaceType.ASRL:
                    case VisaInterfaceType.VXI:
                    case VisaInterfaceType.GPIBVXI:
                    case VisaInterfaceType.RSIB:
                    case VisaInterfaceType.PXI:
                        break;

                    case VisaInterfaceType.TCPIP:
                        if (_paramArray.Length == 2)
                            address = siclName + "," + _paramArray[1] + "[" + _paramArray[0] + "]";
                        break;
                }
            }
            else if (_resourceClass == VisaResourceClass.MEMACC)
            {
                switch (_interfaceType)
                {
                    case VisaInterfaceType.GPIB:
                    case VisaInterfaceType.USB:
                    case VisaInterfaceType.TCPIP:
                    case VisaInterfaceType.ASRL:
                    case VisaInterfaceType.GPIBVXI:
                    case VisaInterfaceType.RSIB:
                        break;

                    // Memory-access resources map to the bare siclName only for VXI or PXI with no
                    // parameters.
                    case VisaInterfaceType.VXI:
                        if (_paramArray.Length == 0)
                            address = siclName;
                        break;

                    case VisaInterfaceType.PXI:
                        if (_paramArray.Length == 0)
                            address = siclName;
                        break;
                }
            }
            else if (_resourceClass == VisaResourceClass.BACKPLANE)
            {
                switch (_interfaceType)
                {
                    case VisaInterfaceType.GPIB:
                    case VisaInterfaceType.USB:
                    case VisaInterfaceType.TCPIP:
                    case VisaInterfaceType.ASRL:
                    case VisaInterfaceType.GPIBVXI:
                    case VisaInterfaceType.RSIB:
                    case VisaInterfaceType.PXI:
                        break;

                    case VisaInterfaceType.VXI:
                        // A VXI backplane with zero or one parameter maps to the bare siclName,
                        // and that single parameter is not used.
                        if (_paramArray.Length == 0 || _paramArray.Length == 1)
                            address = siclName;
                        break;
                }
            }
            else if (_resourceClass == VisaResourceClass.SERVANT)
            {
                switch (_interfaceType)
                {
                    case VisaInterfaceType.GPIB:
                        // A GPIB servant with no parameters gets the ",cmdr" suffix.
                        if (_paramArray.Length == 0)
                            address = siclName + ",cmdr";
                        break;

                    case VisaInterfaceType.USB:
                    case VisaInterfaceType.TCPIP:
                    case VisaInterfaceType.ASRL:
                    case VisaInterfaceType.VXI:
                    case VisaInterfaceType.GPIBVXI:
                    case VisaInterfaceType.RSIB:
                    case VisaInterfaceType.PXI:
                        break;
                }
            }
            return address;
        }

        // Methods to access indexed parameter params
        public string GetStringParam(int paramIndex)
        {
            // Returns an empty string for an index outside the parameter list.
            return GetStringParam(paramIndex, string.Empty);
        }

        public string GetStringParam(int paramIndex, string defaultValue)
        {
            string stringValue = defaultValue;
            // Out-of-range indexes, including negative ones, return the default instead of
            // throwing.
            if (paramIndex >= 0 && paramIndex < _paramArray.Length)
            {
                stringValue = _paramArray[paramIndex];
            }
            return stringValue;
        }
 
        public int GetNumericParam(int paramIndex, int defaultValue)
        {
            int numericValue = defaultValue;
            // The Number style allows surrounding whitespace, a leading sign and culture-specific
            // group separators.
            System.Globalization.NumberStyles numericStyle = System.Globalization.NumberStyles.Number;

            if (paramIndex >= 0 && paramIndex < _paramArray.Length)
            {
                // Lower-casing lets a 0X prefix be recognized, and hex digits parse the same in
                // either case.
                string numericString = _paramArray[paramIndex].ToLower();
                if (numericString.StartsWith("0x"))
                {
                    // The HexNumber style does not accept a 0x prefix, so it is stripped first.
                    // "0x1F" then parses as 31.
                    numericString = numericString.Substring(2);
                    numericStyle = System.Globalization.NumberStyles.HexNumber;
                }

                try
                {
                    numericValue = Int32.Parse(numericString, numericStyle);
                }
                catch
                {
                    // Any parse failure, including overflow or non-numeric text, returns the
                    // default.
                    numericValue = defaultValue;
                }
            }

            return numericValue;
        }

        public int GetNumericParam(int paramIndex)
        {
            // Because 0 is the default, a caller cannot tell a parsed 0 from a missing or invalid
            // parameter.
            return GetNumericParam(paramIndex, 0);
        }

        public static VisaInterfaceType GetVisaInterfaceType(string visaInterfaceTypeString)
        {
            VisaInterfaceType visaInterfaceType = VisaInterfaceType.unknown;
            // Null, empty or whitespace-only text gives unknown without trying to parse.
            if (string.IsNullOrWhiteSpace(visaInterfaceTypeString))
                return visaInterfaceType;
            string visaInterfaceTypeStringUpper = visaInterfaceTypeString.ToUpper();
            // Matching is case-insensitive through upper-casing, and GPIB-VXI is mapped to the
            // enum name GPIBVXI, which has no hyphen.
            if (visaInterfaceTypeStringUpper == "GPIB-VXI")
                visaInterfaceTypeStringUpper = "GPIBVXI";
            Enum.TryParse(visaInterfaceTypeStringUpper, out visaInterfaceType);
            return visaInterfaceType;
        }

        public static string GetVisaInterfaceTypeString(VisaInterfaceType visaInterfaceType)
        {
            string visaInterfaceTypeString = GetEnumName(visaInterfaceType);
            if ( visaInterfaceType == VisaInterfaceType.GPIBVXI )
            {
                // This is the reverse of the GetVisaInterfaceType mapping, so the two round-trip
                // for GPIB-VXI.
                visaInterfaceTypeString = "GPIB-VXI";
            }
            return visaInterfaceTypeString;
        }

        //
        // PRIVATE:
        //
        private void Parse()
        {
            try
            {
                // Empty input sets ParseError and leaves every other field at its initial value.
                // Whitespace-only input passes this check, trims to empty, and fails later at the
                // interface type match.
                if (String.IsNullOrEmpty(_inputString))
                {
                    // Input string is empty...
                    _parseError = true;
                    return;
                }

                string inputString = _inputString.Trim();

                // Load resource class strings if not done already
                if (s_resourceClassNames.Length == 0)
                {
                    // The cache is an instance field, so each VisaInfo fills it during its own
                    // parse.
                    s_resourceClassNames = Enum.GetNames(typeof(VisaResourceClass));
                }

                // Get resource class
                _resourceClass = VisaResourceClass.unknown;
                foreach (string visaClassName in s_resourceClassNames)
                {
                    // The suffix must follow '::' and is compared ignoring case, so
                    // gpib0::7::instr ends in INSTR. The first enum name that matches is used.
                    if (inputString.EndsWith("::" + visaClassName, StringComparison.OrdinalIgnoreCase))
                    {
                        _resourceClass = (VisaResourceClass)Enum.Parse(typeof(VisaResourceClass), visaClassName);
                        break;
                    }
                }
                if (_resourceClass == VisaResourceClass.unknown)
                {
                    // With no recognized suffix the address is taken as an instrument: GPIB0::7 is
                    // treated as GPIB0::7::INSTR and nothing is stripped.
                    _resourceClass = VisaResourceClass.INSTR;
                }
                else
                {
                    // Removes the matched '::class' suffix, so the rest holds only the interface
                    // and its parameters.
                    inputString = inputString.Substring(0, inputString.LastIndexOf("::"));
                }

                // Get VISA interface URL Prefix string (e.g. GPIB0, USB0, TCPIP18, etc.)
                int nameIndex = inputString.IndexOf("::");
                if (nameIndex >= 0)
                {
                    // Everything before the first '::' is the interface name with its board
                    // digits, upper-cased. For GPIB0::7 that is GPIB0, leaving 7 to be split into
                    // parameters.
                    _visaInterfaceName = inputString.Substring(0, nameIndex).ToUpper();
                    inputString = inputString.Substring(nameIndex + 2);
                }
                else
                {
                    // Without any '::' the whole string is the interface name and there are no
                    // parameters.
                    _visaInterfaceName = inputString.ToUpper();
                    inputString = string.Empty;
                }

                //
                // Get Board Number (e.g. 0 is Board Number from GPIB0, USB187, TCPIP18, etc.)
                //
                char[] numbers = "0123456789".ToCharArray();
                // The board number starts at the first digit. Index 0 (a name starting with a
                // digit) is handled like no digits, so the whole name becomes the type string.
                int boardNumberIndex = _visaInterfaceName.IndexOfAny(numbers);
                string visaInterfaceTypeStr;
                if ( boardNumberIndex > 0 )
                {
                    string boardNumberStr = _visaInterfaceName.Substring(boardNumberIndex);
                    // Everything from the first digit must parse as an int, so GPIB0A fails. A
                    // failure is logged only when a logger was given, and it ends the parse with
                    // ParseError set.
                    if ( !int.TryParse(boardNumberStr, out _boardNumber))
                    {
                        if (boardNumberStr == null)
                            LocalLogError(String.Format("Missing Board Number component in VisaInfo.Parse()\nInput string is: {0}", _inputString), "VisaInfo.Parse");
                        else if (_boardNumber < 0)
                            LocalLogError(String.Format("Negative VISA Interface Board Number: {0}", _boardNumber.ToString()), "VisaInfo.Parse");
                        else
                            LocalLogError(String.Format("Bad Board Number encountered in VisaInfo.Parse(): {0}\nInput string is: {1}", boardNumberStr, _inputString), "VisaInfo.Parse");
                        _parseError = true;
                        return;
                    }

                    // Separate VISA Interface Name from Board Number to get standard Visa interface type 
                    // name (e.g. TCPIP, GPIB, UDP, UTG, GPIB-VXI, etc.)
                    visaInterfaceTypeStr = _visaInterfaceName.Substring(0, boardNumberIndex);
                    // From here the interface name holds only the type part, such as GPIB for
                    // GPIB0.
                    _visaInterfaceName = visaInterfaceTypeStr;
                }
                else
                {
                    visaInterfaceTypeStr = _visaInterfaceName;
                }


                // Convert Visa interface type name string to enum value. Note that the enum name for 
                // "GPIB-VXI" is "GPIBVXI" so the hyphen needs to be removed.
                if (visaInterfaceTypeStr == "GPIB-VXI")
                {
                    // The enum names have no hyphen, so GPIB-VXI0 becomes type GPIBVXI with board
                    // 0.
                    visaInterfaceTypeStr = "GPIBVXI";
                }

                // Load interface type strings if not done already
                if (s_visaInterfaceTypeNames.Length == 0)
                {
                    s_visaInterfaceTypeNames = Enum.GetNames(typeof(VisaInterfaceType));
                }

                _interfaceType = VisaInterfaceType.unknown;

                // ParseError is set first and cleared only by a match, so an unrecognized type
                // such as FOO0 stops here with InterfaceType unknown.
                _parseError = true;
                foreach (string interfaceTypeName in s_visaInterfaceTypeNames)
                {
                    if (interfaceTypeName.Equals(visaInterfaceTypeStr, StringComparison.OrdinalIgnoreCase))
                    {
                        _interfaceType = (VisaInterfaceType)Enum.Parse(typeof(VisaInterfaceType), interfaceTypeName);
                        _parseError = false;
                        break;
                    }
                }

                if (_parseError)
                {
                    // On this early return ParamArray and both address strings keep their empty
                    // initial values.
                    return;
                }

                System.Collections.Generic.List<string> paramList = new System.Collections.Generic.List<string>();
                // Splits the remainder at each '::' into parameters, in order.
                while (inputString.Length > 0)
                {
                    // For TCPIP address, look for the last index due to embedded ':' in IPv6 addresses

                    int iSquareBrace1Index = inputString.IndexOf("[");
                    int iSquareBrace2Index = inputString.IndexOf("]");
                    int iColonsIndex = inputString.IndexOf("::");

                    // When the first '::' lies between the first '[' and ']', the search resumes
                    // after ']'. TCPIP0::[a::b]::inst0 therefore keeps "[a::b]" as one parameter.
                    if (iSquareBrace1Index >= 0 && iSquareBrace2Index > 0 && iColonsIndex > 0)
                    {
                        // both non-negative
                        if (iColonsIndex > iSquareBrace1Index && iColonsIndex < iSquareBrace2Index)
                        {
                            iColonsIndex = inputString.IndexOf("::", iSquareBrace2Index);
                        }
                    }

                    if (iColonsIndex < 0)
                    {
                        // The last segment has no following '::' and is taken whole.
                        paramList.Add(inputString);
                        inputString = string.Empty;
                        break;
                    }

                    paramList.Add(inputString.Substring(0, iColonsIndex));
                    inputString = inputString.Substring(iColonsIndex + 2);

                    // Look for missing parameter
                    if (inputString.IndexOf("::") == 0)
                    {
                        _parseError = true;
                        return;
                    }
                }
                _paramArray = paramList.ToArray();

                // Rebuilds the address from the parsed parts, upper-casing the interface and
                // adding the board: gpib::7 gives prefix GPIB0::7 and address GPIB0::7::INSTR.
                _visaAddressPrefix = VisaInterfaceName + _boardNumber.ToString();
                for (int i = 0; i < _paramArray.Length; i++)
                {
                    _visaAddressPrefix = _visaAddressPrefix + "::" + _paramArray[i];
                }

                _visaAddress = _visaAddressPrefix + "::" + GetEnumName(_resourceClass);
            }
            catch (Exception exp)
            {
                _log.LogError(String.Format("Error on VisaInfo.Parse()\n{0}", exp.Message));
                // Resets the parsed strings, types and parameters to empty or unknown and sets
                // ParseError, so a failed parse never leaves part of its results behind.
                _resourceClass = VisaResourceClass.unknown;
                _visaInterfaceName = string.Empty;
                _interfaceType = VisaInterfaceType.unknown;
                _paramArray = new string[0];
                _visaAddressPrefix = string.Empty;
                _visaAddress = string.Empty;
                _parseError = true;
            }
        }
        // First declared name of an enum value (its other spellings share the value, so ToString() may give one of them)
        private static string GetEnumName(Enum value)
        {
            foreach (var field in value.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                if (field.GetValue(null).Equals(value))
                    return field.Name;
            // ToString() is used only when no declared member has this value.
            return value.ToString();
        }

        private void LocalLogError(string message, string category)
        {
            // The logger is optional: the single-argument constructor passes none, and errors are
            // then not reported.
            if (_log != null)
            {
                _log.LogError(message, category);
            }
        }

        // member data:
        private ILogger _log;
        /// <summary>
        /// Despite the s_ prefix this is an instance field, filled during Parse.
        /// </summary>
        private string[] s_resourceClassNames = new string[] { };  // Holds VISA class names
        private string[] s_visaInterfaceTypeNames = new string[] { };
        private string _inputString = string.Empty;
        private string _visaInterfaceName = string.Empty;
        private string _visaAddress = string.Empty;
        private string _visaAddressPrefix = string.Empty;
        /// <summary>
        /// Starts empty and is only ever replaced by an array, so ParamArray and the parameter
        /// getters never see null.
        /// </summary>
        private string[] _paramArray = new string[] { };
        private bool _parseError = false;
        /// <summary>
        /// Stays 0 when the interface name has no board digits.
        /// </summary>
        private int _boardNumber = 0;
        /// <summary>
        /// Keeps the enum's default value when the input is empty, because Parse returns before
        /// assigning it.
        /// </summary>
        private VisaResourceClass _resourceClass;
        private VisaInterfaceType _interfaceType;
    }
}
