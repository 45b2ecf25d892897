// Example: drives BrivaLor through a payment of 12.50 against the ECR service at the given address
// (default the stand-in, http://127.0.0.1:8088/ecr/, ECR id ECR1) and prints the result and the
// receipt lines. Over plain HTTP no client certificate is presented, so an empty one is handed in.
using System;
using System.Security.Cryptography.X509Certificates;
using EFTServer.Comm.CyviVia;
using ZenroNo;

internal static class Program
{
    private static int Main(string[] args)
    {
        var brivaLor = new BrivaLor(new SocketLocalCreator(), args.Length > 0 ? args[0] : "http://127.0.0.1:8088/ecr/",
            args.Length > 1 ? args[1] : "ECR1", "EUR", new X509Certificate(), null);
        brivaLor.OnStatusUpdate += status => Console.WriteLine("  status: " + status);
        var result = brivaLor.StartTransaction(TransactionType.Purchase, 1250, "EXAMPLE-1");
        Console.WriteLine($"Result: {result.Result}, {result.AmountInCents} cents, order {result.OrderRef}, card {result.AppPreferredName}");
        foreach (var receipt in result.Receipts)
            Console.WriteLine((receipt.IsMerchantReceipt ? "Merchant" : "Card holder") + " receipt:\n  " + string.Join("\n  ", receipt.Lines));
        return result.Result == TransactionStatus.Success ? 0 : 1;
    }
}
