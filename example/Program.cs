// The start: does the Zalrotor POS's part for the nTree plug-in. It fills the POS's data from pos.json,
// creates the main view model and ConnectNTreeCommand, and passes the cashier's acts, one a line, to them.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using Zalrotor.Core.Entities;
using Zalrotor.Core.Services;
using Zalrotor.Pos.Extension.NTree;
using Zalrotor.Pos.ViewModel;

// pos.json sits next to the executable. Both lists are filled before the command is built, because
// its constructor calls LoadSettings.
var pos = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pos.json")));
ExtensionService.Extensions.AddRange(pos["Extensions"].ToObject<List<Extension>>());
ArticleService.Articles.AddRange(pos["Articles"].ToObject<List<Article>>());

var viewModel = new MainViewModel();
var command = new ConnectNTreeCommand(viewModel);
Console.WriteLine("Acts: tickets, list, remove N, pay, annul ID, new, quit");
string line;
while ((line = Console.ReadLine()) != null && line != "quit")
{
    var act = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // An empty or all-blank line splits into no parts and matches no act.
    switch (act.Length > 0 ? act[0] : "")
    {
        case "tickets":
            command.Execute(null);
            break;
        case "list":
            var transaction = viewModel.PosTransaction;
            Console.WriteLine($"Transaction {transaction.Id} annuls {transaction.AnnulationTransactionId} {transaction.ExtJson}");
            foreach (var article in transaction.TransactionArticles)
                Console.WriteLine($"  {article.ReceiptPosition}: {article.Title} x {article.Quantity} = {article.Price:0.00} {article.ExtJson}");
            break;
        case "remove":
            // The "remove" and "annul" acts read their number from the second word.
            viewModel.RemoveArticle(int.Parse(act[1]));
            break;
        case "pay":
            viewModel.Pay();
            break;
        case "annul":
            viewModel.Annul(long.Parse(act[1]));
            break;
        case "new":
            viewModel.NewTransaction();
            break;
    }
}
command.Dispose();
