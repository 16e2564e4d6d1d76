/*
 * Maps six TargetEnvironment values to short tags that start with "@". For example, Integration
 * gives "@int" and Production gives "@pro".
 */
using System;
using Evnotor.Mobile.CoreStandard.Enums;

namespace Evnotor.Mobile.CoreStandard.Extensions
{
    public static class EnumExtensions
    {
        public static string ToShortString(this TargetEnvironment env)
        {
            switch (env)
            {
                case TargetEnvironment.Development:
                    return "@dev";
                case TargetEnvironment.Alpha:
                    return "@alpha";
                case TargetEnvironment.Beta:
                    return "@beta";
                case TargetEnvironment.Integration:
                    return "@int";
                case TargetEnvironment.QA:
                    return "@qa";
                case TargetEnvironment.Production:
                    return "@pro";
                // Any other value throws ArgumentOutOfRangeException and carries the rejected
                // value, for example an unnamed number cast to TargetEnvironment. A newly added
                // member also throws until it gets its own case.
                default:
                    throw new ArgumentOutOfRangeException(nameof(env), env, null);
            }
        }
    }
}
