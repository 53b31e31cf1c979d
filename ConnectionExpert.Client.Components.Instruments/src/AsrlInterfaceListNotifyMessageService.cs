/*
 * Same notify message service as the default, but the empty-list message is the SR string stored
 * under LabelMessageAddAsrlInstrument.
 */
namespace ConnectionExpert.Client.Components.Instruments {
    using System;

    public class AsrlInterfaceListNotifyMessageService : DefaultInterfaceListNotifyMessageService {
        public AsrlInterfaceListNotifyMessageService(MyInstrumentListViewModel instrumentList, IServiceProvider serviceProvider) : base(instrumentList, serviceProvider) {
        }

        public override string GetEmptyNotifyMessage() {
            return SR.GetString("LabelMessageAddAsrlInstrument");
        }
    }
}
