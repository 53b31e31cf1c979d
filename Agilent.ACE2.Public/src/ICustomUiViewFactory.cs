using System.Windows.Controls;

namespace Agilent.ACE2.Public
{
    /// <summary>
    /// A custom UI agent: makes the views the client shows to add, edit and show a device of the
    /// io-agent with the same AgentId. Each view's DataContext is its ICustomUiViewModel.
    /// </summary>
    public interface ICustomUiViewFactory
    {
        string AgentId { get; }

        UserControl CreateAddEditCustomView();

        UserControl CreateDetailsCustomView();
    }

    /// <summary>
    /// The view model behind a custom UI agent's view; the client's dialog calls it.
    /// </summary>
    public interface ICustomUiViewModel
    {
        string AgentId { get; }

        /// <summary>Id of the device being edited; the client uses it as the device's address.</summary>
        string DeviceId { get; }

        string ViewHeader(bool isEdit);

        /// <summary>Hands the view model the device's properties and read access to the client's instruments.</summary>
        void LocalInit(ICustomDeviceProperties customDevice, ICustomUiModelAccess model);

        bool CanDoAccept();

        bool CanDoCancel();

        bool CanDoDelete();

        void DoAccept();

        void DoCancel();

        void DoDelete();

        bool CanLaunchSoftFrontPanel(bool isDirty, bool isEdit);

        string SoftFrontPanelPath { get; }

        string SoftFrontPanelArguments { get; }
    }

    /// <summary>
    /// Implemented by a view model that offers help.
    /// </summary>
    public interface ICustomUiHelper
    {
        string GetHelpLink(bool isEdit);
    }
}
