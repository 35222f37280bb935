// Stand-in for the licence server: a console program that refuses every request; see RefusingServer.
using LicenseServer;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("Использование: LicenseServer <порт>");
    return 1;
}
using var server = RefusingServer.Start(port);
Console.WriteLine($"Заглушка сервера лицензий (отказывает всегда): http://127.0.0.1:{port}/");
await Task.Delay(Timeout.Infinite);
return 0;
