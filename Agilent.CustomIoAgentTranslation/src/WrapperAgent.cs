/*
 * Adapts an origin-side custom IO agent to the Kt agent and manual-add interfaces. The
 * configuration accessor is wrapped once at construction. Devices leave as WrapperDevice, and
 * model access comes in the other way as MappingCustomRestrictedModelAccess. Manual-add calls are
 * forwarded only when the wrapped agent also implements the origin manual-add interface; otherwise
 * they return an empty list or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.ACE2.Public;
using Agilent.CustomIoAgentTranslation.Properties;
using Kt = Keysight.ConnectionExpert.Public;

namespace Agilent.CustomIoAgentTranslation
{
    internal class WrapperAgent : Kt.ICustomIoAgent, Kt.ICustomManuallyAdd
    {
        private ACE2.Public.ICustomIoAgent _originAgent;
        /// <summary>
        /// Stays null when the wrapped agent lacks manual-add support. The manual-add members test
        /// it before use.
        /// </summary>
        private ACE2.Public.ICustomManuallyAdd _originManuallyAdd = null;
        private Kt.ICustomConfig _config = null;

        public WrapperAgent(ACE2.Public.ICustomIoAgent agent)
        {
            if (agent == null)
            {
                throw new ArgumentNullException();
            }
            _originAgent = agent;
            // Created once, so ConfigAccessor returns the same wrapper every time. If the agent's
            // ConfigAccessor is null, WrapperConfig throws and construction fails.
            _config = new WrapperConfig(_originAgent.ConfigAccessor);

            if (agent is ICustomManuallyAdd)
            {
                _originManuallyAdd = agent as ICustomManuallyAdd;
            }            
        }

        public string AgentId
        {
            get
            {
                return _originAgent.AgentId;
            }
        }

        public Kt.ICustomConfig ConfigAccessor
        {
            get
            {
                return _config;
            }
        }

        public Kt.ICustomDevice CreateDevice(Dictionary<string, string> rawProperties)
        {
            return new WrapperDevice(_originAgent.CreateDevice(rawProperties));
        }

        public bool VerifyDevice(Kt.ICustomDevice device, out string failureReason)
        {
            bool result = false;
            // Must be assigned first because it is passed by ref below. The origin agent may
            // overwrite it.
            failureReason = string.Empty;
            
            WrapperDevice converted = device as WrapperDevice;
            if (converted != null)
            {
                result = _originAgent.VerifyDevice(converted.Origin, ref failureReason);
            }
            else
            {
                // Only a WrapperDevice can be unwrapped for the origin agent. Any other device, or
                // null, fails with the WrongType resource text as the reason.
                result = false;
                failureReason = Resources.WrongType;
            }
            return result;
        }

        public void InitializeModelAccess(Kt.ICustomRestrictedModelAccess modelAccess)
        {
            _originAgent.InitializeModelAccess(new MappingCustomRestrictedModelAccess(modelAccess));
        }

        #region ICustomManuallyAdd
        public List<string> GetManuallyAddableViewNames()
        {
            List<string> ret = new List<string>();
            if (_originManuallyAdd != null)
            {
                ret = _originManuallyAdd.GetManuallyAddableViewNames();
            }

            return ret;
        }

        public Kt.ICustomDevice GetDefaultDevice(string viewName)
        {
            Kt.ICustomDevice ret = null;
            if (_originManuallyAdd != null)
            {
                ret = new WrapperDevice(_originManuallyAdd.GetDefaultDevice(viewName));
            }
            return ret;
        }

        public List<Kt.ICustomDevice> GetManuallyEditableDevices()
        {
            List<Kt.ICustomDevice> ret = new List<Kt.ICustomDevice>();
            if (_originManuallyAdd != null)
            {
                // The Select is lazy. AddRange below enumerates it once and creates a new wrapper
                // per device at that point.
                IEnumerable<WrapperDevice> availableDevices = _originManuallyAdd.GetManuallyEditableDevices().Select(d =>
                {
                    return new WrapperDevice(d);
                });

                ret.AddRange(availableDevices);
            }
            return ret;
        }

        #endregion
    }
}
