/*
 * Adapts plug-in objects written against the Agilent.ACE2.Public interfaces so they satisfy the
 * matching Keysight.ConnectionExpert.Public interfaces, and adapts host objects in the opposite
 * direction. CustomUiAgentTranslator is the entry point: it takes an untyped view factory or view
 * model and wraps it in WrapperCustomUiViewFactory or WrapperCustomUiViewModel. When the host
 * calls LocalInit on the view-model wrapper, the Keysight arguments are wrapped in the Mapping
 * classes so the plug-in receives Agilent types. GetDetails on the model wrapper wraps each
 * returned details object the same way. Every member forwards to the single wrapped object; no
 * wrapper keeps state of its own beyond that reference.
 */
using System;
using System.Linq;
using System.Text;
using Dorbelio.ConnectionExpert.CustomUiAgentTranslation;

//agilent packages
using Agilent.ACE2.Public;

// keysight packages
using Keysight.ConnectionExpert.Public;

namespace RennoLor
{
    #region Mapping class
    /// <summary>
    /// Device properties map
    /// </summary>
    class MappingCustomDeviceProperties : Agilent.ACE2.Public.ICustomDeviceProperties
    {
        #region private member
        /// <summary>
        /// The host-side object that receives every call. It is set once in the constructor, so it
        /// is never null after construction.
        /// </summary>
        private Keysight.ConnectionExpert.Public.ICustomDeviceProperties _current = null;
        #endregion

        #region ctor
        /// <summary>
        /// MappingCustomDeviceProperties class ctor
        /// </summary>
        /// <param name="current"></param>
        public MappingCustomDeviceProperties(Keysight.ConnectionExpert.Public.ICustomDeviceProperties current)
        {
            // Rejecting null here means a missing host object fails when LocalInit builds the
            // wrapper, not later at the first property call.
            if (current == null)
                throw new ArgumentNullException("current");
            _current = current;
        }
        #endregion

        #region ICustomDeviceProperties Members

        /// <summary>
        /// Forwards unchanged, so whatever the host returns for an unknown name also reaches the
        /// plug-in.
        /// </summary>
        public string GetCustomProperty(string name)
        {
            return _current.GetCustomProperty(name);
        }

        public string NotificationText
        {
            get
            {
                return _current.NotificationText;
            }
            set
            {
                _current.NotificationText = value;
            }
        }

        /// <summary>
        /// The default of true applies only when a caller uses this class as its static type. A
        /// call made through the Agilent interface takes that interface's own default, because C#
        /// binds optional values at the call site.
        /// </summary>
        public void SetCustomProperty(string name, string value, bool makeDirty = true)
        {
            _current.SetCustomProperty(name, value, makeDirty);
        }

        #endregion
    }

    /// <summary>
    /// inner map
    /// </summary>
    class MappingCustomUiModelAccess : Agilent.ACE2.Public.ICustomUiModelAccess
    {
        #region private member
        /// <summary>
        /// The host's model-access object. Instrument ids and VISA lookups are read from it live on
        /// each call, with no caching.
        /// </summary>
        private Keysight.ConnectionExpert.Public.ICustomUiModelAccess _current = null;
        #endregion

        #region ctor
        /// <summary>
        /// MappingCustomUiModelAccess class ctor
        /// </summary>
        /// <param name="current"></param>
        public MappingCustomUiModelAccess(Keysight.ConnectionExpert.Public.ICustomUiModelAccess current)
        {
            if (current == null)
                throw new ArgumentNullException("current");
            _current = current;
        }
        #endregion

        #region ICustomUiModelAccess Members

        public string FindInstrumentIdByVisaName(string visaName)
        {
            return _current.FindInstrumentIdByVisaName(visaName);
        }

        /// <summary>
        /// Each call builds a new MappingCustomUiInstrumentDetails, so two calls for the same id
        /// give different wrapper objects. If the host returns null, that constructor throws
        /// ArgumentNullException instead of passing null on.
        /// </summary>
        public Agilent.ACE2.Public.ICustomUiInstrumentDetails GetDetails(string InstrumentId)
        {
            return new MappingCustomUiInstrumentDetails(_current.GetDetails(InstrumentId));
        }

        /// <summary>
        /// The array the host returns is handed back as the same reference, with no copy, so the
        /// plug-in sees exactly the host's result.
        /// </summary>
        public string[] GetInstrumentIdsofVisaType(string visaType)
        {
            return _current.GetInstrumentIdsofVisaType(visaType);
        }

        public string[] InstrumentIds
        {
            get { return _current.InstrumentIds; }
        }

        #endregion
    }

    /// <summary>
    /// Final map
    /// </summary>
    class MappingCustomUiInstrumentDetails : Agilent.ACE2.Public.ICustomUiInstrumentDetails
    {
        #region private member
        /// <summary>
        /// The host's details object for one instrument. All typed getters below read their values
        /// from it by name.
        /// </summary>
        private Keysight.ConnectionExpert.Public.ICustomUiInstrumentDetails _current = null;
        #endregion
        #region ctor

