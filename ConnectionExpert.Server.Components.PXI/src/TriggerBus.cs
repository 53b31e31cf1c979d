/*
 * Holds the state of one PXI trigger bus: its number, line count, the slots wired to it, and six
 * per-line lists (TriggerResvData, routing source bus and line, owners, error text and
 * KCEChangeable). The constructor sizes each per-line list to the line count. Every list setter
 * stores a copy, and the TriggerResvData, routing and owner setters ignore any list whose length
 * differs from NumOfLines. Clone and Equals rely on that sizing to copy and compare the bus line
 * by line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConnectionExpert.Server.Components.PXI
{
    public class TriggerBus
    {
        private int m_busNum;
        private int m_numOfLines;  // 8 by default
        private List<int> m_triggerResvData;
        private List<int> m_triggerRoutingSrcBus;
        private List<int> m_triggerRoutingSrcLine;
        private List<string> m_triggerOwners;
        private List<string> m_errors;
        private List<int> m_kCEChangeable;     // 0 = no pending change in KCE (default); 1 value updated
        private List<int> m_slotList;  // modules index in the chassis physically connected to the bus

        /// <summary>
        /// Builds a default bus, then sets NumOfLines before the per-line lists so their length
        /// checks use the source's line count; every list is copied, so the clone shares no list
        /// with this bus.
        /// </summary>
        public TriggerBus Clone()
        {
            TriggerBus bus = new TriggerBus(1, 8);
            bus.BusNum = this.BusNum;
            bus.NumOfLines = this.NumOfLines;
            bus.TriggerResvData = new List<int>(this.TriggerResvData);
            bus.TriggerRoutingSrcBus = new List<int>(TriggerRoutingSrcBus);
            bus.TriggerRoutingSrcLine = new List<int>(TriggerRoutingSrcLine);
            bus.SlotList = new List<int>(SlotList);

            bus.TriggerOwners = new List<string>(TriggerOwners);
            bus.Errors = new List<string>(Errors);
            bus.KCEChangeable = new List<int>(KCEChangeable);            
            return bus;
        }
        /// <summary>
        /// Errors, KCEChangeable and SlotList ignore null and copy any other list without checking
        /// its length.
        /// </summary>
        public List<string> Errors
        {
            get { return m_errors; }
            set
            {
                if (value != null)
                    m_errors = new List<string>(value);
            }
        }
        public List<int> KCEChangeable
        {
            get { return m_kCEChangeable; }
            set
            {
                if (value != null)
                    m_kCEChangeable = new List<int>(value);
            }
        }

        public List<int> SlotList
        {
            get { return m_slotList; }
            set
            {
                if (value != null)
                    m_slotList = new List<int>(value);
            }
        }

        /// <summary>
        /// These four setters keep the old list without any signal when the new one is null or its
        /// count differs from NumOfLines.
        /// </summary>
        public List<string> TriggerOwners
        {
            get { return m_triggerOwners; }
            set
            {
                if (value != null && value.Count == m_numOfLines)
                    m_triggerOwners = new List<string>(value);
            }
        }
        public List<int> TriggerRoutingSrcLine
        {
            get { return m_triggerRoutingSrcLine; }
            set
            {
                if (value != null && value.Count == m_numOfLines)
                    m_triggerRoutingSrcLine = new List<int>(value);
            }
        }
       
        public List<int> TriggerRoutingSrcBus
        {
            get { return m_triggerRoutingSrcBus; }
            set
            {
                if (value != null && value.Count == m_numOfLines)
                    m_triggerRoutingSrcBus = new List<int>(value);
            }
        }
        public List<int> TriggerResvData
        {
            get { return m_triggerResvData; }
            set
            {
                if (value != null && value.Count == m_numOfLines)
                    m_triggerResvData = new List<int>(value);    
            }
        }
        /// <summary>
        /// Values of 0 or less are ignored. Changing the count does not resize existing lists, so
        /// afterwards the checked setters accept only lists of the new length, and Equals returns
        /// false until all lists match it.
        /// </summary>
        public int NumOfLines
        {
            get { return m_numOfLines; }
            set
            {
                if (value > 0)  // must have 8 lines as of now
                    m_numOfLines = value;
            }
        }
        /// <summary>
        /// Values below 1 are ignored.
        /// </summary>
        public int BusNum
        {
            get { return m_busNum; }
            set
            {
                if (value >= 1)
                    m_busNum = value;
            }
        }
        /// <summary>
        /// A busNum below 2 becomes 1 and a non-positive lines becomes 8; for example,
        /// TriggerBus(0, 0) gives bus 1 with eight zeroed lines and an empty SlotList.
        /// </summary>
        public TriggerBus(int busNum, int lines = 8)
        {
            if (busNum >= 2)
                m_busNum = busNum;   // busNum = [LBR2 ~ LBR9]
            else
                m_busNum = 1;
            if (lines > 0)
                m_numOfLines = lines;   
            else
                m_numOfLines = 8; //default is 8 for LBR1 - LBR9, you can assume that the slot number
                                  // due to the trigger bus number and no 1 bias (0 is the last one)
                                  // 4*1 + (1 - 9) + 1: LBR2 - [4 ~ 12] - LBR9 - [1~8]
                                  // 4*1 + (2 - 9) + 1: LBR3 - [5 ~ 12] - LBR9 - [1~8]
                                  // ......
                                  // 4*1 + (7 - 9) + 1: LBR8 - [10~12] - LBR9 - [1~8]
                                  // 4*1 + (8 - 9) + 1: LBR9 - [12]    - LBR9 - [1~8]
                                  // hence, we know that LBR(n).slot(m) = 4*n + m - 9 (non-zero)
            m_triggerResvData = Enumerable.Repeat(0, m_numOfLines).ToList();
            m_triggerRoutingSrcBus = Enumerable.Repeat(0, m_numOfLines).ToList();
            m_triggerRoutingSrcLine = Enumerable.Repeat(0, m_numOfLines).ToList();
            m_triggerOwners = Enumerable.Repeat(string.Empty, m_numOfLines).ToList();
            m_errors = Enumerable.Repeat(string.Empty, m_numOfLines).ToList();
            m_kCEChangeable = Enumerable.Repeat(0, m_numOfLines).ToList();
            m_slotList = new List<int>();
        }

        /// <summary>
        /// Compares bus number and line count, then SlotList element by element in order, then
        /// every per-line list, returning false at the first difference or when any list of this
        /// bus lacks exactly NumOfLines entries. As an overload rather than an override of
        /// object.Equals, it is not used by List.Contains or hash-based collections.
        /// </summary>
        public bool Equals(TriggerBus another_tb)
        {
            bool _result = false;
            if (this.BusNum == another_tb.BusNum && this.NumOfLines == another_tb.NumOfLines)
            {
                // check if the connected slot list is same
                if (this.SlotList.Count == another_tb.SlotList.Count)
                {
                    for (int i = 0; i < this.SlotList.Count; i++)
                    {
                        if (this.SlotList[i] != another_tb.SlotList[i])
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                // check resource status
                if ((this.TriggerOwners.Count == another_tb.TriggerOwners.Count) &&
                    (this.Errors.Count == another_tb.Errors.Count) &&
                    (this.TriggerResvData.Count == another_tb.TriggerResvData.Count) &&
                    (this.TriggerRoutingSrcBus.Count == another_tb.TriggerRoutingSrcBus.Count) &&
                    (this.TriggerRoutingSrcLine.Count == another_tb.TriggerRoutingSrcLine.Count) &&
                    (this.KCEChangeable.Count == another_tb.KCEChangeable.Count) &&
                    (this.TriggerRoutingSrcLine.Count == this.NumOfLines) &&
                    (this.TriggerRoutingSrcBus.Count == this.NumOfLines) &&
                    (this.TriggerResvData.Count == this.NumOfLines) &&
                    (this.TriggerOwners.Count == this.NumOfLines) &&
                    (this.Errors.Count == this.NumOfLines) &&
                    (this.KCEChangeable.Count == this.NumOfLines))
                {
                    for (int i = 0; i < this.NumOfLines; i++)
                    {
                        if (this.TriggerOwners[i] != another_tb.TriggerOwners[i] ||
                            this.Errors[i] != another_tb.Errors[i] ||
                            this.KCEChangeable[i] != another_tb.KCEChangeable[i] ||
                            this.TriggerResvData[i] != another_tb.TriggerResvData[i] ||
                            this.TriggerRoutingSrcBus[i] != another_tb.TriggerRoutingSrcBus[i] ||
                            this.TriggerRoutingSrcLine[i] != another_tb.TriggerRoutingSrcLine[i]
                            )
                        {
                            return false;
                        }
                    }
                    _result = true;
                }
            }
            return _result;
        }
    }
}
