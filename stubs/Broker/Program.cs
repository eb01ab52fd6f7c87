// Stand-in for the rental broker API that HttpBroker calls (see BrokerServer.cs).
// quavimex-broker --data broker.json [--port 5180] [--token-seconds 300] [--keepalive-seconds 90] [--tokens tokens.json]
var app = await Quavimex.Stubs.Broker.BrokerServer.StartAsync(args);
await app.WaitForShutdownAsync();
