/*
 * Pairs a tag index, which starts at 0, with an untyped ArrayList of line mapping details that
 * starts empty. The list accepts any object type, so code reading its items must cast them.
 */
using System;
using System.Collections;


namespace Dorbelio.GartaLin.Connectivity
{
    public class LineMappingSpec: Object
    {
        private ArrayList m_lineMappingSpecDetails;
        int m_tagIndex;

        public ArrayList LineMappingSpecDetails
        {
            get { return m_lineMappingSpecDetails; }
            set { m_lineMappingSpecDetails = value; }
        }

        public int TagIndex
        {
            get { return m_tagIndex; }
            set { m_tagIndex = value; }
        }

        public LineMappingSpec()
        {
            m_lineMappingSpecDetails = new ArrayList();
            m_tagIndex = 0;
        }
    }
}
