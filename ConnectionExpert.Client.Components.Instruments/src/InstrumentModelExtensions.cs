/*
 * Extension helpers over raw instrument models and response bodies. They resolve an instrument's
 * parent VISA name through its first address, build a RawSnapshot from a response body, and read
 * aliases from an instrument's alias data package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Client.Components.Instruments
{
    public static class InstrumentModelExtensions
    {
        /// <summary>
        /// get parent VISA address or string.empty
        /// </summary>
        /// <param name="instrument"></param>
        /// <returns>VISA address</returns>
        public static string GetParentVisaName(this RawInstrumentModel instrument)
        {
            // Only the first address counts; an instrument with no addresses yields an empty
            // string.
            var address = instrument.GetAddresses().FirstOrDefault();

            if (address == null)
                return string.Empty;

            return address.GetParentVisaName();
        }

        [CLSCompliant(false)]
        public static RawSnapshot Decode(this IResponseBody body)
        {
            var rawInstrumentModel = new RawSnapshot();

            return rawInstrumentModel;
        }

        public static IEnumerable<RawAliasModel> GetAliases(this RawInstrumentModel instrument)
        {
            // Returns null, not an empty sequence, when the instrument has no
            // InstrumentAliasDataPackage.
            return instrument.GetPackage<InstrumentAliasDataPackage>()?.Aliases;
        }
    }
}
