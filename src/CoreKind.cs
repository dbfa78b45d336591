/*
 * Lists six core-assignment kinds as plain enum values without explicit numbers.
 */
namespace CoreAffinity;

public enum CoreKind
{
    None,
    NoneLegacy,
    Balanced,
    BalancedLegacy,
    Custom,
    CustomLegacy
}
