// Arranca el sustituto de SQL Server (ver ServidorTds.cs):
//   dotnet run --project stubs/SqlServer [puerto] [cadena de conexion de MariaDB]
using System;
using System.Threading;
using Datos.Stubs.SqlServer;

var servidor = new ServidorTds(args.Length > 0 ? int.Parse(args[0]) : 14330,
    args.Length > 1 ? args[1] : ServidorTds.CadenaPorDefecto);
servidor.Iniciar();
Console.WriteLine($"Sustituto de SQL Server escuchando en 127.0.0.1:{servidor.Puerto}");
Thread.Sleep(Timeout.Infinite);
