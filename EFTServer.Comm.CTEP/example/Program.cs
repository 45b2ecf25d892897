// Example: starts the CTEP device manager on a port (default 9000), waits for a terminal to
// connect and runs a sale of 9.99, then prints the result and its tickets.
using System;
using System.Threading;
using EFTServer.Comm.CTEP;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Set from the DeviceConnected callback, which may run on another thread; Main blocks on
        // it below.
        var connected = new ManualResetEventSlim();
        var manager = new CTEPDeviceManager { DeviceConnected = device => connected.Set() };
        // The first argument, if any, is the port; int.Parse throws on text that is not a number.
        manager.InitLibrary(args.Length > 0 ? int.Parse(args[0]) : 9000, "EUR", ".");
        // Waits at most 10000 ms; false means no callback came in that time, so the program exits
        // with 1.
        if (!connected.Wait(10000))
        {
            Console.WriteLine("No terminal connected");
            return 1;
        }
        // Only the first listed device is used.
        var terminal = manager.Devices[0];
        Console.WriteLine($"Terminal {terminal.Id} ({terminal.Model}, {terminal.ConnectionDescription})");

        var done = new ManualResetEventSlim();
        CTEPTransactionResult result = null;
        var sale = terminal.CreateTransaction("EXAMPLE-1", 999, TransactionTypeEnum.Sale, 1);
        sale.OnProgress = state => Console.WriteLine("  " + state);
        // The result is stored before the event is set, so it is filled in when done.Wait returns.
        sale.OnCompleted = r => { result = r; done.Set(); };
        sale.Start();
        done.Wait();
        sale.Dispose();

        Console.WriteLine(result.IsSuccess ? $"Sale OK: {result.CardName}, AID {result.AID}" : $"Sale failed: {result.CTEPError}{result.MerchantText}");
        Console.WriteLine("Merchant ticket:\n  " + string.Join("\n  ", result.Receipts.MerchantReceipt));
        Console.WriteLine("Cardholder ticket:\n  " + string.Join("\n  ", result.Receipts.CardHolderReceipt));
        manager.ExitLibrary();
        // The exit code follows the sale: 0 on success, 1 otherwise, as with the missing terminal.
        return result.IsSuccess ? 0 : 1;
    }
}
