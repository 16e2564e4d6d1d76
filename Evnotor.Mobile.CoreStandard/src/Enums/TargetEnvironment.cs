/*
 * Lists target environments with implicit values, zero for Development through five for Beta.
 */
namespace Evnotor.Mobile.CoreStandard.Enums
{
    public enum TargetEnvironment
    {
        Development,
        QA,
        Production,
        Integration,
        Alpha,
        Beta
    }
}
