/*
 * Supplies a default notify message from SR and shows messages through a NotificationViewModel
 * resolved from the service provider; subclasses override only the message text.
 */
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Instruments {
    using System;

    public class DefaultInterfaceListNotifyMessageService : IInterfaceListNotifyMessageService {
        public DefaultInterfaceListNotifyMessageService(MyInstrumentListViewModel instrumentList, IServiceProvider serviceProvider) {
            mServiceProvider = serviceProvider;
            mInstrumentList = instrumentList;
        }

        public virtual string GetEmptyNotifyMessage() {
            return SR.GetString("LabelMessageAddInstruments");
        }

        public void ShowMessage(string message) {
            var noti = mServiceProvider.GetService<NotificationViewModel>();
            // A null or empty message shows nothing; otherwise the notification is made visible,
            // given the text and opened as a 480 by 320 dialog.
            if(!string.IsNullOrEmpty(message)) {
                noti.Visible = true;
                noti.NotificationText = message;
                noti.ShowInDialog(480, 320);
            }
        }

        private MyInstrumentListViewModel mInstrumentList;
        private IServiceProvider mServiceProvider;
    }
}
