// Stand-in for the vendor skin library's further skins and skin fragments that the client's theme
// module (ConnectionExpert.Client.Components.Theme) extends or merges (Keysight.Ccl.Wsl.UI.Resources.Skins): named, empty resource
// dictionaries (blank placeholders; the vendor's styles are not available).
using Keysight.Ccl.Wsl.UI.Managers;

namespace Keysight.Ccl.Wsl.UI.Resources.Skins
{
    public class BistraLight : Skin
    {
        public BistraLight() : base("BistraLight", SkinCategories.Framework)
        {
        }
    }

    public class BistraDark : Skin
    {
        public BistraDark() : base("BistraDark", SkinCategories.Framework)
        {
        }
    }

    public class BistraGray : Skin
    {
        public BistraGray() : base("BistraGray", SkinCategories.Framework)
        {
        }
    }

    public class SystemSkin : Skin
    {
        public SystemSkin() : base("System", SkinCategories.Framework)
        {
        }
    }

    public class AlvaSkin : Skin
    {
        public AlvaSkin() : base("Alva", SkinCategories.Framework)
        {
        }
    }

    public class AnimationsSkinFragment : Skin
    {
        public AnimationsSkinFragment() : base("Animations", SkinCategories.Framework)
        {
        }
    }

    public class ChromeSkinFragment : Skin
    {
        public ChromeSkinFragment() : base("Chrome", SkinCategories.Framework)
        {
        }
    }

    public class BistraExtensionsSkinFragment : Skin
    {
        public BistraExtensionsSkinFragment() : base("BistraExtensions", SkinCategories.Framework)
        {
        }
    }
}
