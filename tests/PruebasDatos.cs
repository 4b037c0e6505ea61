/*
 * Runs every test once per class name in Clases through xUnit theories, building the object in
 * Crear and calling it as dynamic so one body covers both. DatosSQLServer instances connect to a
 * single ServidorTds started on first use on a port the system picks, and it forwards to the same
 * MariaDB database that DatosMySQL uses directly. Inserted rows stay in that shared database, so
 * checks rely on rows a test created itself, on the sample row with id 1 named Ana, or on counts
 * taken within one test.
 */
using System;
using System.Data;
using System.Linq;
using Datos.DatosMySQL;
using Datos.DatosSQLServer;
using Datos.Stubs.SqlServer;
using Xunit;

namespace Datos.Pruebas
{
    /// <summary>
    /// Una prueba por trabajo, y los caminos de error, con el mismo cuerpo para las dos clases:
    /// DatosMySQL contra MariaDB y DatosSQLServer contra el sustituto de stubs/SqlServer, ambos
    /// sobre la base de datos de ejemplo (example/datos.sql).
    /// </summary>
    public class PruebasDatos
    {
        private const string CadenaMySQL = ServidorTds.CadenaPorDefecto;

        /// <summary>
        /// Lazy starts the server only when the first DatosSQLServer test needs its port, and only
        /// once; its listener threads are background threads, so they do not keep the test process
        /// alive.
        /// </summary>
        private static readonly Lazy<ServidorTds> Servidor = new Lazy<ServidorTds>(() =>
        {
            var servidor = new ServidorTds(0, CadenaMySQL);
            servidor.Iniciar();
            return servidor;
        });

        public static TheoryData<string> Clases = new TheoryData<string> { "DatosMySQL", "DatosSQLServer" };

        private static dynamic Crear(string clase)
        {
            if (clase == "DatosMySQL")
            {
                return new DatosMySQL.DatosMySQL(CadenaMySQL);
            }
            // The port must be read from the started listener because 0 was requested; user and
            // password are not checked by ServidorTds, whose Login never reads the request.
            return new DatosSQLServer.DatosSQLServer($"Server=127.0.0.1,{Servidor.Value.Puerto};Database=datos;User Id=sa;Password=x");
        }

        /// <summary>
        /// Inserta una persona y devuelve el id nuevo que Ejecutar copia en los argumentos.
        /// </summary>
        private static object Insertar(dynamic datos, string nombre)
        {
            var args = new object[] { nombre, null };
            // Ejecutar must report one changed row; the returned id is whatever it left in
            // args[1], or null if nothing was written back.
            Assert.Equal(1, (int)datos.Ejecutar("insertar_persona", args));
            return args[1];
        }

        [Theory, MemberData(nameof(Clases))]
        public void SesionSeAbreDeNuevoTrasFinalizar(string clase)
        {
            dynamic datos = Crear(clase);
            Assert.True(datos.IniciarSesion());
            datos.FinalizarSesion();
            Assert.True(datos.IniciarSesion());
            // A query after reopening shows that the session works again, not only that
            // IniciarSesion returned true.
            Assert.NotNull(datos.TraerValorEscalar("contar_personas"));
            datos.FinalizarSesion();
        }

