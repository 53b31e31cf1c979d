/*
 * Defines a skin with no layers of its own that attaches itself at L5 to the BistraDark instance
 * held by SkinManager.
 */
using System.Windows;
using Keysight.Ccl.Wsl.UI.Managers;
using Keysight.Ccl.Wsl.UI.Resources.Skins;

namespace ConnectionExpert.Client.Components.Theme
{
    /// <summary>
    /// Extension skin layered onto the dark version of bistra.
    /// </summary>
    public partial class BistraDark_AceExtensions : Skin
    {
        /// <summary>
        /// Construct the skin
        /// </summary>
        public BistraDark_AceExtensions() : base("BistraDark_AceExtensions", SkinCategories.WdXd)
        {
            // Register as an extension of the dark version of bistra
            Skin skin = SkinManager.Instance.FindSkinInstance(typeof(BistraDark));

            // The lookup result is not checked for null, so BistraDark must be registered before
            // this constructor runs, or the call throws.
            skin.RegisterSkinRelationship(typeof(BistraDark_AceExtensions), SkinMergeOrder.L5, SkinCompatibility.DesignedAlongside);
        }
    }
}
