/*
 * Colour state of a status panel. AdjustmentTipsView maps Correct, Warning and Error to colours,
 * and Default to transparent.
 */
namespace Plugin.Sdk.Wpf.Controls
{
    public enum StatusPanelState
    {
        Default,
        Correct,
        Warning,
        Error,
    }
}
