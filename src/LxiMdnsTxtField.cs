namespace Agilent.TMFramework.Connectivity.MdnsBrowser
{
    /// <summary>
    /// Provides one "key=value" field of an LXI service instance's TXT record.
    /// </summary>
    public class LxiMdnsTxtField
    {
        private string m_key;
        private string m_value;

        /// <summary>
        /// Constructs a new LxiMdnsTxtField.
        /// </summary>
        public LxiMdnsTxtField()
        {
            m_key = string.Empty;
            m_value = string.Empty;
        }

        /// <summary>
        /// Gets the key, the part of the TXT string before the first "=".
        /// </summary>
        public string Key
        {
            get
            {
                return m_key;
            }
            internal set
            {
                m_key = value;
            }
        }

        /// <summary>
        /// Gets the value, the part of the TXT string after the first "=".
        /// </summary>
        public string Value
        {
            get
            {
                return m_value;
            }
            internal set
            {
                m_value = value;
            }
        }
    }
}
