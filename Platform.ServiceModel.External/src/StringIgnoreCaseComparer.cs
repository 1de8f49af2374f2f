using System.Collections.Generic;

namespace Platform.ServiceModel.External
{

    /// <summary>
    /// String compare ignoring case sensitivity for generics.
    /// 
    /// Example is for Dictionary collections.
    /// </summary>
    public class StringIgnoreCaseComparer: EqualityComparer<string> {
        /// <summary>
        /// s1 must not be null, because calling Equals on a null s1 throws NullReferenceException.
        /// A null s2 just gives false.
        /// </summary>
        public override bool Equals(string s1, string s2)
        {
            // The result depends on the current thread culture, so the same two strings can
            // compare differently under different cultures.
            return s1.Equals(s2, System.StringComparison.CurrentCultureIgnoreCase);
        }

        public override int GetHashCode(string s)
        {
            return base.GetHashCode();
        }
    }
}
