// Stand-in for iikoFront's part (the host program, not rebuilt): sets up the in-memory host, creates the plugin as
// iikoFront does and reads the cashier's typed commands.
// Usage: mono FrontHost.exe CONFIGS_FOLDER
using System;
using System.Globalization;
using System.Linq;
using Plugin.App;
using Plugin.App.Processors;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace FrontHost
{
    public static class Program
    {
        private const string Help = @"Commands:
  order NUMBER SUM          create an order
  delivery NUMBER SUM       create a delivery order
  pay NUMBER card|tip|fee   pay the rest of an order (or its preliminary payment) with a Dejavoo type
  refund NUMBER             refund the last payment of an order
  close NUMBER              close an order (the cheque is printed)
  button CAPTION            press a plugins-menu button ({0})
  list                      the orders with their payments and donations
  quit";

        public static void Main(string[] args)
        {
            var host = new InMemoryHost(args.Length > 0 ? args[0] : "configs", Console.Out);
            var types = new[]
            {
                ("card", host.AddPaymentType("Dejavoo Card", PaymentTypeKind.External, CardPaymentProcessor.SystemKey)),
                ("tip", host.AddPaymentType("Dejavoo Tip", PaymentTypeKind.External, TipPaymentProcessor.SystemKey)),
                ("fee", host.AddPaymentType("Dejavoo Fee", PaymentTypeKind.External, FeePaymentProcessor.SystemKey)),
            }.ToDictionary(item => item.Item1, item => item.Item2);
            host.AddDonationType("Tips", types["tip"]);
            host.AddDonationType("Fee", types["fee"]);

            PluginContext.Operations = host;
            PluginContext.Integration = host;

            using (new DejavooPlugin())
            {
                Console.WriteLine(Help, string.Join(", ", host.Buttons));
                while (true)
                {
                    Console.Write("> ");
                    var line = Console.ReadLine();
                    if (line == null || line.Trim() == "quit")
                        break;

                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    try
                    {
                        Run(host, types, words);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"{e.GetType().Name}: {e.Message}");
                    }
                }
            }
        }

        private static void Run(InMemoryHost host, System.Collections.Generic.Dictionary<string, IPaymentType> types, string[] words)
        {
            IOrder Order() => host.GetOrders().FirstOrDefault(item => item.Number.ToString() == words[1])
                              ?? throw new ArgumentException($"There is no order {words[1]}.");

            switch (words.FirstOrDefault())
            {
                case "order":
                case "delivery":
                    host.CreateOrder(int.Parse(words[1]), decimal.Parse(words[2], CultureInfo.InvariantCulture), words[0] == "delivery");
                    break;
                case "pay":
                    var order = Order();
                    var payment = host.Pay(order, types[words[2]], order.ResultSum - order.Payments.Sum(item => item.Sum));
                    Console.WriteLine($"Paid {payment.Sum:F2} with {payment.Type.Name}.");
                    break;
                case "refund":
                    host.Refund(Order(), Order().Payments.Last());
                    Console.WriteLine("Refunded.");
                    break;
                case "close":
                    host.Close(Order());
                    break;
                case "button":
                    host.PressButton(string.Join(" ", words.Skip(1)));
                    break;
                case "list":
                    foreach (var item in host.GetOrders())
                    {
                        Console.WriteLine($"#{item.Number} {item.Status} sum {item.ResultSum:F2}");
                        foreach (var paymentItem in item.Payments)
                            Console.WriteLine($"  payment {paymentItem.Type.Name} {paymentItem.Sum:F2}{(((InMemoryHost.PaymentItem)paymentItem).IsPreliminary ? " (preliminary)" : string.Empty)}");
                        foreach (var donation in item.Donations)
                            Console.WriteLine($"  donation {donation.Type.Name} {donation.Sum:F2}");
                    }

                    break;
                case null:
                    break;
                default:
                    Console.WriteLine($"Unknown command {words[0]}.");
                    break;
            }
        }
    }
}
