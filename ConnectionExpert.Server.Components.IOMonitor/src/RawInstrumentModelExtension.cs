/*
 * Converts raw instrument records into the IO monitor's address models and derives SICL addresses
 * from PXI VISA strings. A LAN instrument splits into one model per address, and each keeps that
 * address's favorite flag. Every other instrument becomes a single model with all its addresses
 * marked as in My Instruments. PXI SICL addresses are computed from the VISA string by pattern.
 * Remote GPIB instruments get an extra address built from the matching remote interface's LAN
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.DataContracts;
using System.Text.RegularExpressions;

namespace ConnectionExpert.Server.Components.IOMonitor
{
    internal static class RawInstrumentModelExtension
    {
        public static List<RawIOMInstrumentModel> ConvertToRawIOMInstrumentModel(this RawInstrumentModel rawInstrumentModel, IList<RawIOMInstrumentModel> interfaceModels)
        {
            List<RawIOMInstrumentModel> result = new List<RawIOMInstrumentModel>();
            if (rawInstrumentModel.IsLan)
            {
                foreach (RawAddressModel address in rawInstrumentModel.Addresses)
                {
                    RawIOMInstrumentModel instrumentModel = new RawIOMInstrumentModel() { AgentName = rawInstrumentModel.AgentName, ModelName = rawInstrumentModel.Model };
                    instrumentModel.Addresses.Add(new RawIOMInstrAddressModel() { IsInMyInstruments = address.FavoriteConnection, VisaAddress = address.VisaAddress, SiclAddress = address.SiclAddress });
                    result.Add(instrumentModel);
                }
            }
            else
            {
                RawIOMInstrumentModel instrumentModel = new RawIOMInstrumentModel() { AgentName = rawInstrumentModel.AgentName, ModelName = rawInstrumentModel.Model };
                if (rawInstrumentModel.IsPxi)
                {
                    string visaAddress = string.Empty;
                    string siclAddress = string.Empty;
                    // All PXI addresses go into one model, and the first test that matches decides
                    // the form. Backplane is checked first, then the hyphen test, then chassis,
                    // and anything else is treated as the legacy pattern.
                    foreach (RawAddressModel address in rawInstrumentModel.Addresses)
                    {
                        visaAddress = visaAddress = address.VisaAddress;
                        if (RawInstrumentModelExtension.IsChassisBackplane(address.VisaAddress))
                        {
                            siclAddress = GetPXIBackplaneSiclAddress(visaAddress);
                        }
                        else if (RawInstrumentModelExtension.IsStandardPXIAddress(address.VisaAddress))
                        {
                            siclAddress = GetStandardPXISiclAddress(visaAddress);                            
                        }
                        else if (RawInstrumentModelExtension.IsChassisPXIAddress(address.VisaAddress))
                        {
                            siclAddress = GetChassisPXISiclAddress(address.VisaAddress);
                        }
                        else
                        {
                            // If the legacy pattern does not match either, the SICL address stays
                            // empty.
                            siclAddress = GetLegacyPXISiclAddress(address.VisaAddress);
                        }
                        instrumentModel.Addresses.Add(new RawIOMInstrAddressModel() { IsInMyInstruments = true, VisaAddress = visaAddress, SiclAddress = siclAddress });
                    }
                }
                else
                {
                    foreach (RawAddressModel address in rawInstrumentModel.Addresses)
                    {
                        RawIOMInstrAddressModel rawAddress = new RawIOMInstrAddressModel() { IsInMyInstruments = true, VisaAddress = address.VisaAddress, SiclAddress = address.SiclAddress };
                        instrumentModel.Addresses.Add(rawAddress);
                        // An agent name containing "gpibremote" in any letter case marks a remote
                        // GPIB instrument.
                        if (rawInstrumentModel.AgentName.ToLower().Contains("gpibremote"))
                        {
                            //Remote GPIB Instrument
                            int startIdx = address.VisaAddress.IndexOf("::");
                            int endIdx = address.VisaAddress.IndexOf("::", startIdx + 2);
                            // A startIdx of 0, or -1 when there is no "::", skips the extra
                            // address.
                            if (startIdx > 0)
                            {
                                // For "GPIB1::5::INSTR", startIdx is 5 and endIdx is 8. So
                                // visaName is "GPIB1", and the extra SICL address is the
                                // interface's first SICL address (its LAN name) followed by ",5".
                                string visaName = address.VisaAddress.Substring(0, startIdx);
                                // Picks the first interface whose first VISA address, split on
                                // "::", contains visaName as a part. This relies on every
                                // interface model holding at least one address, which the provider
                                // adds for each one it builds.
                                RawIOMInstrumentModel remoteModel = interfaceModels.FirstOrDefault<RawIOMInstrumentModel>(x => x.Addresses[0].VisaAddress.Split(new[] { "::" }, StringSplitOptions.None).Contains(visaName));
                                if (remoteModel != null)
                                {
                                    instrumentModel.Addresses.Add(new RawIOMInstrAddressModel()
                                    {
                                        VisaAddress = address.VisaAddress,
                                        SiclAddress = $"{remoteModel.Addresses[0].SiclAddress},{address.VisaAddress.Substring(startIdx + 2, endIdx - startIdx - 2)}"
                                    });
                                }                                
                            }
                        }
                    }
                }
                result.Add(instrumentModel);
            }            

            return result;
        }
        //Indentify address type
        public static bool IsStandardPXIAddress(string pxiAddress)
        {
            // A hyphen anywhere qualifies. GetStandardPXISiclAddress still returns an empty string
            // if its full pattern fails.
            if (pxiAddress.Contains("-"))
            {
                return true;
            }

            return false;
        }

        public static bool IsChassisPXIAddress(string pxiAddress)
        {
            if (pxiAddress.Contains("CHASSIS"))
            {
                return true;
            }

            return false;
        }
        public static bool IsChassisBackplane(string pxiAddress)
        {
            if (pxiAddress.Contains("BACKPLANE"))
            {
                return true;
            }

            return false;
        }   
        //Get SiclAddress from Standard PXIVisaAddress
        public static string GetStandardPXISiclAddress(string pxiAddress)
        {
            string siclAddress = string.Empty;
            // For example, "PXI2::14-3.0::INSTR" gives "pxi2,14,3;0". Exactly one match is
            // required; otherwise the result is an empty string.
            Regex reg = new Regex(@"PXI(\d{1,3})::(\d{1,3})-(\d{1,3}).(\d{1,3})::INSTR");
            MatchCollection visaMatch = reg.Matches(pxiAddress);
            if(visaMatch.Count == 1 && visaMatch[0].Groups.Count == 5)
            {
                siclAddress = $"pxi{visaMatch[0].Groups[1]},{visaMatch[0].Groups[2]},{visaMatch[0].Groups[3]};{visaMatch[0].Groups[4]}";
            }

            return siclAddress;
        }

        /// <summary>
        /// Expects the bus::device::function form and returns an empty string unless there is
        /// exactly one match.
        /// </summary>
        public static string GetLegacyPXISiclAddress(string pxiAddress)
        {
            string siclAddress = string.Empty;
            Regex reg = new Regex(@"PXI(\d{1,3})::(\d{1,3})::(\d{1,3})::INSTR");
            MatchCollection visaMatch = reg.Matches(pxiAddress);
            if (visaMatch.Count == 1 && visaMatch[0].Groups.Count == 4)
            {
                siclAddress = $"pxi{0},{visaMatch[0].Groups[1]},{visaMatch[0].Groups[2]};{visaMatch[0].Groups[3]}";
            }

            return siclAddress;
        }

        /// <summary>
        /// Uses the same pattern and match test as GetLegacyPXISiclAddress, so it is true exactly
        /// when that method returns a non-empty string.
        /// </summary>
        public static bool IsLegacyPXIVisaAddress(string visaAddress)
        {
            Regex reg = new Regex(@"PXI(\d{1,3})::(\d{1,3})::(\d{1,3})::INSTR");
            MatchCollection matches = reg.Matches(visaAddress);
            if (matches.Count == 1 && matches[0].Groups.Count == 4)
            {                
                return true;
            }

            return false;
        }

        /// <summary>
        /// The part between the first and last "::" goes in brackets, e.g.
        /// "PXI0::CHASSIS1::SLOT3::INSTR" gives "PXI0[CHASSIS1::SLOT3]".
        /// </summary>
        public static string GetChassisPXISiclAddress(string pxiAddress)
        {
            int startIdx = pxiAddress.IndexOf("::");
            int endIdx = pxiAddress.LastIndexOf("::");
            string visaName = pxiAddress.Substring(0, startIdx);
            string restofName = pxiAddress.Substring(startIdx+2, endIdx - startIdx - 2);
            return $"{visaName}[{restofName}]";           
        }

        public static string GetPXIBackplaneSiclAddress(string pxiAddress)
        {
            string siclAddress = string.Empty;
            Regex reg = new Regex(@"PXI(\d{1,3})::(\d{1,3})::BACKPLANE");
            MatchCollection matches = reg.Matches(pxiAddress);
            if (matches.Count == 1 && matches[0].Groups.Count == 3)
            {
                // For example, "PXI0::2::BACKPLANE" gives "pxi0[2]". When there is not exactly one
                // match, the result stays an empty string.
                siclAddress = $"pxi{matches[0].Groups[1]}[{matches[0].Groups[2]}]";
            }

            return siclAddress;
        }
    }
}
