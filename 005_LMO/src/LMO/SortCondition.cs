using Newtonsoft.Json;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Specifies the field and order for sorting
    /// </summary>
    public class SortCondition
    {
        /// <summary>
        /// Setters write straight into this object. SortObject hands out the same instance, so
        /// later changes reach anyone already holding it.
        /// </summary>
        private readonly LicenseManagerService.SortCondition m_Object;

        /// <summary>
        /// Specifies the field for sorting.
        /// </summary>
        public string FieldName
        {
            get { return m_Object.FieldName; }
            set { m_Object.FieldName = value; }
        }

        /// <summary>
        /// Indicates if the list to be sorted with reverse direction.
        /// </summary>
        public bool Reverse
        {
            get { return m_Object.Reverse; }
            set { m_Object.Reverse = value; }
        }

        internal LicenseManagerService.SortCondition SortObject
        {
            get { return m_Object; }
        }

        /// <summary>
        /// Create a SortCondition instance.
        /// </summary>
        public SortCondition()
        {
            m_Object = new LicenseManagerService.SortCondition();
        }
    }
}
