/*
 * Lets the cashier pick an event group, an event and ticket quantities from a remote ticket API,
 * reserve those tickets, and add matching articles to the open transaction, with the reservation
 * data stored on each article. The constructor hooks view model events, starts a timer that keeps
 * moving the reservation expiry forward, and calls LoadSettings, which creates the API client.
 * After a successful sale, the reserved barcodes are registered as a sale bundle and the bundle id
 * is written to the transaction's ext JSON. For an annulment, that stored id is read back from the
 * annulled transaction and the bundle is cancelled. Removing a reserved article deletes the whole
 * reservation once the user confirms.
 */
using Zalrotor.Core;
using Zalrotor.Core.Definitions;
using Zalrotor.Core.Entities;
using Zalrotor.Core.Helpers;
using Zalrotor.Core.Interfaces;
using Zalrotor.Core.Services;
using Zalrotor.Core.Transactions;
using Zalrotor.Pos.Commands;
using Zalrotor.Pos.Helpers;
using Zalrotor.Pos.Properties;
using Zalrotor.Pos.ViewModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Zalrotor.Pos.Extension.NTree
{
    public class ConnectNTreeCommand : BaseCommand
    {
        /// <summary>
        /// Filled in by LoadSettings; the URL, credentials, webshop id and default day range used
        /// by the requests all come from here.
        /// </summary>
        private NTreeExtensionSettings _settings;
        /// <summary>
        /// Created in LoadSettings from the settings; every remote call in this class goes through
        /// this instance.
        /// </summary>
        private NTreeApiClient _client;
        /// <summary>
        /// Extends reservation expiry on the thread pool while this command lives; DisposeCore
        /// disposes it.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// Lifetime in minutes given to a reservation, both when it is created and each time it is
        /// extended.
        /// </summary>
        private const int EXPIRY_MINUTES = 8;
        /// <summary>
        /// Shorter than EXPIRY_MINUTES, so each extension lands before the previous expiry runs
        /// out. For example, a reservation made at minute 0 expires at minute 8; the tick at minute
        /// 3 pushes it to 11 and the tick at minute 6 to 14.
        /// </summary>
        private const int EXTEND_EXPIRY_POLL_MINUTES = 3;

        /// <summary>
        /// Hooks the transaction and article-removal events for the command's lifetime; DisposeCore
        /// removes the same handlers.
        /// </summary>
        public ConnectNTreeCommand(MainViewModel viewModel) : base(CommandScopes.Transaction, viewModel)
        {
            _viewModel.OnAfterTransactionExecuted += _viewModel_OnAfterTransactionExecuted;
            _viewModel.OnArticleRemove += _viewModel_OnArticleRemove;
            // A due time of zero makes the first callback fire at once, then every
            // EXTEND_EXPIRY_POLL_MINUTES.
            _timer = new Timer(ExtendReservationsValidity, null, TimeSpan.Zero, TimeSpan.FromMinutes(EXTEND_EXPIRY_POLL_MINUTES));

            LoadSettings();
        }

        public void LoadSettings()
        {
            using (var eService = new ExtensionService(ViewModel.Principal))
            {
                // Takes the first stored extension whose type name contains "NTree", blocking on
                // the task. A matching record must exist, because its SettingsJson is read on the
                // next line without a null check.
                var extension = eService.GetAll(x => x.TypeName.Contains("NTree")).Result.FirstOrDefault();
                _settings = JsonConvert.DeserializeObject<NTreeExtensionSettings>(extension.SettingsJson);
                // The client is rebuilt on each call, so calling LoadSettings again picks up
                // changed URL or credentials.
                _client = new NTreeApiClient(_settings.Url, _settings.ClientId, _settings.SecretKey);
            }
        }

        /// <summary>
        /// Stops the timer first so no further extension callbacks start, then detaches the
        /// handlers so the view model stops calling into this disposed command.
        /// </summary>
        public override void DisposeCore()
        {
            _timer?.Dispose();
            _viewModel.OnAfterTransactionExecuted -= _viewModel_OnAfterTransactionExecuted;
            _viewModel.OnArticleRemove -= _viewModel_OnArticleRemove;
            base.DisposeCore();
        }

        /// <summary>
        /// Reacts only to successful transactions. One without an annulment link is treated as a
        /// sale and confirmed; one with the link is treated as a cancellation. Both run unawaited
        /// on the thread pool and log their own exceptions, so the caller is never blocked or
        /// failed by the remote call.
        /// </summary>
        private void _viewModel_OnAfterTransactionExecuted(PosTransaction transaction, TransactionResults result)
        {
            if (result == TransactionResults.Success)
            {
                if (!transaction.AnnulationTransactionId.HasValue)
                    Task.Run(() => ConfirmReservation(transaction));
                else
                    Task.Run(() => CancelReservationTransaction(transaction));
            }
        }

        private bool _viewModel_OnArticleRemove(PosTransactionArticle article)
        {
            // An article carries reservation data only when ReserveTickets attached it. Articles
            // without it fall through to the default removal by returning true.
            var reservation = NTreeTicketReservationHelper.GetTicketReservation(article);
            if (reservation != null)
            {
                // DeleteExistingReservation is async void, so this handler returns false as soon
                // as that method reaches its first await. The actual removal happens later, and
                // only if the user confirms and the remote delete succeeds.
                DeleteExistingReservation(reservation);
                return false;// handle article removal
            }

            return true;
        }

        /// <summary>
        /// Runs the chain group, then event, then tickets. Each step returns null when the user
        /// cancels or a request fails, and that stops the chain. Exceptions are logged here because
        /// an async void method cannot pass them to its caller.
        /// </summary>
        public override async void ExecuteCore(object parameter)
        {
            try
            {
                var group = await GetGroup();
                if (group != null)
                {
                    // GetGroup can return an empty group object when no groups exist. In that case
                    // GetGroupEvent drops the group filter whenever the identifier is not
                    // positive.
                    var groupEvent = await GetGroupEvent(group.WebshopProductGroupIdentifier);
                    if (groupEvent != null)
                    {
                        await ReserveTickets(groupEvent);
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError("ConnectNTreeCommand", ex);
            }
        }

        /// <summary>
        /// Receives the annulment transaction, loads the transaction it annuls, and reads the
        /// bundle id that ConfirmReservation stored there. Nothing is sent when that transaction is
        /// missing or has no stored id, for example a sale without tickets.
        /// </summary>
        private async Task CancelReservationTransaction(PosTransaction transaction)
        {
            try
            {
                if (transaction.AnnulationTransactionId == null) return;

                using (var tService = new TransactionService())
                {
                    // Blocks on the task; this runs on a thread-pool thread started by the
                    // transaction handler.
                    var cancelTransaction = tService.GetById(transaction.AnnulationTransactionId.Value).Result;
                    if (cancelTransaction != null)
                    {
                        var nTreeReservationGuid = cancelTransaction.ExtJson.FromJson<Guid?>("NTreeReservationGuid");
                        if (nTreeReservationGuid != null)
                        {
                            var req = new CancelProductSaleBundleTransactionRequestDto()
                            {
                                TransactionUId = nTreeReservationGuid.Value,
                                WebshopId = _settings.WebshopId.GetValueOrDefault(),
                            };

                            // The cancel request carries only the stored bundle id and the webshop
                            // id. GetValueOrDefault yields 0 when no webshop id is configured.
                            await _client.Post<CancelProductSaleBundleTransactionResponseDto, CancelProductSaleBundleTransactionRequestDto>("/plugin/misc/webshop/api/ProductSale/bundle/cancelled", req, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError("nTree.CancelReservationTransaction", ex);
            }
        }

        /// <summary>
        /// Registers one sale line per reserved barcode across all articles of the finished
        /// transaction. The returned bundle id is saved into the transaction's ext JSON for later
        /// cancellation.
        /// </summary>
        private async Task ConfirmReservation(PosTransaction transaction)
        {
            try
            {
                // Skips transactions with no ext JSON on any article, since only ReserveTickets
                // gives articles that data.
                if (transaction != null && transaction.TransactionArticles.Any(x => x.ExtJson != null))
                {
                    var bundle = new ProductSaleBundleInfoRequestDto();
                    // The buyer fields are fixed literals, identical for every bundle sent.
                    bundle.Buyer = new ProductSaleBundleBuyerInfoDto() { FirstName = "Zalrotor", LastName = "Zalrotor", Address = "Sample Street 1", City = "Sampletown", Zip = "1000", Country = "CH" };
                    bundle.Sales = new List<ProductSaleInfoDto>();

                    foreach (var article in transaction.TransactionArticles.Where(x => x.ExtJson != null))
                    {
                        // An article can have ext JSON without reservation data; the helper then
                        // returns null and the article adds no sale lines.
                        var tReservation = NTreeTicketReservationHelper.GetTicketReservation(article);
                        if (tReservation != null)
                        {
                            foreach (var barcode in tReservation.Barcodes)
                            {
                                // Price is the article price divided by its quantity, rounded to
                                // two decimals. For example, a price of 45 with quantity 3 gives
                                // 15.00 on each of that article's barcode lines. WebshopId falls
                                // back to 1 when unset.
                                bundle.Sales.Add(new ProductSaleInfoDto()
                                {
                                    WebshopId = _settings.WebshopId ?? 1,
                                    SystemProductIdentifier = tReservation.ProductId,
                                    Price = Math.Round(Convert.ToDouble(article.Price / article.Quantity), 2),
                                    TicketId = tReservation.TicketId,
                                    Barcode = barcode,
                                    ReservationUid = tReservation.ReservationUid,
                                });
                            }
                        }
                    }

                    int orderId;
                    // Joins the point-of-sale id with the last 8 characters of the transaction
                    // id's text. For example, point of sale 12 and id 1234567890 give 1234567890.
                    // The id text must be at least 8 characters long or Substring throws into the
                    // catch below. TryParse leaves orderId at 0 when the joined digits exceed int
                    // range, such as point of sale 123 with 8 more digits.
                    int.TryParse($"{transaction.PointOfSaleId}" + $"{transaction.Id}".Substring($"{transaction.Id}".Length - 8), out orderId);
                    bundle.Order = new ProductSaleBundleOrderInfoDto()
                    {
                        OrderId = orderId,
                        OrderDetailLink = _settings.Url,
                        OrderTotal = bundle.Sales.Sum(x => x.Price) ?? 0.0,
                        ShippingMethod = "Download",
                        ShippingPrice = 0.0,
                        PaymentMethod = "",
                        PaymentStatus = "",
                        DiscountSummary = 0.0,
                    };

                    // A null result means registration failed; that leads to the throw below.
                    var bundleResult = await _client.Post<CreateRegisterProductSaleBundleTransactionResponse, ProductSaleBundleInfoRequestDto>("/plugin/misc/webshop/api/ProductSale/bundle/register", bundle, true);
                    if (bundleResult != null)
                    {
                        using (var tService = new TransactionService())
                        {
                            var extJson = transaction.ExtJson ?? string.Empty;
                            // Stores the first per-webshop transaction id under the key that
                            // CancelReservationTransaction reads back.
                            extJson = extJson.UpdateJson<Guid>("NTreeReservationGuid", bundleResult.TransactionPerWebshop.FirstOrDefault().TransactionId);

                            tService.SetTransactionExtJson(transaction.Id, extJson);
                        }
                    }
                    else
                        throw new Exception($"Confirm failed for {transaction.Id}, json {JsonConvert.SerializeObject(bundle)}");
                }
            }
            catch (Exception ex)
            {
                log.LogError("nTree.ConfirmReservation", ex);
            }
        }

        /// <summary>
        /// Timer callback. The work is pushed onto a task so the awaited PATCH requests do not hold
        /// the timer thread.
        /// </summary>
        private void ExtendReservationsValidity(object state)
        {
            Task.Run(async () =>
            {
                try
                {
                    // PosTransaction is the transaction currently open in the view model. Once it
                    // holds no articles with ext JSON, the tick does nothing.
                    if (PosTransaction != null && PosTransaction.TransactionArticles.Any(x => x.ExtJson != null))
                    {
                        // Several articles can come from one reservation, one per ticket product,
                        // so Distinct sends a single extension per reservation. For example, adult
                        // and child articles from one reservation give one PATCH.
                        var reservations = PosTransaction.TransactionArticles
                                                        .Where(x => x.ExtJson != null)
                                                        .Select(x => NTreeTicketReservationHelper.GetTicketReservation(x)?.ReservationId)
                                                        .Distinct();
                        foreach (var reservationId in reservations)
                        {
                            // The new expiry is computed from the current time for each request,
                            // giving EXPIRY_MINUTES from that moment.
                            var expiryDate = DateTime.UtcNow.AddMinutes(EXPIRY_MINUTES);
                            var req = new SetEventTicketReservationExpiresRequestVM() { ExpiresDateTimeUtc = expiryDate };
                            var result = await _client.Patch($"/plugin/misc/webshop/api/EventTicket/reservations/{reservationId}/expires", req, true);
                            if (!result)
                            {
                                // A failed extension is reported per reservation, and the loop
                                // still goes on to the remaining reservations.
                                MessageBoxViewModel.Show(string.Format(Strings.ReservationExtendError, reservationId));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.LogError("ExtendReservationsValidity", ex);
                }
            });
        }

        /// <summary>
        /// Asks for confirmation, deletes the reservation remotely, and only after success removes
        /// every article linked to that reservation, not just the one the user chose. If the user
        /// declines or the delete fails, the articles stay, because the removal handler already
        /// returned false.
        /// </summary>
        private async void DeleteExistingReservation(NTreeTicketReservation reservation)
        {
            if (reservation != null)
            {
                if (MessageBoxViewModel.Show(Strings.CancelQuestionTitle, Strings.CancelQuestion, true))
                {
                    var result = await _client.Delete($"/plugin/misc/webshop/api/EventTicket/reservations/{reservation.ReservationId}", true);
                    if (result)
                    {
                        // The collection is queried again on each pass because RemoveArticle
                        // changes it; removing while enumerating it would throw.
                        while (PosTransaction.TransactionArticles.Any(x => NTreeTicketReservationHelper.GetTicketReservation(x)?.ReservationId == reservation.ReservationId))
                        {
                            var article = PosTransaction.TransactionArticles.FirstOrDefault(x => NTreeTicketReservationHelper.GetTicketReservation(x)?.ReservationId == reservation.ReservationId);
                            PosTransaction.RemoveArticle(article.ReceiptPosition);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null after a connection failure, a cancelled selection or an exception. Returns
        /// a new empty group when the API lists none, so the flow can still search events without a
        /// group filter. A single group is used directly; with several, the user picks from tiles.
        /// </summary>
        public async Task<EventGroupInfoDto> GetGroup()
        {
            try
            {
                _viewModel.IsBusy = true;
                _viewModel.BusyMessage = Resources.Wait;

                // The group list is filtered by the configured webshop id, which appears empty in
                // the query when not set.
                var groupsResponse = await _client.Get<IEnumerable<EventGroupInfoDto>>($"/plugin/misc/webshop/api/EventTicket/groups?webshopId={_settings.WebshopId}", true);

                _viewModel.BusyMessage = string.Empty;
                if (groupsResponse == null)
                {
                    MessageBoxViewModel.Show(Strings.ConnectionFailed);
                    return null;
                }

                var group = groupsResponse.FirstOrDefault();
                if (group == null)
                {
                    // An empty object rather than null, so ExecuteCore goes on to the event
                    // search.
                    return new EventGroupInfoDto();
                }
                else if (groupsResponse.Count() > 1)
                {
                    var selectedId = SelectionTileViewModel.GetUserSelection(Strings.SelectEvent, groupsResponse.Select(g => new GenericDisplayable()
                    {
                        Id = g.Id,
                        Title = g.Name,
                        Description = g.Description,
                    }));
                    if (selectedId == null)
                    {
                        return null;
                    }

                    // Maps the chosen tile id back to its group.
                    group = groupsResponse.FirstOrDefault(x => x.Id == selectedId);
                }

                return group;
            }
            catch (Exception ex)
            {
                log.LogError("GetGroup", ex);
                return null;
            }
            finally
            {
                // Cleared in finally so the busy state ends on every return path, including
                // errors.
                _viewModel.IsBusy = false;
            }
        }

        /// <param name="startDate">Begin at startDate, default value is <see cref="DateTime.Now"/> </param>
        public async Task<EventInfoDto> GetGroupEvent(int webshopProductGroupIdentifier, DateTime? startDate = null, int? showNumberOfDays = null)
        {
            // Returns the chosen event with free tickets, or null. With no available events, the
            // user can pick a date, which reruns the search for that one day. With several, the
            // user first picks a day, then an event on that day.
            try
            {
                _viewModel.IsBusy = true;

                // The window starts at midnight of the start date and spans showNumberOfDays, or
                // the configured ShowEventUpToDays when not given. For example, a start on day 3
                // with 14 days ends on day 17.
                var start = (startDate ?? DateTime.Now).Date;
                var end = start.AddDays(showNumberOfDays ?? _settings.ShowEventUpToDays);
                var webshopProductGroupIdentifierFilter = string.Empty;
                // Only a positive group identifier adds the group filter; 0 searches all events of
                // the webshop.
                if (webshopProductGroupIdentifier > 0)
                {
                    webshopProductGroupIdentifierFilter = $"&webshopProductGroupIdentifier={webshopProductGroupIdentifier}";
                }

                _viewModel.BusyMessage = Resources.Wait;

                var eventResponse = await _client.Get<IEnumerable<EventInfoDto>>($"/plugin/misc/webshop/api/EventTicket/events?webshopId={_settings.WebshopId}{webshopProductGroupIdentifierFilter}&startDateTimeUtc={start:yyyy-MM-dd}&endDateTimeUtc={end:yyyy-MM-dd}", true);

                _viewModel.BusyMessage = string.Empty;
                if (eventResponse == null)
                {
                    MessageBoxViewModel.Show(Strings.ConnectionFailed);
                    return null;
                }

                // Only events with free webshop tickets count. When exactly one exists, it is
                // returned without any prompt.
                var groupEvent = eventResponse.FirstOrDefault(x => x.WebshopAvailableTickets > 0);
                if (groupEvent == null)
                {
                    if (MessageBoxViewModel.Show("nTree", string.Format(Strings.NoEventsFoundQuestion, start, end), true))
                    {
                        var selectedDate = DateInputViewModel.GetDate(Strings.SelectDate);
                        if (selectedDate == null)
                        {
                            return null;
                        }

                        // The recursive call uses a one-day window at the picked date.
                        return await GetGroupEvent(webshopProductGroupIdentifier, selectedDate, 1);
                    }

                    return null;
                }
                else if (eventResponse.Count(x => x.WebshopAvailableTickets > 0) > 1)
                {
                    // Groups the available events by the date of their UTC start and sums free and
                    // maximum tickets per day for the tile text.
                    int? selectedId = null;
                    var dates = eventResponse.Where(x => x.WebshopAvailableTickets > 0)
                                  .GroupBy(x => x.StartDateTimeUtc.Date)
                                  .Select(x => new
                                  {
                                      Date = x.Key,
                                      AvailableTickets = x.Sum(s => s.WebshopAvailableTickets),
                                      MaxTickets = x.Sum(s => s.WebshopMaxTickets),
                                  })
                                  .Select(g =>
                                  {
                                      return new GenericDisplayable()
                                      {
                                          Id = g.Date.Year * 10000 + g.Date.Month * 100 + g.Date.Day,
                                          Title = $"{g.Date.ToShortDateString()}{Environment.NewLine}"
                                              + $"{(g.Date == DateTime.Now.Date ? Strings.Today : CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(g.Date.DayOfWeek))}{Environment.NewLine}"
                                              + $"{Strings.Available} {g.AvailableTickets}/{g.MaxTickets}",
                                      };
                                  });
                    var selectableEvents = dates.ToList();
                    // The extra "select date" tile, with Id 0, appears on the first call or when
                    // the window spans several days. A recursive one-day search does not add it.
                    if (showNumberOfDays > 1 || startDate == null)
                    {
                        selectableEvents.Add(new GenericDisplayable { Id = 0, Title = Strings.SelectDate });
                    }
                    // Defaults to the first tile, so the user is prompted only when there is more
                    // than one choice.
                    selectedId = selectableEvents.FirstOrDefault()?.Id;

                    if (selectableEvents.Count > 1)
                    {
                        selectedId = SelectionTileViewModel.GetUserSelection(Strings.SelectDay, selectableEvents);
                        if (selectedId == null)
                        {
                            return null;
                        }
                    }

                    if (selectedId != null)
                    {
                        var date = DateTime.Now.Date;
                        // A positive id is a day tile parsed back to its date; 0 is the "select
                        // date" tile, handled in the else branch.
                        if (selectedId > 0)
                            date = DateTime.ParseExact($"{selectedId}", "yyyyMMdd", CultureInfo.CurrentCulture);   // parse selectedId   
                        else
                        {
                            var selectedDate = DateInputViewModel.GetDate(Strings.SelectDate);
                            if (selectedDate == null)
                            {
                                return null;
                            }

                            return await GetGroupEvent(webshopProductGroupIdentifier, selectedDate, 1);
                        }

                        // Matches events by UTC start date, the same key used for the day tiles,
                        // while the titles show local start and end times.
                        var events = eventResponse.Where(x => x.StartDateTimeUtc.Date == date && x.WebshopAvailableTickets > 0)
                            .Select(g =>
                            {
                                return new GenericDisplayable()
                                {
                                    Id = g.Id,
                                    Title = g.Name + " "
                                    + g.StartDateTimeUtc.ToLocalTime().ToString("HH:mm") + "-" + g.EndDateTimeUtc?.ToLocalTime().ToString("HH:mm") + Environment.NewLine
                                    + $"{Strings.Available} {g.WebshopAvailableTickets}/{g.WebshopMaxTickets}",
                                };
                            });
                        // A single event on the chosen day is taken without a prompt.
                        if (events.Count() > 1)
                        {
                            selectedId = SelectionTileViewModel.GetUserSelection(string.Format(Strings.SelectEventAt, date), events);
                        }
                        else
                        {
                            selectedId = events.FirstOrDefault()?.Id;
                        }
                    }
                    if (selectedId == null)
                    {
                        return null;
                    }
                    // Maps the chosen event tile id back to its event.
                    groupEvent = eventResponse.FirstOrDefault(x => x.Id == selectedId);
                }

                return groupEvent;
            }
            catch (Exception ex)
            {
                log.LogError("GetGroupEvent", ex);
                return null;
            }
            finally
            {
                _viewModel.IsBusy = false;
            }
        }

        /// <summary>
        /// Fetches the event's ticket types, maps each to a local article numbered "NT_" plus its
        /// product identifier, and lets the user choose quantities. It then reserves those tickets
        /// remotely, reads the reservation back, and adds one transaction article per reserved
        /// product and ticket pair, storing the reservation data that the confirm, extend and
        /// delete paths read.
        /// </summary>
        public async Task ReserveTickets(EventInfoDto groupEvent)
        {
            try
            {
                _viewModel.IsBusy = true;
                if (groupEvent == null)
                {
                    return;
                }

                _viewModel.BusyMessage = Resources.Wait;

                var ticketsResponse = await _client.Get<IEnumerable<EventTicketInfoDto>>($"/plugin/misc/webshop/api/EventTicket/events/{groupEvent.Id}/tickets?webshopId={_settings.WebshopId}", true);

                _viewModel.BusyMessage = string.Empty;
                if (ticketsResponse == null)
                {
                    MessageBoxViewModel.Show(Strings.ConnectionFailed);
                    return;
                }

                using (var articleService = new ArticleService(_viewModel.Principal))
                {
                    var multiItems = new List<MultiselectItem>();
                    foreach (var t in ticketsResponse)
                    {
                        // Ticket types without a matching local article are reported and left out
                        // of the selection.
                        var article = articleService.GetByArticleNumber($"NT_{t.WebshopProductIdentifier}");
                        if (article.Result == null)
                        {
                            MessageBoxViewModel.Show(string.Format(Strings.ProductNotFound, t.WebshopProductIdentifier));
                            continue;
                        }
                        multiItems.Add(new MultiselectItem(article.Result)
                        {
                            Id = t.Id,
                            MaxQuantity = t.WebshopAvailableTickets,
                            Description = $"CHF {article.Result.Price:0.00}"
                        });
                    }

                    // Each item is capped by that ticket's free count, and the whole selection by
                    // the event's free count.
                    var requestedTickets = MultiselectListViewModel.GetUserSelection(string.Format(Strings.SelectTickets, groupEvent.Name), multiItems, groupEvent.WebshopAvailableTickets);
                    if (requestedTickets == null || !requestedTickets.Any(x => x.SelectedQuantity != 0))
                    {
                        return;
                    }
                    var reservation = new EventTicketResevationRequestDto();
                    {
                        reservation.WebshopId = _settings.WebshopId ?? 1;
                        // Same lifetime that the timer keeps extending.
                        reservation.ExpiresDateTimeUtc = DateTime.UtcNow.AddMinutes(EXPIRY_MINUTES);

                        // Zero quantities are left out of the request.
                        foreach (var t in requestedTickets.Where(x => x.SelectedQuantity > 0))
                        {
                            reservation.Tickets.Add(new EventTicketResevationRequestTicketDto()
                            {
                                TicketId = t.Id,
                                RequestedCount = t.SelectedQuantity
                            });
                        }
                    };
                    _viewModel.DisplayMessage(Strings.GenerateTickets);

                    var newReservation = await _client.Post<EventTicketReservationResponseDto, EventTicketResevationRequestDto>("/plugin/misc/webshop/api/EventTicket/reservations", reservation, true);
                    // The details request runs only when the reservation was created; a null from
                    // either call shows the connection error.
                    var showReservationDetailsResponse = newReservation == null ? null : await _client.Get<EventTicketReservationInfoDto>($"/plugin/misc/webshop/api/EventTicket/reservations/{newReservation.Id}", true);
                    if (showReservationDetailsResponse != null)
                    {
                        // A partial reservation only triggers a warning; the articles are still
                        // added for the tickets actually reserved.
                        if (showReservationDetailsResponse.ReservedTickets.Count() != requestedTickets.Sum(x => x.SelectedQuantity))
                        {
                            MessageBoxViewModel.Show(Strings.WarningReservationIncomplete);
                        }

                        // One transaction article per product and ticket pair, with the number of
                        // reserved tickets in that pair as its quantity.
                        var ticketResult = showReservationDetailsResponse.ReservedTickets.GroupBy(x => new { x.WebshopProductIdentifier, TicketId = x.Id })
                                                .Select(x => new { x.Key.TicketId, x.Key.WebshopProductIdentifier, ReservedCount = x.Count() });
                        foreach (var ticket in ticketResult)
                        {
                            var productArticle = articleService.GetByArticleNumber($"NT_{ticket.WebshopProductIdentifier}");
                            if (productArticle == null)
                            {
                                MessageBoxViewModel.Show(string.Format(Strings.ProductNotFound, ticket.WebshopProductIdentifier));
                                continue;
                            }
                            var posArticle = PosTransaction.AddArticle(productArticle.Result, productArticle.Result.Price, ticket.ReservedCount, true);
                            // Barcodes are taken from every reserved ticket with the same product
                            // identifier. ConfirmReservation later sends one sale line per
                            // barcode.
                            NTreeTicketReservationHelper.SetTicketReservation(posArticle, new NTreeTicketReservation()
                            {
                                ReservationUid = showReservationDetailsResponse.ReservationUid,
                                ReservationId = showReservationDetailsResponse.Id,
                                TicketId = ticket.TicketId,
                                ProductId = ticket.WebshopProductIdentifier,
                                Barcodes = showReservationDetailsResponse.ReservedTickets.Where(x => x.WebshopProductIdentifier == ticket.WebshopProductIdentifier).Select(x => x.Barcode).ToList()
                            });

                            // Builds the period text for the article title. The end shows only its
                            // time when it falls on the same local date as the start; for example,
                            // 19:30 to 22:00 gives the start date and time followed by "-22:00".
                            var start = groupEvent.StartDateTimeUtc.ToLocalTime();
                            var end = groupEvent.EndDateTimeUtc?.ToLocalTime();
                            var period = start.ToString("dd.MM.yy HH:mm");
                            if (end.HasValue)
                            {
                                var endFormat = "HH:mm";
                                if (end.Value.Date != start.Date)
                                {
                                    endFormat = "dd.MM.yy HH:mm";
                                }
                                period = period + "-" + end.Value.ToString(endFormat);
                            }
                            posArticle.SetTitle(posArticle.Title + " - " + groupEvent.Name + " " + period);
                            posArticle.IsReturned = true;
                            posArticle.UnitQuantityMode = UnitQuantityModes.TwoDecimalHours;
                        }
                    }
                    else
                    {
                        // The progress message is cleared before the error box so it does not stay
                        // on screen.
                        _viewModel.DisplayMessage(null);
                        MessageBoxViewModel.Show(Strings.ConnectionFailed);
                        return;
                    }
                    _viewModel.DisplayMessage(null);
                }
            }
            catch (Exception ex)
            {
                log.LogError("ReserveTickets", ex);
            }
            finally
            {
                _viewModel.IsBusy = false;
            }
        }
    }
}
