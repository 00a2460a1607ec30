/*
 * Keeps an authentication mode as its enum name string and parses that string back on each read,
 * with the default given at construction passed to the parser as the fallback.
 */
using DRARORO.ALM.CredentialManager.Internal.Helpers;

namespace DRARORO.ALM.CredentialManager.ALMAuthSettings
{
    public class AlmAuthenticationMode
    {
        private readonly AlmAuthenticationModes m_defaultValue;

        private object m_value;

        public AlmAuthenticationMode(string key, AlmAuthenticationModes defaultValue)
        {
            m_defaultValue = defaultValue;
        }

        /// <summary>
        /// Setting stores value.ToString() in m_value, and reading parses it again through
        /// EnumHelper.ParseEnum.
        /// </summary>
        public AlmAuthenticationModes Value
        {
            get => EnumHelper.ParseEnum((string) m_value, m_defaultValue);
            set => m_value = value.ToString();
        }
    }
}
