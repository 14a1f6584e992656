using Newtonsoft.Json;
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Defines a condition consists of field name, match type, query operator and search value.
    /// </summary>
    public class QueryCondition
    {
        /// <summary>
        /// This single service object is reused, so every read of QueryObject returns the same
        /// instance.
        /// </summary>
        private readonly LicenseManagerService.QueryCondition m_Object;
        private string m_FieldName;
        private object m_SearchValue;
        private List<object> m_SearchValList;
        private bool m_ReverseOperator;
        private SqlQueryOperator m_QueryOperator;

        /// <summary>
        /// Specify the match type. It will be ignored if it's in a list.
        /// - 0 : Match whole.
        /// - 1 : Match Prefix.
        /// - 2 : Match Suffix.
        /// - 3 : Match any.
        /// </summary>
        private int m_MatchType;

        /// <summary>
        /// Specify the field name that will be used in the condition.
        /// </summary>
        public string FieldName
        {
            get { return m_FieldName; }
            set { m_FieldName = value; }
        }

        /// <summary>
        /// Specifies the value to be compared to. This will be ignored if the searchValList has values.
        /// It may include space, tab or minus sign in the middle.
        /// e.g. hello--test  good%%bad who are you? we-are-fine 1 2 3 a b+
        /// If it contains '+' in double quotes, it will be considered exact one.
        /// e.g. "hello--test" "good*bad" "who are you%?" "we-are-fine" "1 2 3" "a b+"
        ///      "*hello" "good*" "b*a" "a*"
        /// To specify wildcard phrase, use * and % to represent wildcards. Use \* or \% if you want a literal interpretation of * or %.
        /// e.g. hello*test good*bad who?are?you "1 2 3"
        /// There exists four match types to build the SQL like search word.
        /// Each condition's search value will be affected by what match type the search condition is set.
        /// And every search value will be used lower case.
        /// Match wholo : The search value will not be changed
        /// Match Prefix: The closed quotation mark will be removed and append a * at the end of the string.
        /// Match suffix: The starting quotation mark will be removed and append a * at the begin of the string.
        /// Match any   : Remove the quotation and append a * at both start and end of the string.
        /// </summary>
        public object SearchValue
        {
            get { return m_SearchValue; }
            set { m_SearchValue = value; }
        }


        /// <summary>
        /// Specifies the value list to be compared to if multi-values used. This property has higher priority than searchValue.
        /// </summary>
        public List<object> SearchValList
        {
            get { return m_SearchValList; }
            set { m_SearchValList = value; }
        }

        /// <summary>
        /// The default value is false, that means if the operator is > then we should use > in the sql query.
        /// However, the value is true, that means if the operator is > then we should use <= in the sql query.
        /// </summary>
        public bool ReverseOperator
        {
            get { return m_ReverseOperator; }
            set { m_ReverseOperator = value; }
        }

        /// <summary>
        /// Specifies the operator that will be used in the SQL expression.
        /// supported operators:
        ///  0: =
        ///  1: <
        ///  2: <=
        ///  3: >
        ///  4: >=
        ///  5: <> (not equal to, !=)
        /// </summary>
        public SqlQueryOperator QueryOperator
        {
            get { return m_QueryOperator; }
            set { m_QueryOperator = value; }
        }

        /// <summary>
        /// Specify the match type. It will be ignored if it's in a list.
        /// - 0 : Match whole.
        /// - 1 : Match Prefix.
        /// - 2 : Match Suffix.
        /// - 3 : Match any.
        /// </summary>
        public int MatchType
        {
            get { return m_MatchType; }
            set { m_MatchType = value; }
        }

        internal LicenseManagerService.QueryCondition QueryObject
        {
            get
            {
                // Each read overwrites the shared object with current values. Anyone holding an
                // earlier result sees these later changes too.
                m_Object.FieldName = m_FieldName;
                m_Object.ReverseOperator = m_ReverseOperator;
                m_Object.SearchValue = m_SearchValue;
                // A null SearchValList is sent as null, not as an empty array.
                m_Object.SearchValList = m_SearchValList?.ToArray();
                // Cast by number, so SqlQueryOperator must keep the same values as the service
                // enum.
                m_Object.QueryOperator = (LicenseManagerService.SqlQueryOperator)m_QueryOperator;
                m_Object.MatchType = m_MatchType;
                return m_Object;
            }
        }

        /// <summary>
        /// Create a QueryCondition instance with default values
        /// </summary>
        public QueryCondition()
        {
            // Defaults are an empty value list, an empty search value, Equal, not reversed, and
            // MatchType 0.
            this.m_SearchValList = new List<object>();
            this.m_SearchValue = string.Empty;
            this.m_ReverseOperator = false;
            this.m_QueryOperator = SqlQueryOperator.Equal;
            this.m_Object = new LicenseManagerService.QueryCondition();
        }
    }
}
