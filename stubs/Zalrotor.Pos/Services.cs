// Stands in for the Zalrotor POS: its data services, over in-memory data that the caller fills.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalrotor.Core.Entities;
using Zalrotor.Core.Interfaces;
using Zalrotor.Core.Transactions;

namespace Zalrotor.Core.Services
{
    public class ExtensionService : IDisposable
    {
        public static List<Extension> Extensions { get; } = new List<Extension>();

        public ExtensionService(IPosPrincipal principal)
        {
        }

        public Task<IEnumerable<Extension>> GetAll(Func<Extension, bool> predicate) => Task.FromResult<IEnumerable<Extension>>(Extensions.Where(predicate).ToList());

        public void Dispose()
        {
        }
    }

    public class ArticleService : IDisposable
    {
        public static List<Article> Articles { get; } = new List<Article>();

        public ArticleService(IPosPrincipal principal)
        {
        }

        public Task<Article> GetByArticleNumber(string articleNumber) => Task.FromResult(Articles.FirstOrDefault(x => x.ArticleNumber == articleNumber));

        public void Dispose()
        {
        }
    }

    public class TransactionService : IDisposable
    {
        public static ConcurrentDictionary<long, PosTransaction> Transactions { get; } = new ConcurrentDictionary<long, PosTransaction>();

        public Task<PosTransaction> GetById(long id) => Task.FromResult(Transactions.GetValueOrDefault(id));

        public void SetTransactionExtJson(long id, string extJson) => Transactions[id].ExtJson = extJson;

        public void Dispose()
        {
        }
    }
}
