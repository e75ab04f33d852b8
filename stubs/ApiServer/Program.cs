// Replacement for the office API server: starts the stand-in on 127.0.0.1 (see ApiServerApp).
ApiServer.ApiServerApp.Build(args).Run();
