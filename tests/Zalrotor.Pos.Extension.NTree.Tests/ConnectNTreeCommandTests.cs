/*
 * Drives ConnectNTreeCommand end to end against the NTreeServer stub process, through the stub POS
 * view model and its console dialogs. The constructor starts the server, loads two ticket articles
 * into the static ArticleService list and creates the command, and only then redirects Console
 * output and errors into StringWriters that the assertions search. Each test answers the prompts
 * with a scripted reader. It then checks the transaction's articles and asks the server directly,
 * through a separate NTreeApiClient, how many tickets of event 101 remain free.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zalrotor.Core.Entities;
using Zalrotor.Core.Helpers;
using Zalrotor.Core.Services;
using Zalrotor.Pos.ViewModel;

namespace Zalrotor.Pos.Extension.NTree.Tests
{
    /// <summary>Each test starts stubs/NTreeServer on a free loopback port with ntree.json, and answers the dialogs through the console;
    /// being one class, the tests never run in parallel.</summary>
    public class ConnectNTreeCommandTests : IDisposable
    {
        /// <summary>
        /// Route prefix of every call; the stub server maps all its endpoints under the same group.
        /// </summary>
        private const string Api = "/plugin/misc/webshop/api/";
        // One port for all tests: the plug-in's client caches its HttpClient by token, and by nothing where it has none.
        private static readonly int _port = FreePort();
        private readonly string _url = $"http://127.0.0.1:{_port}";
        /// <summary>
        /// Replaced on each restart; Dispose kills whichever process is current.
        /// </summary>
        private Process _server;
        /// <summary>
        /// Answer returns only the slice of this text written during one act.
        /// </summary>
        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// The stub LogManager writes its ERROR lines to Console.Error, so logged failures are
        /// searched for here.
        /// </summary>
        private readonly StringWriter _errors = new StringWriter();
        private readonly MainViewModel _viewModel = new MainViewModel();
        private ConnectNTreeCommand _command;
        /// <summary>
        /// Has its own login and talks to the server directly, to read availability and to change
        /// reservations without going through the command.
        /// </summary>
        private readonly NTreeApiClient _api;
        /// <summary>
        /// Tomorrow's UTC date as eight digits; the stub selection dialog parses it with
        /// int.TryParse, and such a number fits in an int.
        /// </summary>
        private readonly string _tomorrow = DateTime.UtcNow.Date.AddDays(1).ToString("yyyyMMdd");

        public ConnectNTreeCommandTests()
        {
            // StartServer returns only once the port accepts connections; the console is
            // redirected last, so only what the tests trigger is captured.
            StartServer();
            // The list is static and outlives each test instance, so it is emptied before the two
            // articles are added.
            ArticleService.Articles.Clear();
            // The sale test expects ticket 1001 to carry product 501 and its article title to
            // begin with Adult.
            ArticleService.Articles.Add(new Article { ArticleNumber = "NT_501", Title = "Adult", Price = 20m });
            ArticleService.Articles.Add(new Article { ArticleNumber = "NT_502", Title = "Child", Price = 10m });
            Connect("s3cret", _url);
            _api = new NTreeApiClient(_url, "pos", "s3cret");
            Console.SetOut(_output);
            Console.SetError(_errors);
        }

        /// <summary>
        /// The command is disposed before the server is killed; WaitForExit lets the process end,
        /// so the shared port is free for the next test's server.
        /// </summary>
        public void Dispose()
        {
            _command.Dispose();
            _server.Kill();
            _server.WaitForExit();
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused loopback port, which is read and released for
        /// the server to take.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void StartServer(bool ownData = false)
        {
            // Swaps the tests project folder for stubs/NTreeServer in this output path, so both
            // projects must be built to the same bin layout.
            var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Zalrotor.Pos.Extension.NTree.Tests"), Path.Combine("stubs", "NTreeServer")), "NTreeServer.dll");
            // Without ownData, --data points at the ntree.json in this output folder; with it, the
            // server reads the data.json beside itself. Standard output goes to a pipe, not the
            // shared terminal.
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {_url} --Logging:LogLevel:Default=Warning" + (ownData ? "" : $" --data \"{Path.Combine(AppContext.BaseDirectory, "ntree.json")}\"")) { RedirectStandardOutput = true });
            // Process.Start returns before the server listens, so this polls until a TCP connect
            // succeeds.
            Eventually(() =>
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", _port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        private void RestartServer(bool ownData = false)
        {
            // Killing drops all the server's in-memory tokens, reservations and sales; the new
            // process starts again from its data file.
            _server.Kill();
            _server.WaitForExit();
            StartServer(ownData);
        }

        /// <summary>Creates the command as the POS does, with the NTree extension record behind another one.</summary>
        private void Connect(string secret, string url)
        {
            // The old command is disposed before a new one is created on the same view model.
            _command?.Dispose();
            // The list is static, so records of an earlier test are cleared first.
            ExtensionService.Extensions.Clear();
            // A decoy record whose SettingsJson is not valid JSON; the tests expect the NTree
            // command to work with it in the list.
            ExtensionService.Extensions.Add(new() { TypeName = "Zalrotor.Pos.Extension.Other", SettingsJson = "not json" });
            // WebshopId 3 and ShowEventUpToDays 7; url may point where nothing listens, as one
            // test does with port 1.
            ExtensionService.Extensions.Add(new() { TypeName = "Zalrotor.Pos.Extension.NTree.ConnectNTreeCommand", SettingsJson = $"{{\"Url\":\"{url}\",\"ClientId\":\"pos\",\"SecretKey\":\"{secret}\",\"WebshopId\":3,\"ShowEventUpToDays\":7}}" });
            _command = new ConnectNTreeCommand(_viewModel);
        }

        /// <summary>Gives the answers, and does beforeLast just before the last one is read.</summary>
        private sealed class AnswerReader(string[] answers, Action beforeLast) : StringReader(string.Join(Environment.NewLine, answers) + Environment.NewLine)
        {
            /// <summary>
            /// Drops by one on each read and reaches zero only on the read of the last answer, so
            /// beforeLast runs once; with five answers it runs on the fifth read.
            /// </summary>
            private int _left = answers.Length;

            public override string ReadLine()
            {
                if (--_left == 0)
                    beforeLast?.Invoke();
                // Once the answers run out this gives null, which the stub dialogs take as no
                // choice, a count of 0 or a no.
                return base.ReadLine();
            }
        }

        private string Answer(Action act, params string[] answers) => Answer(act, null, answers);

        private string Answer(Action act, Action beforeLast, params string[] answers)
        {
            // Each call installs a new reader, so leftover answers of an earlier act are never
            // read later.
            Console.SetIn(new AnswerReader(answers, beforeLast));
            var start = _output.GetStringBuilder().Length;
            act();
            return _output.ToString().Substring(start);
        }

        /// <summary>
        /// The articles are checked right after this returns, which relies on Execute waiting for
        /// the async work the command starts.
        /// </summary>
        private string Sell(params string[] answers) => Answer(() => _command.Execute(null), answers);

        /// <summary>
        /// Answers 1, tomorrow, event 101, then counts 2 and 1; a third count prompt reads null and
        /// gets 0.
        /// </summary>
        private string SellTour() => Sell("1", _tomorrow, "101", "2", "1");

        /// <summary>
        /// Single throws if the ticket is missing from event 101; .Result blocks on the async call.
        /// </summary>
        private int Available(int ticketId) => _api.Get<List<EventTicketInfoDto>>(Api + "EventTicket/events/101/tickets").Result.Single(t => t.Id == ticketId).WebshopAvailableTickets;

        /// <summary>
        /// A minute in the past: the stub then counts the reservation's unsold seats as free, while
        /// sold seats stay taken.
        /// </summary>
        private void Expire(int reservationId) => Assert.True(_api.Patch($"{Api}EventTicket/reservations/{reservationId}/expires", new SetEventTicketReservationExpiresRequestVM { ExpiresDateTimeUtc = DateTime.UtcNow.AddMinutes(-1) }).Result);

        /// <summary>
        /// Reaches the command's non-public instance method with one null argument; renaming it or
        /// changing its parameters makes this throw at run time.
        /// </summary>
        private void ExtendReservations() => typeof(ConnectNTreeCommand).GetMethod("ExtendReservationsValidity", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(_command, new object[] { null });

        /// <summary>
        /// Up to 100 checks 100 ms apart, about ten seconds, then one last check that must hold.
        /// </summary>
        private static void Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Null when ExtJson is empty or has no NTreeReservationGuid entry.
        /// </summary>
        private static Guid? SaleGuid(Zalrotor.Core.Transactions.PosTransaction transaction) => transaction.ExtJson.FromJson<Guid?>("NTreeReservationGuid");

        [Fact]
        public void Sell_ReservesTheChosenTicketsAndAddsOneArticlePerKind()
        {
            var output = SellTour();

            Assert.Contains("Select a day", output);
            Assert.Contains("Late tour", output);
            Assert.Contains("NT_599", output);
            var articles = _viewModel.PosTransaction.TransactionArticles;
            // One article per kind chosen, with its count as the quantity; the kind given 0 adds
            // no article.
            Assert.Equal(new[] { 2m, 1m }, articles.Select(a => a.Quantity));
            Assert.StartsWith("Adult - Tour ", articles[0].Title);
            var reservation = articles[0].GetTicketReservation();
            Assert.Equal((1001, 501, 2), (reservation.TicketId, reservation.ProductId, reservation.Barcodes.Count));
            // Both articles share one ReservationUid, so the sale made a single reservation for
            // all its kinds.
            Assert.Equal(reservation.ReservationUid, articles[1].GetTicketReservation().ReservationUid);
            // From 5 each, counts 2 and 1 leave 3 and 4, and the untouched third ticket keeps 5.
            Assert.Equal((3, 4, 5), (Available(1001), Available(1002), Available(1003)));
        }

        [Fact]
        public void Sell_AddsAndReservesNothing_WhenADialogIsCancelledOrNoTicketIsChosen()
        {
            // Stops at each stage in turn: an empty first answer, an empty second answer, then a
            // full path with both counts 0.
            Sell("");
            Sell("1", "");
            Sell("1", _tomorrow, "101", "0", "0");

            Assert.Empty(_viewModel.PosTransaction.TransactionArticles);
            Assert.Equal(5, Available(1001));
        }

        [Fact]
        public void Sell_OffersToPickADate_WhenNoEventIsFound()
        {
            // The date answered is ten days ahead, past the 7 days of ShowEventUpToDays that
            // Connect sets; y accepts the offer and 1 is a count.
            var output = Sell("2", "y", DateTime.UtcNow.Date.AddDays(10).ToString("yyyy-MM-dd"), "1");

            Assert.Contains("Select a date?", output);
            Assert.Contains(" - Gala ", _viewModel.PosTransaction.TransactionArticles.Single().Title);
        }

        [Fact]
        public void Sell_AddsNothing_WhenTheServerRefusesOrCannotBeReached()
        {
            // The stub answers login with 401 when the credentials differ, and the command's
            // output is expected to report it.
            Connect("wrong", _url);
            Assert.Contains("connection to nTree failed", Sell());

            // Nothing listens on loopback port 1, so the connection fails; the logged error is
            // expected to name GetGroup.
            Connect("s3cret", "http://127.0.0.1:1");
            Sell();

            Assert.Contains("GetGroup", _errors.ToString());

            // nTree comes back with other credentials while the cashier chooses the counts: the reservation is refused.
            Connect("s3cret", _url);
            // The restart comes on the fifth read, just before the second count; the new process
            // knows none of the command's tokens.
            Assert.Contains("connection to nTree failed", Answer(() => _command.Execute(null), () => RestartServer(ownData: true), "1", _tomorrow, "101", "2", "1"));
            Assert.Empty(_viewModel.PosTransaction.TransactionArticles);
        }

        [Fact]
        public async Task ExtendReservations_MovesTheExpiry_AndReportsARefusal()
        {
            SellTour();
            var reservationId = _viewModel.PosTransaction.TransactionArticles[0].GetTicketReservation().ReservationId;
            Expire(reservationId);
            // Expired and unsold, both seats count as free again.
            Assert.Equal(5, Available(1001));

            ExtendReservations();
            // The extension completes asynchronously, so this polls until both seats are taken
            // again.
            Eventually(() => Available(1001) == 3);

            // The stub's Find skips deleted reservations, so the next PATCH of the expiry answers
            // 404.
            Assert.True(await _api.Delete($"{Api}EventTicket/reservations/{reservationId}"));
            ExtendReservations();
            Eventually(() => _output.ToString().Contains($"reservation {reservationId} could not be extended"));
        }

        [Fact]
        public void RemoveArticle_CancelsItsWholeReservation_OnlyWhenConfirmed()
        {
            SellTour();
            // A third article at receipt position 3, with no ticket reservation.
            _viewModel.PosTransaction.AddArticle(ArticleService.Articles[1], 10m, 1, true);

            Answer(() => _viewModel.RemoveArticle(1), "n");
            Assert.Equal(3, _viewModel.PosTransaction.TransactionArticles.Count);
            Assert.Equal(3, Available(1001));

            // Positions 1 and 2 share one reservation, so confirming removes both and frees both
            // kinds on the server.
            Answer(() => _viewModel.RemoveArticle(1), "y");
            Assert.Equal(3, _viewModel.PosTransaction.TransactionArticles.Single().ReceiptPosition);
            Assert.Equal((5, 5), (Available(1001), Available(1002)));

            // With no answers, a yes/no prompt would read null and refuse, so this article must go
            // without one.
            Answer(() => _viewModel.RemoveArticle(3));
            Assert.Empty(_viewModel.PosTransaction.TransactionArticles);
        }

        [Fact]
        public void Pay_RegistersTheSaleOnNTree_AndStoresItsGuid()
        {
            SellTour();
            var paid = _viewModel.PosTransaction;
            // Pay stores the transaction under a new Id in the static store and raises the
            // after-transaction event; the registration is then polled for.
            _viewModel.Pay();
            _viewModel.NewTransaction();

            Eventually(() => SaleGuid(TransactionService.Transactions[paid.Id]) != null);
            // Sold seats stay taken whatever the expiry, so 3 and 4 remain.
            Expire(paid.TransactionArticles[0].GetTicketReservation().ReservationId);
            Assert.Equal((3, 4), (Available(1001), Available(1002)));
        }

        [Fact]
        public void Annul_CancelsTheSaleOnNTree()
        {
            SellTour();
            var paid = _viewModel.PosTransaction;
            _viewModel.Pay();
            Eventually(() => SaleGuid(paid) != null);

            // Annul pays a new transaction whose AnnulationTransactionId is the paid Id; the sold
            // seats are expected to be freed.
            _viewModel.Annul(paid.Id);
            _viewModel.NewTransaction();

            Eventually(() => Available(1001) == 5 && Available(1002) == 5);
        }

        [Fact]
        public async Task ApiClient_LogsInAgainAfterARestart_AndGivesUpWhenRefusedAgain()
        {
            Assert.Equal(2, (await _api.Get<List<EventGroupInfoDto>>(Api + "EventTicket/groups")).Count);
            // The new process has no tokens, so getting the groups again needs a fresh login by
            // the client.
            RestartServer();
            Assert.Equal(2, (await _api.Get<List<EventGroupInfoDto>>(Api + "EventTicket/groups")).Count);

            // With a wrong secret, Get yields null and Delete false, and the refusal is logged
            // with method, path and status.
            var refused = new NTreeApiClient(_url, "pos", "wrong");
            Assert.Null(await refused.Get<List<EventGroupInfoDto>>(Api + "EventTicket/groups"));
            Assert.False(await refused.Delete(Api + "EventTicket/reservations/1"));
            Assert.Contains("DELETE " + Api + "EventTicket/reservations/1 returned Unauthorized", _errors.ToString());
        }

        [Fact]
        public void Dispose_LeavesNTreeAloneOnRemoveAndPay()
        {
            SellTour();
            _command.Dispose();

            // No answers: the position-1 article goes without a prompt, and the reservation stays,
            // leaving 1001 at 3.
            Answer(() => _viewModel.RemoveArticle(1));
            _viewModel.Pay();
            // A fixed wait, since the test checks that no sale GUID gets stored.
            Thread.Sleep(500);

            Assert.Null(SaleGuid(_viewModel.PosTransaction));
            Assert.Single(_viewModel.PosTransaction.TransactionArticles);
            Assert.Equal(3, Available(1001));
        }
    }
}
