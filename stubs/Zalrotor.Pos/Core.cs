// Stands in for the Zalrotor POS: its logging, principal, definitions and entities, as far as the plug-in uses them.
using System;

namespace Zalrotor.Core
{
    public class LogManager
    {
        private readonly Type _type;

        public LogManager(Type type)
        {
            _type = type;
        }

        public void LogError(string message) => Console.Error.WriteLine($"ERROR {_type.Name}: {message}");

        public void LogError(string message, Exception ex) => LogError($"{message}: {ex}");
    }
}

namespace Zalrotor.Core.Interfaces
{
    public interface IPosPrincipal
    {
    }
}

namespace Zalrotor.Core.Definitions
{
    public enum TransactionResults { Success }

    public enum CommandScopes { Transaction }

    public enum UnitQuantityModes { Pieces, TwoDecimalHours }
}

namespace Zalrotor.Core.Entities
{
    public class Article
    {
        public string ArticleNumber { get; set; }
        public string Title { get; set; }
        public decimal Price { get; set; }
    }

    public class Extension
    {
        public string TypeName { get; set; }
        public string SettingsJson { get; set; }
    }
}
