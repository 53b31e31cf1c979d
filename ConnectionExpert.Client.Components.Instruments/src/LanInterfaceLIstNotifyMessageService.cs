/*
 * Same notify message service as the default, but the empty-list message is the SR string stored
 * under LabelMessageAddLanInstrument.
 */
namespace ConnectionExpert.Client.Components.Instruments {
    using System;

    public class LanInterfaceLIstNotifyMessageService : DefaultInterfaceListNotifyMessageService {
        public LanInterfaceLIstNotifyMessageService(MyInstrumentListViewModel instrumentList, IServiceProvider serviceProvider) : base(instrumentList, serviceProvider) {
        }

        public override string GetEmptyNotifyMessage() {
            return SR.GetString("LabelMessageAddLanInstrument");
        }
    }
}
