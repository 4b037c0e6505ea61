/*
 * Runs one sequence of calls on a DatosMySQL and a DatosSQLServer object, with connection strings
 * from the first two arguments or from fixed defaults. Probar takes each object as dynamic, so
 * both are driven through the same member names bound at run time: a session, a table, a reader, a
 * scalar, an insert, an aborted and a committed transaction, and a reopened session.
 */
using System;
using System.Data;
using Datos.DatosMySQL;
using Datos.DatosSQLServer;

// Corre los trabajos 1 a 6 sobre la base de datos de ejemplo (example/datos.sql) con cada clase.
// Argumentos opcionales: cadena de conexion de MySQL y cadena de conexion de SQL Server.
string cadenaMySQL = args.Length > 0 ? args[0]
    : "Server=127.0.0.1;Port=3306;Database=datos;Uid=datos;Pwd=datos;SslMode=Disabled";
string cadenaSQLServer = args.Length > 1 ? args[1]
    : "Server=127.0.0.1,14330;Database=datos;User Id=sa;Password=x";

Probar("DatosMySQL", new DatosMySQL(cadenaMySQL));
Probar("DatosSQLServer", new DatosSQLServer(cadenaSQLServer));

static void Probar(string nombre, dynamic datos)
{
    Console.WriteLine($"== {nombre}");
    Console.WriteLine($"IniciarSesion: {datos.IniciarSesion()}");

    DataTable tabla = datos.TraerDataTable("listar_personas");
    foreach (DataRow fila in tabla.Rows)
    {
        Console.WriteLine($"fila: id={fila["id"]} nombre={fila["nombre"]}");
    }
    using (var lector = datos.TraerDataReader("buscar_persona", 1))
    {
        while (lector.Read())
        {
            Console.WriteLine($"lector: id={lector["id"]} nombre={lector["nombre"]}");
        }
    }
    Console.WriteLine($"contar_personas: {datos.TraerValorEscalar("contar_personas")}");

    // The array is kept in a variable so that argumentos[1], null on entry, can be read after
    // Ejecutar as the new id.
    var argumentos = new object[] { "Nuevo", null };
    int cambiadas = datos.Ejecutar("insertar_persona", argumentos);
    Console.WriteLine($"insertar_persona: filas cambiadas={cambiadas} id nuevo={argumentos[1]}");

    datos.IniciarTransaccion();
    argumentos = new object[] { "Abortada", null };
    datos.Ejecutar("insertar_persona", argumentos);
    datos.AbortarTransaccion();
    // A lookup that finds nothing gives null, and ?? then prints no esta.
    Console.WriteLine($"tras AbortarTransaccion, id {argumentos[1]}: {datos.TraerValorEscalar("buscar_persona", argumentos[1]) ?? "no esta"}");

    datos.IniciarTransaccion();
    argumentos = new object[] { "Confirmada", null };
    datos.Ejecutar("insertar_persona", argumentos);
    datos.TerminarTransaccion();
    Console.WriteLine($"tras TerminarTransaccion, id {argumentos[1]}: {datos.TraerValorEscalar("buscar_persona", argumentos[1]) ?? "no esta"}");

    datos.FinalizarSesion();
    // Shows whether a closed object can open a session again.
    Console.WriteLine($"IniciarSesion tras FinalizarSesion: {datos.IniciarSesion()}");
    datos.FinalizarSesion();
}
