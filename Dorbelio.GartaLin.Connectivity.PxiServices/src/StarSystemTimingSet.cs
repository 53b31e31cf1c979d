/*
 * Pairs a tag index, which starts at 0, with an untyped ArrayList of timing set mapping entries
 * that starts empty. The list is returned by reference, so adding to the result changes this
 * object.
 */
using System;
using System.Collections;


namespace Dorbelio.GartaLin.Connectivity   
{
    public class StarSystemTimingSet : Object
    {
        private ArrayList m_starSystemTimingSetMapping;
        int m_tagIndex;

        public int TagIndex
        {
            get { return m_tagIndex; }
            set { m_tagIndex = value; }
        }

        public ArrayList StarSystemTimingSetMapping
        {
            get { return m_starSystemTimingSetMapping; }
            set { m_starSystemTimingSetMapping = value; }
        }

        public StarSystemTimingSet()
        {
            m_starSystemTimingSetMapping = new ArrayList();
            m_tagIndex = 0;
        }            
    }
}
