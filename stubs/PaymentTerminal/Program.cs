// Stand-in for a card terminal's local HTTP API (see PaymentTerminalApp.cs).
// Example: dotnet run --project stubs/PaymentTerminal -- --urls http://127.0.0.1:5520 --token secret
GalnoTec.Stubs.PaymentTerminalApp.Create(args).Run();
