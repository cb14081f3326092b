/*
 * Holds one cached value with its key and two optional expiry windows: a sliding one counted from
 * the last read of Value, and an absolute one counted from construction. A zero TimeSpan means no
 * limit, so an item with both windows at zero never expires.
 */
using System;

namespace IXNETRO.Library.BLL
{
    [Serializable]
    public class CacheItem
    {
        private object m_value;
        private string m_key;
        private TimeSpan m_updated_by_access_time = TimeSpan.Zero;
        private TimeSpan m_absolute_expiration_time = TimeSpan.Zero;
        /// <summary>
        /// Starts at construction, so an item that is never read counts its sliding window from
        /// creation.
        /// </summary>
        private DateTime m_last_access_time = DateTime.Now;
        private readonly DateTime m_created_time =DateTime.Now;

        public DateTime Created_Time
        {
            get { return m_created_time; }
        }

        public object Value
        {
            get
            {
                // Only reading Value restarts the sliding window; reading Key or Last_Access_Time
                // does not.
                m_last_access_time = DateTime.Now;

                return m_value;
            }
            set { m_value = value; }
        }

        public string Key
        {
            get { return m_key; }
            set { m_key = value; }
        }

        public TimeSpan Updated_By_Access_Time
        {
            get { return m_updated_by_access_time; }
            set { m_updated_by_access_time = value; }
        }

        public DateTime Last_Access_Time
        {
            get { return m_last_access_time; }
            set { m_last_access_time = value; }
        }

        public TimeSpan Absolute_Expiration_Time
        {
            get { return m_absolute_expiration_time; }
            set { m_absolute_expiration_time = value; }
        }

        public bool Expired
        {
            get
            {
                bool _ret = false;

                // The sliding window wins: when it is nonzero, the absolute window is never
                // checked.
                if (Updated_By_Access_Time != TimeSpan.Zero)
                {
                    // With a 10-minute window and a last read 12 minutes ago, 12 > 10, so the item
                    // is expired; at exactly 10 minutes it is not, since the comparison is strict.
                    _ret = (DateTime.Now - Last_Access_Time) > Updated_By_Access_Time;
                }
                else if (Absolute_Expiration_Time != TimeSpan.Zero)
                {
                    _ret = (DateTime.Now - Created_Time) > Absolute_Expiration_Time;
                }

                return _ret;
            }
        }

        /// <summary>
        /// The absolute window stays zero, so only the sliding window can expire this item.
        /// </summary>
        public CacheItem(string key, object value, TimeSpan updated_by_access_time)
        {
            m_updated_by_access_time = updated_by_access_time;

            m_value = value;

            m_key = key;
        }
        public CacheItem(string key, object value, TimeSpan updated_by_access_time, TimeSpan absolute_expiration_time)
        {
            m_updated_by_access_time = updated_by_access_time;
            m_absolute_expiration_time = absolute_expiration_time;

            m_value = value;

            m_key = key;
        }
    }
}
