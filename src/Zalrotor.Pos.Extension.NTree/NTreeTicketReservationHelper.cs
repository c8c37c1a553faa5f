/*
 * Extension methods that read and write a ticket reservation under the "NTreeTicketReservation"
 * key of an article's ExtJson text; writing starts from an empty string when ExtJson is null.
 */
using Zalrotor.Core.Helpers;
using Zalrotor.Core.Transactions;

namespace Zalrotor.Pos.Extension.NTree
{
	public static class NTreeTicketReservationHelper
	{
		public static NTreeTicketReservation GetTicketReservation(this PosTransactionArticle article)
		{
			// A null ExtJson yields null rather than an exception.
			return article.ExtJson?.FromJson<NTreeTicketReservation>("NTreeTicketReservation");
		}

		public static void SetTicketReservation(this PosTransactionArticle article, NTreeTicketReservation reservation)
		{
			if (article.ExtJson == null) {
				article.ExtJson = "";
			}
			article.ExtJson = article.ExtJson.UpdateJson("NTreeTicketReservation", reservation);
		}
	}
}
