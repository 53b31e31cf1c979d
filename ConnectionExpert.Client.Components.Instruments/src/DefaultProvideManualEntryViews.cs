/*
 * Maps view names to manual add and edit views in two steps: a view id resolves to an agent id,
 * and the agent id selects a registered view. All keys are lower-cased with the invariant culture
 * at both registration and lookup, so names match regardless of case. The Register methods return
 * this so calls can be chained, and a lookup returns null whenever either step has no entry.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class DefaultProvideManualEntryViews : IProvideManualEntryViews
    {
        IDictionary<string, string> mViewIdToAgentIdDic = new Dictionary<string, string>();
        IDictionary<string, SdiAddEditInstrumentView> mAddViewDic = new Dictionary<string, SdiAddEditInstrumentView>();
        IDictionary<string, SdiAddEditInstrumentView> mEditViewDic = new Dictionary<string, SdiAddEditInstrumentView>();

        public IProvideManualEntryViews Register(string viewId, string viewAgentId)
        {
            lock (mViewIdToAgentIdDic)
            {
                // Registering the same view id again overwrites its agent id; a null id or agent
                // id fails here because the call is made on it.
                mViewIdToAgentIdDic[viewId.ToLowerInvariant()] = viewAgentId.ToLowerInvariant();
            }
            return this;
        }

        public IProvideManualEntryViews RegisterAddView(string viewAgentId, SdiAddEditInstrumentView addView)
        {
            lock (mAddViewDic)
            {
                mAddViewDic[viewAgentId.ToLowerInvariant()] = addView;
            }
            return this;
        }

        public IProvideManualEntryViews RegisterEditView(string viewAgentId, SdiAddEditInstrumentView editView)
        {
            lock (mEditViewDic)
            {
                mEditViewDic[viewAgentId.ToLowerInvariant()] = editView;
            }
            return this;
        }

        public ContentControl GetManualAddView(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var viewId = name.ToLowerInvariant();
            // The lookups read the dictionaries without the lock that the Register methods take.
            if (!mViewIdToAgentIdDic.ContainsKey(viewId))
            {
                return null;
            }
            var viewAgentId = mViewIdToAgentIdDic[viewId];
            if (!mAddViewDic.ContainsKey(viewAgentId))
            {
                return null;
            }
            return mAddViewDic[viewAgentId];
        }

        public ContentControl GetManualEditView(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // The edit view id is the name up to and including the first " instrument", leading
            // space included. For example "LAN Instrument #2" lowers to "lan instrument #2", the
            // key is found at index 3, and the view id becomes "lan instrument". A name without
            // that text returns null.
            var key = " instrument";
            var lowerName = name.ToLowerInvariant();
            var keyIndex = lowerName.IndexOf(key, StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return null;
            }
            var viewId = lowerName.Substring(0, keyIndex + key.Length);
            if (!mViewIdToAgentIdDic.ContainsKey(viewId))
            {
                return null;
            }
            var viewAgentId = mViewIdToAgentIdDic[viewId];
            if (!mEditViewDic.ContainsKey(viewAgentId))
            {
                return null;
            }
            return mEditViewDic[viewAgentId];
        }
    }

}
