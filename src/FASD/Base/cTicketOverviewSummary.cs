using System.Collections.Generic;

namespace LORDALIX.FASD.Base
{
	/// <summary>
	/// Collection counting current ticket states
	/// </summary>
	public class cTicketOverviewSummary : Dictionary<enumTicketOverviewCategoryRow, Dictionary<enumTicketOverviewCategoryColumn, int>> { }

}
