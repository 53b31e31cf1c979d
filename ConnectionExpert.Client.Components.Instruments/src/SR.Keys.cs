/*
 * Each key's value equals its own name, so the constant passed to SR.GetString is the entry name
 * looked up in the module's resources. Keeping the two identical is what makes a lookup find its
 * string.
 */
namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Resource keys the validation rules and editors pass to SR.GetString.
    /// </summary>
    internal partial class SR
    {
        public const string LabelHeaderDetailFor = "LabelHeaderDetailFor";
        public const string MessageContainsInvalidChars = "MessageContainsInvalidChars";
        public const string MessageInputIsEmpty = "MessageInputIsEmpty";
        public const string MessageInputLengthOver30 = "MessageInputLengthOver30";
        public const string MessageSiclFirstIsNotLetter = "MessageSiclFirstIsNotLetter";
        public const string MessageValueOutOfRange = "MessageValueOutOfRange";
        public const string ValueNullErrorMessage = "ValueNullErrorMessage";
    }
}
