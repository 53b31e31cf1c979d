/*
 * Gives custom UI code read access to the raw instrument repository. It lists instrument ids,
 * finds instruments by VISA address with current-culture case-insensitive comparison, and wraps
 * one instrument's details.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using System;
using System.Linq;


namespace ConnectionExpert.Client.Components.Instruments
{
    internal class SdiCustomUiModelAccess : Keysight.ConnectionExpert.Public.ICustomUiModelAccess
    {
        IRawInstrumentRepository mModel;
        public SdiCustomUiModelAccess(IRawInstrumentRepository model)
        {
            mModel = model;
        }
        public string[] InstrumentIds => mModel.Instruments.Keys.Select(key => key.Id).ToArray();


        public string[] GetInstrumentIdsofVisaType(string visaType)
        {
            // An instrument matches when any of its addresses starts with visaType, so a "TCPIP"
            // prefix matches "tcpip0::host::inst0::INSTR".
            return mModel.GetInstruments().Where(instrument =>
                instrument.GetAddresses().Where(address => (address.VisaAddress.StartsWith(visaType, StringComparison.CurrentCultureIgnoreCase))).FirstOrDefault() != null)
                .Select(instrument => instrument.Id).ToArray();
        }

        public string FindInstrumentIdByVisaName(string visaName)
        {
            // Returns the id of the first instrument with an address equal to visaName, or null
            // when none matches.
            return mModel.GetInstruments().Where(instrument =>
                instrument.GetAddresses().Where(address => (address.VisaAddress.Equals(visaName, StringComparison.CurrentCultureIgnoreCase))).FirstOrDefault() != null)
                .Select(instrument => instrument.Id).FirstOrDefault();
        }

        public Keysight.ConnectionExpert.Public.ICustomUiInstrumentDetails GetDetails(string instrumentId)
        {
            var instrument = mModel.GetInstruments().Where(i => i.Id == instrumentId).FirstOrDefault();
            // Ids are compared with ordinal ==, and an unknown id gives null.
            return instrument != null ? new CustomUiInstrumentDetails(instrument) : null;
        }

    }

}
