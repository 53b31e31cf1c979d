/*
 * Lists the layouts a split view can use for its pane.
 */
namespace ConnectionExpert.Client.Presentation
{
    public enum SplitViewDisplayMode
    {
        Overlay,

        Inline,

        CompactOverlay,

        CompactInline,
    }
}
