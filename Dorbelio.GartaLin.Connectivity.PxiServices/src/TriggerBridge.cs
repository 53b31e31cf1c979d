/*
 * Pairs a tag index, which starts at 0, with an untyped ArrayList of bridge details that starts
 * empty, so callers can add entries through the getter without creating the list first.
 */
using System;
using System.Collections;


namespace Dorbelio.GartaLin.Connectivity
{
    public class TriggerBridge: Object
    {
        private ArrayList m_triggerBridgeDetails;
        int m_tagIndex;

        public ArrayList TriggerBridgeDetails
        {
            get { return m_triggerBridgeDetails; }
            set { m_triggerBridgeDetails = value; }
        }

        public int TagIndex
        {
            get { return m_tagIndex; }
            set { m_tagIndex = value; }
        }

        public TriggerBridge()
        {
            m_triggerBridgeDetails = new ArrayList();
            m_tagIndex = 0;
        }
    }
}
