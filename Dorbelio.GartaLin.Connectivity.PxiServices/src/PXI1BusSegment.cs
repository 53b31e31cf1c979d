/*
 * Describes one bus segment through a tag index, a slot list kept as one string, and an untyped
 * ArrayList of details. The constructor starts the string and the list empty, so neither getter
 * returns null unless a setter stores null.
 */
using System;
using System.Collections;


namespace Dorbelio.GartaLin.Connectivity   
{
    public class PXI1BusSegment : Object
    {
        private ArrayList m_busSegmentDetails;
        int m_tagIndex;
        string m_slotList;

        public string SlotList
        {
            get { return m_slotList; }
            set { m_slotList = value; }
        }

        public int TagIndex
        {
            get { return m_tagIndex; }
            set { m_tagIndex = value; }
        }

        public ArrayList BusSegmentDetails
        {
            get { return m_busSegmentDetails; }
            set { m_busSegmentDetails = value; }
             }

        public PXI1BusSegment()
        {
            m_busSegmentDetails = new ArrayList();
            m_slotList = string.Empty;
            m_tagIndex = 0;
        }
    }
}
