using System.Linq;

namespace SoftwareCommon.Utilities
{
    /// <summary>
    /// Validation rules shared by the applications.
    /// </summary>
    public static class Validation
    {
        /// <summary>
        /// Characters that Windows refuses in a file name; the same set is used on every platform, so a settings
        /// name valid here is valid on the microscope's PC.
        /// </summary>
        private static readonly char[] InvalidFileNameChars =
            "\"<>|:*?\\/".ToCharArray().Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();

        public static bool IsValidFileName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(InvalidFileNameChars) < 0;
        }
    }
}
