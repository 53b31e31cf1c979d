/*
 * One register step of an interrupt detect / remove / fail-safe or geographical-address sequence
 * (used by Window1 and WindowSpecifyStepWithMask): access type, data width, address space (BAR 0-5,
 * 6 = CFG), hex byte offset, static or dynamic mask and write/compare value, plus the texts the step
 * grid shows for it.
 */
namespace ModularDriverWizard
{
    public class SequenceStep
    {
        public SequenceStep()
        {
            AccessType = SequenceStepAccessType.Read;
            DataWidth = 32;
            ByteOffset = string.Empty;
            WriteCompareValue = string.Empty;
            UseStaticMask = true;
            StaticMask = string.Empty;
            DynamicMaskOffset = string.Empty;
            StepType = StepType.None;
        }

        public SequenceStepAccessType AccessType { get; set; }

        public int DataWidth { get; set; }

        public int BarNum { get; set; }

        public string ByteOffset { get; set; }

        public string WriteCompareValue { get; set; }

        public bool UseStaticMask { get; set; }

        public string StaticMask { get; set; }

        public bool InvertMask { get; set; }

        public int DynamicMaskBarNum { get; set; }

        public string DynamicMaskOffset { get; set; }

        public StepType StepType { get; set; }

        /// <summary>Access column of the step grid.</summary>
        public string AccessString
        {
            get
            {
                switch (AccessType)
                {
                    case SequenceStepAccessType.Compare: return "Compare";
                    case SequenceStepAccessType.Write: return "Write";
                    case SequenceStepAccessType.NotEqualsCompare: return "Not Equals Compare";
                    case SequenceStepAccessType.MaskedRW: return "Masked Read/Write";
                    case SequenceStepAccessType.MaskedReadOfGeoAddr: return "Masked Read";
                    default: return "Read";
                }
            }
        }

        private bool HasMask
        {
            get
            {
                return AccessType == SequenceStepAccessType.MaskedRW || AccessType == SequenceStepAccessType.Compare ||
                       AccessType == SequenceStepAccessType.NotEqualsCompare || AccessType == SequenceStepAccessType.MaskedReadOfGeoAddr;
            }
        }

        /// <summary>Mask column (hex digits): the static mask, or the dynamic mask's offset; empty for steps without a mask.</summary>
        public string MaskString
        {
            get { return !HasMask ? string.Empty : (UseStaticMask ? StaticMask : DynamicMaskOffset); }
        }

        /// <summary>Value column (hex digits): the write/compare value; empty for plain reads.</summary>
        public string ValueString
        {
            get { return AccessType == SequenceStepAccessType.Read ? string.Empty : WriteCompareValue; }
        }
    }
}
