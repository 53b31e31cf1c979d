/*
 * Defines a skin with no layers of its own that attaches itself at L5 to the BistraLight instance
 * held by SkinManager.
 */
using System.Windows;
using Keysight.Ccl.Wsl.UI.Managers;
using Keysight.Ccl.Wsl.UI.Resources.Skins;

namespace ConnectionExpert.Client.Components.Theme
{
    /// <summary>
    /// Extension skin layered onto the light version of bistra.
    /// </summary>
    public partial class BistraLight_AceExtensions : Skin
    {
        /// <summary>
        /// Construct the skin
        /// </summary>
        public BistraLight_AceExtensions() : base("BistraLight_AceExtensions", SkinCategories.WdXd)
        {
            // Register as an extension of the light version of bistra
            Skin skin = SkinManager.Instance.FindSkinInstance(typeof(BistraLight));

            // The lookup result is not checked for null, so BistraLight must be registered before
            // this constructor runs, or the call throws.
            skin.RegisterSkinRelationship(typeof(BistraLight_AceExtensions), SkinMergeOrder.L5, SkinCompatibility.DesignedAlongside);
        }
    }
}
