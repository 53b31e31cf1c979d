/*
 * Declares shared wizard types: enums for step edits, register access kinds, grid columns and step
 * purposes; a Steps container pairing an untyped list with two index values; a read-only holder
 * for context help strings; and an abstract base from which DMA configuration variants derive to
 * fill, clear, validate and write DMA settings against a shared wizard window.
 */
using System.Collections;
using System.IO;

namespace ModularDriverWizard
{
    public enum StepOperation
    {
        AddStepAfter,
        AddStepBefore,
        EditStep,
        DeleteStep,
    }

    public enum SequenceStepAccessType
    {
        /// <summary>
        /// Each access type has an explicit value, so its integer stays the same even if the
        /// members are reordered.
        /// </summary>
        Read = 0,
        Compare = 1,
        Write = 2,
        NotEqualsCompare =3,
        MaskedRW = 4,
        MaskedReadOfGeoAddr = 5,
    }

    public enum GridColumns
    {
        /// <summary>
        /// Values are implicit, from Access = 0 to Value = 5, so reordering members changes any
        /// integer taken from them.
        /// </summary>
        Access,
        Width,
        Space,
        Offset,
        Mask,
        Value
    }

    public enum StepType
    {
        None,
        InterruptDetect,
        InterruptQuisce,
        FailSafe,
        GeographicalAddress,
    }

    public class Steps
    {
        /// <summary>
        /// ArrayList stores its items as object, so callers must cast each step they read.
        /// </summary>
        ArrayList m_steps;
        int m_IdxMappedToRow1 = 0;
        int m_SelectedMapIdx = 0;
    
        // Constructor
        public Steps()
        {
            m_steps = new ArrayList();
            m_IdxMappedToRow1 = 0;
            m_SelectedMapIdx = 0;
        }
    
        // Properties
        public ArrayList ArrayList
        {
            get { return m_steps; }
            // The setter replaces the whole list reference, and later reads return the new list.
            set { m_steps = value; }
        }

        public int IdxMappedToRow1
        {
            get { return m_IdxMappedToRow1; }
            set { m_IdxMappedToRow1 = value; }
        }

        public int SelectedMapIdx
        {
            get { return m_SelectedMapIdx; }
            set { m_SelectedMapIdx = value; }
        }
    }

    // Class containing context help info for the items on each page
    public class ContextHelpItem
    {
        private string m_helpAvailableLayer;
        private string m_helpTopicPrefix;
        private string m_helpTopicSuffix;
        private string m_helpFilePath;

        public string AvailableLayer
        {
            get { return m_helpAvailableLayer; }
        }

        public string TopicPrefix
        {
            get { return m_helpTopicPrefix; }
        }

        public string TopicSuffix
        {
            get { return m_helpTopicSuffix; }
        }

        public string FilePath
        {
            get { return m_helpFilePath; }
        }

        /// <summary>
        /// The fields are assigned only here and have no setters, so a help item cannot change
        /// after it is built.
        /// </summary>
        public ContextHelpItem(string helpAvailableLayer, string helpTopicPrefix, string helpTopicSuffix, string helpFilePath)
        {
            m_helpAvailableLayer = helpAvailableLayer;
            m_helpTopicPrefix = helpTopicPrefix;
            m_helpTopicSuffix = helpTopicSuffix;
            m_helpFilePath = helpFilePath;
        }
    }


    public abstract class DmaConfiguration
    {
        /// <summary>
        /// Set once by the constructor and used by derived classes to reach the wizard window.
        /// </summary>
        protected Window1 m_wizWindow;

        public abstract void PopulatePerChannelDmaPage();
        public abstract void PopulateAdditionalPerChannelDmaPage();
        public abstract void DepopulatePerChannelDmaPage();
        public abstract void DepopulateAdditionalPerChannelDmaPage();
        public abstract void AddDmaKeys(StreamWriter sw);
        public abstract bool ValidatePerChannelDmaInfo();

        public DmaConfiguration(Window1 w)
        {
            m_wizWindow = w;
        }
    }
}
