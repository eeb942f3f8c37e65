// Stand-in for the GalnoTec server (see ServerApp.cs for its routes and options).
GalnoTec.Stubs.ServerApp.Create(args).Run();
