/*
 * A public class with only a constructor that does nothing.
 */
#region

using Utilities.Encryption;
using XmlRequestHandle;

#endregion

namespace UserSettings
{
    public class UserProxy
    {
        #region Constructor and destructor

        public UserProxy()
        {
        }

        #endregion
    }
}