        /// <summary>
        ///ctor
        /// </summary>
        /// <param name="current"></param>
        public MappingCustomUiInstrumentDetails(Keysight.ConnectionExpert.Public.ICustomUiInstrumentDetails current)
        {
            // Guarding here also covers GetDetails, which is the path that creates these objects.
            if (current == null)
                throw new ArgumentNullException("current");
            _current = current;
        }

        #endregion

        #region ICustomUiInstrumentDetails Members
        public string AgentName
        {
            get { return _current.AgentName; }
        }

        public bool Contains(string name)
        {
            return _current.Contains(name);
        }

        public bool GetBool(string name)
        {
            return _current.GetBool(name);
        }

        public double GetDouble(string name)
        {
            return _current.GetDouble(name);
        }

        public int GetInt(string name)
        {
            return _current.GetInt(name);
        }

        public string[] GetNames()
        {
            return _current.GetNames();
        }

        public string GetString(string name)
        {
            return _current.GetString(name);
        }

        /// <summary>
        /// Passes through the id the host reports for this instrument, which is not necessarily the
        /// string given to GetDetails.
        /// </summary>
        public string Id
        {
            get { return _current.Id; }
        }
        #endregion
    }
    #endregion

    #region class Translator

    /// <summary>
    /// Translator
    /// </summary>
    public class CustomUiAgentTranslator : Dorbelio.ConnectionExpert.CustomUiAgentTranslation.ICustomUiAgentTranslator
    {
        /// <summary>
        /// OriginType
        /// </summary>
        public Type OriginType
        {
            // Tells the caller which interface this translator accepts as input. Objects passed to
            // the Translate methods are expected to implement it or its view-model counterpart.
            get { return typeof(Agilent.ACE2.Public.ICustomUiViewFactory); }
        }

        /// <summary>
        /// TranslateUiViewFactory
        /// </summary>
        /// <param name="viewFactory"></param>
        /// <returns></returns>
        public Keysight.ConnectionExpert.Public.ICustomUiViewFactory TranslateUiViewFactory(object viewFactory)
        {
            // The as cast gives null for any object that is not an Agilent view factory, including
            // null itself. The wrapper constructor then throws ArgumentNullException naming
            // "origin", so a mismatched object fails here.
            return new WrapperCustomUiViewFactory(viewFactory as Agilent.ACE2.Public.ICustomUiViewFactory);
        }

        /// <summary>
        /// TranslateUiViewModel
        /// </summary>
        /// <param name="viewmodel"></param>
        /// <returns></returns>
        public Keysight.ConnectionExpert.Public.ICustomUiViewModel TranslateUiViewModel(object viewmodel)
        {
            // Uses the same cast-then-guard pattern as the factory: an object of the wrong type
            // ends in ArgumentNullException from the wrapper constructor.
            return new WrapperCustomUiViewModel(viewmodel as Agilent.ACE2.Public.ICustomUiViewModel);
        }
    }
    #endregion

    #region class [CustomUiViewFactory]
    /// <summary>
    /// ICustomUiViewFacotry implements
    /// </summary>
    public class WrapperCustomUiViewFactory : Keysight.ConnectionExpert.Public.ICustomUiViewFactory
    {
        #region private members
        /// <summary>
        /// The plug-in's factory. Each Create call below forwards to it, so whether a new
        /// UserControl is built per call depends on this object.
        /// </summary>
        Agilent.ACE2.Public.ICustomUiViewFactory _origin = null;

        #endregion

        #region ctor
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="origin"></param>
        public WrapperCustomUiViewFactory(Agilent.ACE2.Public.ICustomUiViewFactory origin)
        {
            // Guards the only field, so the forwarding members can use _origin without null
            // checks.
            if (origin == null)
                throw new ArgumentNullException("origin");
            _origin = origin;
        }
        #endregion
        #region ICustomUiViewFactory Members

        /// <summary>
        /// agent id
        /// </summary>
        public string AgentId
        {
            get { return _origin.AgentId; }
        }

        /// <summary>
        /// [create] AddEditCustomView
        /// </summary>
        /// <returns></returns>
        public System.Windows.Controls.UserControl CreateAddEditCustomView()
        {
            return _origin.CreateAddEditCustomView();
        }

        /// <summary>
        /// [create] DetailsCustomView
        /// </summary>
        /// <returns></returns>
        public System.Windows.Controls.UserControl CreateDetailsCustomView()
        {
            return _origin.CreateDetailsCustomView();
        }
        #endregion
    }
    #endregion

