// A plain stand-in for the TelriLio server: see StubServer.cs.
TelriLio.Technician.StubServer.Create(args).Run();
