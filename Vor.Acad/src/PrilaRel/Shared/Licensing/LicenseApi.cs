/*
 * Declares license states, license kinds, request paths and trial length.
 */
namespace PrilaRel.Shared.Licensing
{
    internal enum LicenseState { NotActivated, Trial, TrialExpired, Licensed, Invalid }

    internal enum LicenseKind { Full, Trial }

    internal static class LicenseApi
    {
        /// <summary>
        /// Both paths are relative, with no leading slash.
        /// </summary>
        public const string ActivatePath = "api/v1/activate";
        public const string TrialPath = "api/v1/trial";

        public const int TrialDays = 3;
    }
}
