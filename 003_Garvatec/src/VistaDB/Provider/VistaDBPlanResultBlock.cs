namespace VistaDB.Provider
{
    /// <summary>
    /// Root block of a plan: records which kind of statement produced the result and its text, with
    /// the other plan blocks as children.
    /// </summary>
    internal class VistaDBPlanResultBlock : VistaDBPlanBlock
    {
        #region external enum ResultType

		/// <summary>Specifies the type of the data to be returned by the VistaDBDataReader.</summary>
        public enum ResultType
        {
			/// <summary>The data is the product of a SELECT statement.</summary>
			Select,

			/// <summary>The data is the product of an INSERT statement.</summary>
			Insert,

			/// <summary>The data is the product of an UPDATE statement.</summary>
			Update,

			/// <summary>The data is the product of a DELETE statement.</summary>
			Delete,

			/// <summary>Other, such as a Data Description Language (DDL) statement.</summary>
			Other = 128,
        }

        #endregion

        ResultType planResultType;
        string queryText;

        internal VistaDBPlanResultBlock(SqlQuery query, VistaDBPlanBlock[] childs)
            : base(BlockType.Result, childs)
        {
            // The query must not be null: GetResultType returns Other for null, but the next line
            // reads CommandText and throws.
            this.planResultType = GetResultType(query);
            this.queryText = query.CommandText;
        }

        // ********* Private Functions **************** //
        private static ResultType GetResultType(SqlQuery param0)
        {
            if (param0 is SelectQuery)
            {
                return ResultType.Select;
            }
            if (param0 is InsertQuery)
            {
                return ResultType.Insert;
            }
            if (param0 is UpdateQuery)
            {
                return ResultType.Update;
            }
            if (param0 is DeleteQuery)
            {
                return ResultType.Delete;
            }
            // The first matching check wins. Anything not one of the four query types, including
            // null, falls through to Other.
            return ResultType.Other;
        }

        #region external Properties (2) 

        /// <summary>Gets the current plan result type.</summary>
        public ResultType PlanResultType
        {
            get { return planResultType; }
        }

        /// <summary>Gets the current select query text.</summary>
        public string QueryText
        {
            get { return queryText; }
        }
        #endregion

    }
}
