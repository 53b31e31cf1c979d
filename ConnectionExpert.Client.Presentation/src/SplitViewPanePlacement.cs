/*
 * Lists the two sides on which a split view's pane can sit.
 */
namespace ConnectionExpert.Client.Presentation
{
    public enum SplitViewPanePlacement
    {
        Left,

        Right,
    }
}
