/*
 * Extends the base model-to-metadata mapping with PXI addressing. The base mapper builds the
 * dictionary first, then PXI models add chassis, slot, bus/device/function, address format and raw
 * model name entries. Cards occupying several slots or exposing several endpoints also get slot,
 * endpoint and link-width details. Other model types return only the base metadata.
 */
using System;
using Metadata = ConnectionExpert.Framework.IMetaDictionary;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.PXI
{
    public sealed class ModelDevicePxiMapper : DefaultModelMapper
    {
        public ModelDevicePxiMapper(IAliasRepository aliasRepository,
                                    IInstrumentFavoriteService favoriteService)
            : base(aliasRepository, favoriteService)
        {
        }

        public override Metadata Map(ModelElement model, MergeActions action)
        {
            // Null is rejected before the base call, so the caller gets an argument error that
            // names the model parameter.
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            Metadata deviceMeta = base.Map(model, action);

            ModelDevicePxi deviceModel = model as ModelDevicePxi;
            if (deviceModel != null)
            {
                deviceMeta.Add("ChassisNumber", deviceModel.ChassisNumber);
                deviceMeta.Add("SlotNumber", deviceModel.SlotNumber);
                deviceMeta.Add("BusNumber", deviceModel.Bus);
                deviceMeta.Add("DeviceNumber", deviceModel.Device);
                deviceMeta.Add("FunctionNumber", deviceModel.Function);
                deviceMeta.Add("AddressFormat", deviceModel.AddressFormat);
                deviceMeta.Add("RawModelName", deviceModel.RawModelName);
                
                // These keys are added only when either flag is set, so single-slot,
                // single-endpoint cards omit them entirely and clients must treat them as
                // optional.
                if(deviceModel.IsMultiSlotsOccupied || deviceModel.IsMultiEndpoints)
                {
                    deviceMeta.Add("IsMultiSlotsOccupied", deviceModel.IsMultiSlotsOccupied);
                    deviceMeta.Add("IsMultiEndpoints", deviceModel.IsMultiEndpoints);
                    deviceMeta.Add("Endpoints", deviceModel.Endpoints);
                    // Visible is held as a number, and only the value 1 becomes true, so 0, 2 or
                    // any other value is sent as false.
                    deviceMeta.Add("Visible", deviceModel.Visible == 1);
                    deviceMeta.Add("EndpointIndex", deviceModel.EndpointIndex);
                    deviceMeta.Add("AddressInfo", deviceModel.AddressInfo);
                    deviceMeta.Add("OccupiedSlotList", deviceModel.OccupiedSlotList);
                    deviceMeta.Add("SlotOffset", deviceModel.SlotOffset);
                    deviceMeta.Add("RepresentChassisAddress", deviceModel.GenerateRepresentChassisAddress());
                    deviceMeta.Add("MaxLinkWidth", deviceModel.MaxLinkWidth);
                    deviceMeta.Add("ActualLinkWidth", deviceModel.ActualLinkWidth);
                }
            }
            return deviceMeta;
        }
    }
}