        [Theory, MemberData(nameof(Clases))]
        public void TraerDataTableDevuelveLasFilas(string clase)
        {
            dynamic datos = Crear(clase);
            DataTable todas = datos.TraerDataTable("listar_personas");
            Assert.Equal(new[] { "id", "nombre" }, todas.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // The cast to int unboxes, so the id column must come back as a 32-bit integer from
            // both classes.
            Assert.Contains(todas.Rows.Cast<DataRow>(), f => (int)f["id"] == 1 && (string)f["nombre"] == "Ana");
            DataTable una = datos.TraerDataTable("buscar_persona", 1);
            Assert.Equal("Ana", Assert.Single(una.Rows.Cast<DataRow>())["nombre"]);
            datos.FinalizarSesion();
        }

        [Theory, MemberData(nameof(Clases))]
        public void TraerDataReaderLeeLasFilas(string clase)
        {
            dynamic datos = Crear(clase);
            using (var lector = datos.TraerDataReader("buscar_persona", 1))
            {
                Assert.True(lector.Read());
                Assert.Equal("Ana", lector["nombre"]);
                Assert.False(lector.Read());
            }
            int filas = 0;
            using (var lector = datos.TraerDataReader("listar_personas"))
            {
                while (lector.Read())
                {
                    filas++;
                }
            }
            // Counting rows through the reader must agree with contar_personas, so both paths must
            // see the same rows.
            Assert.Equal(Convert.ToInt32(datos.TraerValorEscalar("contar_personas")), filas);
            datos.FinalizarSesion();
        }

        [Theory, MemberData(nameof(Clases))]
        public void TraerValorEscalarDevuelvePrimerValorONull(string clase)
        {
            dynamic datos = Crear(clase);
            DataTable todas = datos.TraerDataTable("listar_personas");
            Assert.Equal(todas.Rows.Count, Convert.ToInt32(datos.TraerValorEscalar("contar_personas")));
            Assert.Equal(1, datos.TraerValorEscalar("buscar_persona", 1));
            // No row matches -1, and TraerValorEscalar must turn that into null instead of
            // throwing.
            Assert.Null(datos.TraerValorEscalar("buscar_persona", -1));
            datos.FinalizarSesion();
        }

        [Theory, MemberData(nameof(Clases))]
        public void EjecutarDevuelveFilasCambiadasYSalidas(string clase)
        {
            dynamic datos = Crear(clase);
            // A new GUID per run keeps the name unique, since this test never removes the rows it
            // inserts.
            string nombre = Guid.NewGuid().ToString("N");
            object id = Insertar(datos, nombre);
            DataTable fila = datos.TraerDataTable("buscar_persona", id);
            Assert.Equal(nombre, fila.Rows[0]["nombre"]);
            datos.FinalizarSesion();
        }

        [Theory, MemberData(nameof(Clases))]
        public void TransaccionConfirmaOAborta(string clase)
        {
            dynamic datos = Crear(clase);
            datos.IniciarTransaccion();
            object abortada = Insertar(datos, "Abortada");
            Assert.Equal(abortada, datos.TraerValorEscalar("buscar_persona", abortada));
            // A second IniciarTransaccion while one is open must throw; the first transaction is
            // then aborted as usual.
            Assert.Throws<InvalidOperationException>(() => { datos.IniciarTransaccion(); });
            datos.AbortarTransaccion();
            Assert.Null(datos.TraerValorEscalar("buscar_persona", abortada));

            datos.IniciarTransaccion();
            object confirmada = Insertar(datos, "Confirmada");
            datos.TerminarTransaccion();
            Assert.Equal(confirmada, datos.TraerValorEscalar("buscar_persona", confirmada));
            datos.FinalizarSesion();
        }

        [Theory, MemberData(nameof(Clases))]
        public void ArgumentoNuloLlegaComoNull(string clase)
        {
            dynamic datos = Crear(clase);
            object id = Insertar(datos, null);
            DataTable fila = datos.TraerDataTable("buscar_persona", id);
            Assert.Equal(DBNull.Value, fila.Rows[0]["nombre"]);
            // At least one: the row just inserted has no name, and others may be left from earlier
            // runs.
            Assert.True(datos.Ejecutar("borrar_sin_nombre") >= 1);
            Assert.Null(datos.TraerValorEscalar("buscar_persona", id));
            datos.FinalizarSesion();
        }

        [Theory, MemberData(nameof(Clases))]
        public void ArgumentosDeMenosODeMas(string clase)
        {
            dynamic datos = Crear(clase);
            // An argument beyond the procedure's parameters must be ignored.
            Assert.Equal(1, datos.TraerValorEscalar("buscar_persona", 1, "sobra"));
            string nombre = Guid.NewGuid().ToString("N");
            // One argument too few: the slot for the new id is not passed, yet one row must still
            // change.
            Assert.Equal(1, datos.Ejecutar("insertar_persona", nombre));
            DataTable todas = datos.TraerDataTable("listar_personas");
            Assert.Contains(todas.Rows.Cast<DataRow>(), f => nombre.Equals(f["nombre"]));
            datos.FinalizarSesion();
        }

        [Theory, MemberData(nameof(Clases))]
        public void ProcedimientoInexistenteLanzaExcepcion(string clase)
        {
            dynamic datos = Crear(clase);
            // ThrowsAny accepts any exception type, so each class may throw its own; only the
            // message must name the procedure.
            Exception ex = Assert.ThrowsAny<Exception>(() => datos.TraerDataTable("no_existe"));
            Assert.Contains("no_existe", ex.Message);
            datos.FinalizarSesion();
        }
    }
}
