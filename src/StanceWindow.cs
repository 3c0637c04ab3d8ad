/*
 * Menu window for the wheel that neither opens at start nor selects anything on open.
 */
namespace ScoutExpressions;

internal sealed class StanceWindow : MenuWindow
{
    public override bool openOnStart => false;
    public override bool selectOnOpen => false;
}
