/*
 * Exposes revision details as compile-time constants, which C# copies into any code that uses them
 * when that code is built.
 */
namespace SVN_INFO
    {
    /// <summary>
    /// Сведения о ревизии
    /// </summary>
    public class SVN_Info
        {
        /// <summary>
        /// This number also appears at the end of both revision strings below, so a change must be
        /// made in all three.
        /// </summary>
        public const int SVN_REVISION_NUMBER = 1835;
        public const string SVN_REVISION = "1.2.1835";
        public const string SVN_REVISION_BUILD = "1.2 build 1835";
        public const bool MODIFICATION_FOUND = true;
        public const string SVN_REVISION_DATE = "2022/12/12 23:03:35";
        }
    }