    #region class [CustomUiViewModel]
    /// <summary>
    /// wrapper implements
    /// </summary>
    public class WrapperCustomUiViewModel : Keysight.ConnectionExpert.Public.ICustomUiViewModel, Keysight.ConnectionExpert.Public.ICustomUiHelper
    {
        #region private members
        /// <summary>
        /// The plug-in's view model. Every view-model member except GetHelpLink forwards to it.
        /// </summary>
        private Agilent.ACE2.Public.ICustomUiViewModel _originViewModel = null;
        /// <summary>
        /// Set only when the view model also implements the Agilent helper interface, and null
        /// otherwise. GetHelpLink depends on this field.
        /// </summary>
        private Agilent.ACE2.Public.ICustomUiHelper _originHelper = null;
        #endregion
        #region ctor

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="origin"></param>
        public WrapperCustomUiViewModel(Agilent.ACE2.Public.ICustomUiViewModel origin)
        {
            if (origin == null)
                throw new ArgumentNullException("origin");
            _originViewModel = origin;
            // The helper is optional. A view model without it still wraps successfully; only
            // GetHelpLink's result changes.
            if(_originViewModel is Agilent.ACE2.Public.ICustomUiHelper)
            {
                _originHelper = _originViewModel as Agilent.ACE2.Public.ICustomUiHelper;
            }
        }
        #endregion

        #region ICustomUiViewModel Members

        /// <summary>
        /// agent id
        /// </summary>
        public string AgentId
        {
            get { return _originViewModel.AgentId; }
        }

        /// <summary>
        /// Can do accept
        /// </summary>
        /// <returns></returns>
        public bool CanDoAccept()
        {
            return _originViewModel.CanDoAccept();
        }

        /// <summary>
        /// Can do cancel
        /// </summary>
        /// <returns></returns>
        public bool CanDoCancel()
        {
            return _originViewModel.CanDoCancel();
        }

        /// <summary>
        ///Can do delete
        /// </summary>
        /// <returns></returns>
        public bool CanDoDelete()
        {
            return _originViewModel.CanDoDelete();
        }

        /// <summary>
        /// Can launch soft front panel
        /// </summary>
        /// <param name="isDirty"></param>
        /// <param name="isEdit"></param>
        /// <returns></returns>
        public bool CanLaunchSoftFrontPanel(bool isDirty, bool isEdit)
        {
            return _originViewModel.CanLaunchSoftFrontPanel(isDirty, isEdit);
        }

        /// <summary>
        ///  device id
        /// </summary>
        public string DeviceId
        {
            get { return _originViewModel.DeviceId; }
        }

        /// <summary>
        ///  do accpet
        /// </summary>
        public void DoAccept()
        {
            _originViewModel.DoAccept();
        }

        /// <summary>
        ///  do cancel
        /// </summary>
        public void DoCancel()
        {
            _originViewModel.DoCancel();
        }

        /// <summary>
        ///  do delete
        /// </summary>
        public void DoDelete()
        {
            _originViewModel.DoDelete();
        }

        /// <summary>
        /// local init
        /// </summary>
        /// <param name="customDevice"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public void LocalInit(Keysight.ConnectionExpert.Public.ICustomDeviceProperties customDevice , Keysight.ConnectionExpert.Public.ICustomUiModelAccess model)
        {
            // The device mapping is built first, so a null customDevice throws
            // ArgumentNullException before model is checked. In that case the plug-in's LocalInit
            // is never called.
            MappingCustomDeviceProperties map_customDevice = new MappingCustomDeviceProperties(customDevice);
            MappingCustomUiModelAccess map_model = new MappingCustomUiModelAccess(model);
            // The plug-in receives fresh wrappers on every LocalInit call. Any reference it keeps
            // stays tied to the host objects passed in on that call.
            _originViewModel.LocalInit(map_customDevice, map_model);

        }

        /// <summary>
        ///  soft front panel arguments 
        /// </summary>
        public string SoftFrontPanelArguments
        {
            get { return _originViewModel.SoftFrontPanelArguments; }
        }

        /// <summary>
        /// soft front panel path
        /// </summary>
        public string SoftFrontPanelPath
        {
            get { return _originViewModel.SoftFrontPanelPath; }
        }

        /// <summary>
        /// get view header
        /// </summary>
        /// <param name="isEdit"></param>
        /// <returns></returns>
        public string ViewHeader(bool isEdit)
        {
            return _originViewModel.ViewHeader(isEdit);
        }

        /// <summary>
        /// GetHelpLink
        /// </summary>
        /// <param name="isEdit"></param>
        /// <returns></returns>
        public String GetHelpLink(bool isEdit)
        {
            // Returns null when the plug-in view model does not implement the helper interface.
            // For example, a view model that implements only ICustomUiViewModel yields null for
            // both isEdit values, so callers must handle a missing link.
            return _originHelper != null ? _originHelper.GetHelpLink(isEdit) : null;
        }

        #endregion
    }
    #endregion
}
