/*
 * Records one trigger bus as a tag index and a slot list kept as one string; they start as 0 and
 * empty.
 */
using System;


namespace Dorbelio.GartaLin.Connectivity  
{
    public class TriggerBus : Object
    {
        string m_slotList;
        int m_tagIndex;

        public int TagIndex
        {
            get { return m_tagIndex; }
            set { m_tagIndex = value; }
        }

        public string SlotList
        {
            get { return m_slotList; }
            set { m_slotList = value; }
        }

        public TriggerBus()
        {
            m_slotList = string.Empty;
            m_tagIndex = 0;
        }
    }
}
