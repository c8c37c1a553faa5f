// Stands in for the Zalrotor POS: a transaction and its articles.
using System.Collections.Generic;
using System.Linq;
using Zalrotor.Core.Definitions;
using Zalrotor.Core.Entities;

namespace Zalrotor.Core.Transactions
{
    public class PosTransaction
    {
        public long Id { get; set; }
        public int PointOfSaleId { get; set; } = 1;
        public long? AnnulationTransactionId { get; set; }
        public string ExtJson { get; set; }
        public List<PosTransactionArticle> TransactionArticles { get; } = new List<PosTransactionArticle>();

        public PosTransactionArticle AddArticle(Article article, decimal unitPrice, decimal quantity, bool newPosition)
        {
            var posArticle = new PosTransactionArticle
            {
                Title = article.Title,
                Price = unitPrice * quantity,
                Quantity = quantity,
                ReceiptPosition = TransactionArticles.Select(x => x.ReceiptPosition).DefaultIfEmpty().Max() + 1,
            };
            TransactionArticles.Add(posArticle);
            return posArticle;
        }

        public void RemoveArticle(int receiptPosition) => TransactionArticles.RemoveAll(x => x.ReceiptPosition == receiptPosition);
    }

    public class PosTransactionArticle
    {
        public string ExtJson { get; set; }
        public string Title { get; internal set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public int ReceiptPosition { get; set; }
        public bool IsReturned { get; set; }
        public UnitQuantityModes UnitQuantityMode { get; set; }

        public void SetTitle(string title) => Title = title;
    }
}
