/*
 * Starts the stand-in for Microsoft's cloud (see Cloud.cs) and serves until the process is stopped.
 *
 * Usage: MicrosoftCloud --port N --outbox DIR [--ca FILE] [--user NAME:PASSWORD[:mfa]]...
 *                       [--app CLIENTID:SECRET[:public]]... [--device-user NAME]
 */
using var cloud = new MicrosoftCloud.Cloud(args);
Console.WriteLine($"Microsoft cloud stand-in on http://127.0.0.1:{cloud.Port}: EWS at /EWS/Exchange.asmx, and the proxy for sign-in and Graph");
Thread.Sleep(Timeout.Infinite);
