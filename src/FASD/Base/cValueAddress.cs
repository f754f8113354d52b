namespace LORDALIX.FASD.Base
{
	/// <summary>
	/// An address inside a datatable with one row per circumstances and one column per day in past
	/// </summary>
	public class cValueAddress
	{
		/// <summary>
		/// Fully qualified name of the table "db.tbl" or "db.dbo.tbl"
		/// </summary>
		public string ValueTable { get; set; }

		/// <summary>
		/// Name of the column to extract information from
		/// </summary>
		public string ValueColumn { get; set; }

		/// <summary>
		/// The past-day-index of the column to use
		/// </summary>
		public int DayIndex { get; set; }
	}
}
