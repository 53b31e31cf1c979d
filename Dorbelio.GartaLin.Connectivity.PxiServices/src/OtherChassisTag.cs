/*
 * Holds one named tag: a name that starts empty, an index that starts at 0, and an untyped
 * ArrayList of details that starts empty rather than null. The details list is returned by
 * reference, so callers add entries to it directly.
 */
using System;
using System.Collections;


namespace Dorbelio.GartaLin.Connectivity   
{
    public class OtherChassisTag : Object
    {
        private ArrayList m_tagDetails;
        int m_tagIndex;
        string m_tagName;

        public string TagName
        {
            get { return m_tagName; }
            set { m_tagName = value; }
        }

        public ArrayList TagDetails
        {
            get { return m_tagDetails; }
            set { m_tagDetails = value; }
        }

        public int TagIndex
        {
            get { return m_tagIndex; }
            set { m_tagIndex = value; }
        }

        public OtherChassisTag()
        {
            m_tagDetails = new ArrayList();
            m_tagIndex = 0;
            m_tagName = string.Empty;
        }
    }
}
