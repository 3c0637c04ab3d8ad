/*
 * Names three idle receiver variants; no behaviour is attached to them here.
 */
namespace ScoutExpressions;

enum IdleReceiver { Unavailable, Standard, WithMessageInfo }
