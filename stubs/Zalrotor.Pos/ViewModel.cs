// Stands in for the Zalrotor POS: its main view model and its dialogs, as a console UI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalrotor.Core.Definitions;
using Zalrotor.Core.Interfaces;
using Zalrotor.Core.Services;
using Zalrotor.Core.Transactions;
using Zalrotor.Pos.Helpers;

namespace Zalrotor.Pos.ViewModel
{
    public class MainViewModel
    {
        private static long _lastId = 10000000;

        public IPosPrincipal Principal { get; set; }
        public bool IsBusy { get; set; }
        public string BusyMessage { get; set; }
        public PosTransaction PosTransaction { get; private set; } = new PosTransaction();

        public event Action<PosTransaction, TransactionResults> OnAfterTransactionExecuted;
        public event Func<PosTransactionArticle, bool> OnArticleRemove;

        public void DisplayMessage(string message)
        {
            if (message != null)
                Console.WriteLine(message);
        }

        public void NewTransaction() => PosTransaction = new PosTransaction();

        public void Pay()
        {
            PosTransaction.Id = Interlocked.Increment(ref _lastId);
            TransactionService.Transactions[PosTransaction.Id] = PosTransaction;
            OnAfterTransactionExecuted?.Invoke(PosTransaction, TransactionResults.Success);
        }

        public void Annul(long transactionId)
        {
            NewTransaction();
            PosTransaction.AnnulationTransactionId = transactionId;
            Pay();
        }

        /// <summary>Removes the article where every handler agrees; comes back when the async work they started has ended.</summary>
        public void RemoveArticle(int receiptPosition)
        {
            var article = PosTransaction.TransactionArticles.FirstOrDefault(x => x.ReceiptPosition == receiptPosition);
            if (article == null)
                return;
            AsyncOperations.Run(() =>
            {
                var handlers = OnArticleRemove?.GetInvocationList().Cast<Func<PosTransactionArticle, bool>>() ?? [];
                if (handlers.All(handler => handler(article)))
                    PosTransaction.RemoveArticle(receiptPosition);
            });
        }
    }

    public static class MessageBoxViewModel
    {
        public static void Show(string message) => Console.WriteLine(message);

        public static bool Show(string title, string message, bool yesNo)
        {
            Console.WriteLine($"{title}: {message}{(yesNo ? " (y/n)" : "")}");
            return !yesNo || Console.ReadLine()?.Trim().ToLowerInvariant() == "y";
        }
    }

    public static class SelectionTileViewModel
    {
        /// <returns>The Id entered, or null where the line is empty.</returns>
        public static int? GetUserSelection(string title, IEnumerable<GenericDisplayable> items)
        {
            Console.WriteLine(title);
            foreach (var item in items)
                Console.WriteLine($"  {item.Id}: {item.Title?.Replace(Environment.NewLine, ", ")} {item.Description}");
            return int.TryParse(Console.ReadLine(), out var id) ? id : null;
        }
    }

    public static class DateInputViewModel
    {
        public static DateTime? GetDate(string title)
        {
            Console.WriteLine(title);
            return DateTime.TryParse(Console.ReadLine(), out var date) ? date : null;
        }
    }

    public static class MultiselectListViewModel
    {
        /// <summary>Asks a quantity for each item, kept within its MaxQuantity and within maxTotal for all.</summary>
        public static IEnumerable<MultiselectItem> GetUserSelection(string title, IEnumerable<MultiselectItem> items, int maxTotal)
        {
            Console.WriteLine(title);
            var total = 0;
            foreach (var item in items)
            {
                Console.WriteLine($"  {item.Title} {item.Description} (max {item.MaxQuantity}):");
                int.TryParse(Console.ReadLine(), out var quantity);
                item.SelectedQuantity = Math.Clamp(quantity, 0, Math.Min(item.MaxQuantity, maxTotal - total));
                total += item.SelectedQuantity;
            }
            return items;
        }
    }
}
