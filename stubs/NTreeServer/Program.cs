// Stands in for the nTree webshop API: the calls that the plug-in makes, on the data of data.json
// (or of the file given with --data) and on what earlier calls changed. Start: dotnet run -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var data = JsonSerializer.Deserialize<Shop>(File.ReadAllText(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
var tokens = new ConcurrentDictionary<string, bool>();
var reservations = new List<Reservation>();
var sales = new Dictionary<Guid, List<Seat>>();
var tickets = data.Groups.SelectMany(g => g.Events).SelectMany(e => e.Tickets).ToDictionary(t => t.Id);

int Available(Ticket ticket) => ticket.Max - reservations.SelectMany(r => r.Seats).Count(s => s.TicketId == ticket.Id && s.Taken);
object EventInfo(Event e) => new
{
    e.Id,
    e.Name,
    StartDateTimeUtc = e.Start(),
    EndDateTimeUtc = e.End(),
    WebshopAvailableTickets = e.Tickets.Sum(Available),
    WebshopMaxTickets = e.Tickets.Sum(t => t.Max),
};
Reservation Find(int id) => reservations.FirstOrDefault(r => r.Id == id && !r.Deleted);

var api = app.MapGroup("/plugin/misc/webshop/api");
api.MapPost("Auth/login", (Login login) =>
{
    if (login.ClientName != data.ClientName || login.ClientSecret != data.ClientSecret)
        return Results.Unauthorized();
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = true;
    return Results.Ok(new { AccessToken = token });
});

var secured = api.MapGroup("").AddEndpointFilter(async (context, next) =>
    tokens.ContainsKey(context.HttpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", "")) ? await next(context) : Results.Unauthorized());

secured.MapGet("EventTicket/groups", () => data.Groups.Select(g => new { g.Id, g.Name, g.Description, g.WebshopProductGroupIdentifier }));

secured.MapGet("EventTicket/events", (int? webshopProductGroupIdentifier, DateTime startDateTimeUtc, DateTime endDateTimeUtc) =>
{
    lock (reservations)
        return data.Groups.Where(g => webshopProductGroupIdentifier == null || g.WebshopProductGroupIdentifier == webshopProductGroupIdentifier)
            .SelectMany(g => g.Events).Where(e => e.Start() >= startDateTimeUtc && e.Start() < endDateTimeUtc).Select(EventInfo).ToList();
});

secured.MapGet("EventTicket/events/{id}/tickets", (int id) =>
{
    lock (reservations)
        return data.Groups.SelectMany(g => g.Events).Where(e => e.Id == id).SelectMany(e => e.Tickets)
            .Select(t => new { t.Id, t.WebshopProductIdentifier, WebshopAvailableTickets = Available(t) }).ToList();
});

secured.MapPost("EventTicket/reservations", (ReservationRequest request) =>
{
    lock (reservations)
    {
        var reservation = new Reservation { Id = reservations.Count + 1, Expires = request.ExpiresDateTimeUtc };
        foreach (var requested in request.Tickets)
        {
            var ticket = tickets[requested.TicketId];
            for (var count = Math.Min(requested.RequestedCount, Available(ticket)); count > 0; count--)
                reservation.Seats.Add(new Seat { TicketId = ticket.Id, ProductId = ticket.WebshopProductIdentifier, Barcode = Guid.NewGuid().ToString("N")[..12], Reservation = reservation });
        }
        reservations.Add(reservation);
        return Results.Ok(new { reservation.Id });
    }
});

secured.MapGet("EventTicket/reservations/{id}", (int id) =>
{
    lock (reservations)
    {
        var reservation = Find(id);
        return reservation == null ? Results.NotFound() : Results.Ok(new
        {
            reservation.Id,
            reservation.ReservationUid,
            ReservedTickets = reservation.Seats.Select(s => new { Id = s.TicketId, WebshopProductIdentifier = s.ProductId, s.Barcode }),
        });
    }
});

secured.MapMethods("EventTicket/reservations/{id}/expires", ["PATCH"], (int id, Expires request) =>
{
    lock (reservations)
    {
        var reservation = Find(id);
        if (reservation == null)
            return Results.NotFound();
        reservation.Expires = request.ExpiresDateTimeUtc;
        return Results.Ok();
    }
});

secured.MapDelete("EventTicket/reservations/{id}", (int id) =>
{
    lock (reservations)
    {
        var reservation = Find(id);
        if (reservation == null)
            return Results.NotFound();
        reservation.Deleted = true;
        return Results.Ok();
    }
});

secured.MapPost("ProductSale/bundle/register", (Bundle bundle) =>
{
    lock (reservations)
    {
        var barcodes = bundle.Sales.Select(s => s.Barcode).ToHashSet();
        var seats = reservations.SelectMany(r => r.Seats).Where(s => barcodes.Contains(s.Barcode)).ToList();
        seats.ForEach(s => s.Sold = true);
        var transactionId = Guid.NewGuid();
        sales[transactionId] = seats;
        return Results.Ok(new { TransactionPerWebshop = new[] { new { WebshopId = bundle.Sales.FirstOrDefault()?.WebshopId ?? data.WebshopId, TransactionId = transactionId } } });
    }
});

secured.MapPost("ProductSale/bundle/cancelled", (Cancel cancel) =>
{
    lock (reservations)
    {
        if (!sales.Remove(cancel.TransactionUId, out var seats))
            return Results.NotFound();
        seats.ForEach(s => s.Released = true);
        return Results.Ok(new { });
    }
});

app.Run();

record Shop(string ClientName, string ClientSecret, int WebshopId, List<Group> Groups);
record Group(int Id, string Name, string Description, int WebshopProductGroupIdentifier, List<Event> Events);
/// <summary>An event on the day that is Day days from today, from Begin to Finish (times of day, UTC).</summary>
record Event(int Id, string Name, int Day, TimeSpan Begin, TimeSpan Finish, List<Ticket> Tickets)
{
    public DateTime Start() => DateTime.SpecifyKind(DateTime.UtcNow.Date.AddDays(Day) + Begin, DateTimeKind.Utc);
    public DateTime End() => Start() - Begin + Finish;
}
record Ticket(int Id, int WebshopProductIdentifier, int Max);
record Login(string ClientName, string ClientSecret);
record RequestedTicket(int TicketId, int RequestedCount);
record ReservationRequest(DateTime ExpiresDateTimeUtc, List<RequestedTicket> Tickets);
record Expires(DateTime ExpiresDateTimeUtc);
record Sale(int WebshopId, string Barcode);
record Bundle(List<Sale> Sales);
record Cancel(Guid TransactionUId);

class Reservation
{
    public int Id;
    public Guid ReservationUid = Guid.NewGuid();
    public DateTime Expires;
    public bool Deleted;
    public List<Seat> Seats = new();
}

class Seat
{
    public int TicketId, ProductId;
    public string Barcode;
    public bool Sold, Released;
    public Reservation Reservation;
    /// <summary>Sold and not cancelled, or held by a reservation that is neither deleted nor expired.</summary>
    public bool Taken => !Released && (Sold || !Reservation.Deleted && Reservation.Expires > DateTime.UtcNow);
}
