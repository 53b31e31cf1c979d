/*
 * Describes one star trigger entry through a tag index, a controller slot number and an untyped
 * ArrayList of mapping entries. The numbers start at 0 and the list starts empty. The list is
 * returned by reference, so callers fill it in place and must cast its items when reading.
 */
using System;
using System.Collections;


namespace Dorbelio.GartaLin.Connectivity   
{
    public class StarTrigger : Object
    {
        private ArrayList m_starTriggerMapping;
        int m_tagIndex;
        int m_controllerSlotNum;

        public int ControllerSlotNum
        {
            get { return m_controllerSlotNum; }
            set { m_controllerSlotNum = value; }
        }

        public int TagIndex
        {
            get { return m_tagIndex; }
            set { m_tagIndex = value; }
        }

        public ArrayList StarTriggerMapping
        {
            get { return m_starTriggerMapping; }
            set { m_starTriggerMapping = value; }
        }

        public StarTrigger()
        {
            m_starTriggerMapping = new ArrayList();
            m_tagIndex = 0;
            m_controllerSlotNum = 0;
        }
    }
}
