/*
 * Defines a skin that takes BistraExtensionsSkinFragment as its own L1 layer and, when a
 * BistraLight instance exists, attaches itself to that instance as an L5 extension. It also holds
 * a KeyUp handler for hyperlinks that turns a bare Space release into a direct run of the
 * hyperlink's command.
 */
using System.Diagnostics;
using System.Windows.Documents;
using System.Windows.Input;
using Keysight.Ccl.Wsl.UI.Managers;
using Keysight.Ccl.Wsl.UI.Resources.Skins;

namespace ConnectionExpert.Client.Components.Theme
{
    /// <summary>
    /// Skin for the AceFundamentals package.
    /// This file also serves as the root and leader of the AceFundamentals application's bistra extension skin stack
    /// </summary>
    public partial class AceFundamentalsSkin : Skin
    {
        /// <summary>
        /// Construct the skin
        /// </summary>
        public AceFundamentalsSkin() : base("AceFundamentalsSkin", SkinCategories.Wd607Extension)
        {
            // Establish skin relationships
            this.RegisterSkinRelationship(typeof(BistraExtensionsSkinFragment), SkinMergeOrder.L1, SkinCompatibility.DesignedAlongside);

            // Register as an extension of the light version of bistra
            Skin skin = SkinManager.Instance.FindSkinInstance(typeof(BistraLight));
            // When the skin manager has no BistraLight instance, the extension is not registered
            // and construction still succeeds.
            if (skin != null)
            {
                skin.RegisterSkinRelationship(typeof(AceFundamentalsSkin), SkinMergeOrder.L5, SkinCompatibility.DesignedAlongside);
            }
        }

        /// <summary>
        /// Safeguard against keyboard actions on stale resources. Ensure commands are only activated by physical keyboard clicks.
        /// </summary>
        private void Hyperlink_KeyUp(object sender, KeyEventArgs e)
        {
            // The Click event of a hyperlink fires when space is pressed while the hyperlink has keyboard focus. This can occur
            // when a control is disabled and a hyperlink on that control contained the focus at the time. Here we handle the KeyUp
            // event of the hyperlinks and determine if space was pressed without modifiers (which is what happens during normal focus navigation)
            // and accept the event if focus is such that it could have been caused by a key, meaning this is a physical key input.
            if (e.Key != Key.Space)
                return;
            // Space pressed with Shift, Ctrl or Alt held is ignored, so only a bare Space reaches
            // the command.
            if (e.KeyboardDevice.Modifiers != ModifierKeys.None)
                return;
            Hyperlink hyperlink = e.Source as Hyperlink;
            if (hyperlink == null)
            {
                // A source that is not a Hyperlink is only traced, and the event stays unhandled
                // so other handlers still see it.
                System.Diagnostics.Trace.WriteLine("Expected type HyperLink, got " + e.Source.GetType().FullName);
                return;
            }
            // Marking the event handled stops it from routing further up the element tree.
            e.Handled = true;
            // The command, when one is set, receives the hyperlink's CommandParameter.
            if (hyperlink.Command != null)
                hyperlink.Command.Execute(hyperlink.CommandParameter);
        }
    }
}
