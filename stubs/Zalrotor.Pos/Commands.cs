// Stands in for the Zalrotor POS: the base of its commands, as the POS runs them.
using Zalrotor.Core;
using Zalrotor.Core.Definitions;
using Zalrotor.Core.Transactions;
using Zalrotor.Pos.Helpers;
using Zalrotor.Pos.ViewModel;

namespace Zalrotor.Pos.Commands
{
    public abstract class BaseCommand : System.IDisposable
    {
        protected readonly MainViewModel _viewModel;
        protected readonly LogManager log;

        protected BaseCommand(CommandScopes scope, MainViewModel viewModel)
        {
            _viewModel = viewModel;
            log = new LogManager(GetType());
        }

        public MainViewModel ViewModel => _viewModel;

        public PosTransaction PosTransaction => _viewModel.PosTransaction;

        public virtual void ExecuteCore(object parameter)
        {
        }

        public virtual void DisposeCore()
        {
        }

        /// <summary>Runs the command and comes back when the async work it started has ended.</summary>
        public void Execute(object parameter) => AsyncOperations.Run(() => ExecuteCore(parameter));

        public void Dispose() => DisposeCore();
    }
}
