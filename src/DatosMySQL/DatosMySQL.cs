using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace Datos.DatosMySQL
{
    /// <summary>
    /// Same design as the SQL Server class: one lazily opened connection and one shared
    /// transaction. MySQL parameter lists start at index 0, so args line up one to one with
    /// parameters.
    /// </summary>
    public class DatosMySQL
    {
        /// <summary>
        /// Conexion a la base de datos.
        /// </summary>
        protected MySqlConnection MConexion;
        protected string MCadenaConexion;
        /// <summary>
        /// Every read opens the connection if it is closed, including reads made after
        /// FinalizarSesion.
        /// </summary>
        protected MySqlConnection Conexion
        {
            get
            {
                if (MConexion == null)
                {
                    MConexion = CrearConexion();
                }
                if (MConexion.State != ConnectionState.Open)
                {
                    MConexion.Open();
                }
                return MConexion;
            }
        }

        public DatosMySQL(string cadenaConexion)
        {
            MCadenaConexion = cadenaConexion;
        }

        /// <summary>
        /// Transaccion por defecto de la base de datos.
        /// </summary>
        protected MySqlTransaction MTransaccion;
        protected bool EnTransaccion = false;

        //--------------------- private methods
        protected MySqlConnection CrearConexion()
        {
            return new MySqlConnection(MCadenaConexion);
        }

        /// <summary>
        /// Crea un comando para la base de datos.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado a incorporar en el comando.</param>
        /// <returns></returns>
        protected MySqlCommand Comando(string procedimientoAlmacenado)
        {
            MySqlCommand com = Conexion.CreateCommand();
            com.CommandType = CommandType.StoredProcedure;
            com.CommandText = procedimientoAlmacenado;
            // MySqlCommandBuilder.DeriveParameters reads the procedure definition from the server
            // on every call, so each command costs an extra query on the open connection.
            MySqlCommandBuilder.DeriveParameters(com);
            // permite que desde mi commando se pueda usar la conexión
            com.Connection = Conexion;

            // permite que el commando use la transacción
            com.Transaction = MTransaccion;

            // Every command joins MTransaccion while it is set and runs with no transaction once
            // it is cleared.
            return com;
        }
        /// <summary>
        /// Carga los parametros de los procedientos almacenados en la base de datos.
        /// </summary>
        /// <param name="args">Los valores de cada uno de los parametros.</param>
        protected void CargarParametros(MySqlCommand com, object[] args)
        {
            // No return value parameter is skipped here. With args = { 7 } and two parameters,
            // parameter 0 gets 7 and parameter 1, which has no argument, gets null.
            for (int i = 0; i < com.Parameters.Count; i++)
            {
                MySqlParameter param = com.Parameters[i];
                // A null element becomes DBNull.Value so it is sent as SQL NULL; args longer than
                // the parameter list are ignored.
                param.Value = i >= args.Length ? null : (args[i] ?? DBNull.Value);
            }
        }

        protected MySqlDataAdapter CrearDataAdapter(string procedimientoAlmacenado, params object[] args)
        {
            MySqlDataAdapter da = new MySqlDataAdapter(Comando(procedimientoAlmacenado));
            // With an empty args array, parameters keep the values derived from the server.
            if (args.Length > 0)
            {
                CargarParametros(da.SelectCommand, args);
            }
            return da;
        }

        #region Metodos publicos
        public bool IniciarSesion()
        {
            if (Conexion.State != ConnectionState.Open)
            {
                MConexion.Open();
            }
            return true;
        }
        /// <summary>
        /// Because Conexion reopens the connection before the state check, the branch normally
        /// runs, closing and disposing the connection and clearing the field, so the next read of
        /// Conexion creates and opens a new one.
        /// </summary>
        public void FinalizarSesion()
        {
            if (Conexion.State != ConnectionState.Closed)
            {
                MConexion.Close();
                MConexion.Dispose();
                MConexion = null;
            }
        }
        /// <summary>
        /// Toma un procedimiento almacenado y retorna el resultado.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <returns>Retorna el registro recuperado con el procedimiento almacenado.</returns>
        public DataSet TraerDataSet(string procedimientoAlmacenado)
        {
            var dts = new DataSet();
            // Fill leaves the connection open because Comando opened it before the adapter ran.
            CrearDataAdapter(procedimientoAlmacenado).Fill(dts);
            return dts;
        }
        /// <summary>
        /// Toma un procedimiento almacenado y retorna el resultado.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <param name="args">Los valores de los parametros del procedimiento almacenado.</param>
        /// <returns>Retorna el registro recuperado con el procedimiento almacenado.</returns>
        public DataSet TraerDataSet(string procedimientoAlmacenado, params object[] args)
        {
            var dts = new DataSet();
            CrearDataAdapter(procedimientoAlmacenado, args).Fill(dts);
            return dts;
        }
        /// <summary>
        /// Toma un procedimiento almacenado sin que retorne un registro.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <returns>Retorna el numero de registros modificados en la base de datos.</returns>
        /// <exception cref="MySqlException">Cuando no puede ejecutar el comando.</exception>
        /// <remarks>
        /// Si existen parametros de tipo salida, se debe de utilizar la funcion que recibe parametros.
        /// </remarks>
        public int Ejecutar(string procedimientoAlmacenado)
        {
            MySqlCommand cmd = Comando(procedimientoAlmacenado);

            return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y recupera su reponse.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <param name="args">Los valores de los parametros del procedimiento almacenado.</param>
        /// <returns>Retorna el numero de registros modificados en la base de datos y los valores de parametros de salida.</returns>
        /// <exception cref="MySqlException">Cuando no puede ejecutar el comando.</exception>
        /// <remarks>
        /// Indica que se espera un resultado a traves de ValorEscalar.
        /// </remarks>
        public int Ejecutar(string procedimientoAlmacenado, params object[] args)
        {
            var cmd = Comando(procedimientoAlmacenado);
            CargarParametros(cmd, args);

            // Output values are available only after execution, so they are copied back after this
            // call.
            var respuesta = cmd.ExecuteNonQuery();

            //leer parametros salida... si es que tiene
            for (var i = 0; i < cmd.Parameters.Count; i++)
            {
                MySqlParameter param = cmd.Parameters[i];
                // An output parameter with no element in args is not copied back.
                if ((param.Direction == ParameterDirection.InputOutput
                    || param.Direction == ParameterDirection.Output) && i < args.Length)
                    args.SetValue(param.Value, i);
            }

            return respuesta;
        }
        /// <summary>
        /// Toma un procedimiento almacenado y retorna el resultado.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <returns>Retorna los datos de una tabla.</returns>
        public DataTable TraerDataTable(string procedimientoAlmacenado)
        {
            // Only the first result set is copied; this throws if the procedure returns no result
            // set.
            return TraerDataSet(procedimientoAlmacenado).Tables[0].Copy();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y retorna el resultado.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <param name="args">Los valores de los parametros del procedimiento almacenado.</param>
        /// <returns>Retorna los datos de una tabla.</returns>
        public DataTable TraerDataTable(string procedimientoAlmacenado, params object[] args)
        {
            return TraerDataSet(procedimientoAlmacenado, args).Tables[0].Copy();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y que genera un DataReader.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <returns>Un DataReader.</returns>
        public MySqlDataReader TraerDataReader(string procedimientoAlmacenado)
        {
            var cmd = Comando(procedimientoAlmacenado);
            // The reader keeps the shared connection busy, and Connector/NET refuses other
            // commands on it until the reader is closed.
            return cmd.ExecuteReader();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y que genera un DataReader.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <param name="args">Los valores de los parametros del procedimiento almacenado.</param>
        /// <returns>Un DataReader.</returns>
        public MySqlDataReader TraerDataReader(string procedimientoAlmacenado, params object[] args)
        {
            var cmd = Comando(procedimientoAlmacenado);
            CargarParametros(cmd, args);

            return cmd.ExecuteReader();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y recupera su reponse.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <returns>Retorna el numero de registros modificados en la base de datos y los valores de parametros de salida.</returns>
        /// <exception cref="MySqlException">Cuando no puede ejecutar el comando.</exception>
        /// <remarks>
        /// Indica que se espera un resultado a traves de ValorEscalar.
        /// </remarks>
        public object TraerValorEscalar(string procedimientoAlmacenado)
        {
            var cmd = Comando(procedimientoAlmacenado);

            return cmd.ExecuteScalar();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y recupera su reponse.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <param name="args">Los valores de los parametros del procedimiento almacenado.</param>
        /// <returns>Retorna el numero de registros modificados en la base de datos y los valores de parametros de salida.</returns>
        /// <exception cref="MySqlException">Cuando no puede ejecutar el comando.</exception>
        /// <remarks>
        /// Indica que se espera un resultado a traves de ValorEscalar.
        /// </remarks>
        public object TraerValorEscalar(string procedimientoAlmacenado, params object[] args)
        {
            var cmd = Comando(procedimientoAlmacenado);
            CargarParametros(cmd, args);

            // Returns the first column of the first row, or null if there are no rows.
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Inicia la transaccion.
        /// </summary>
        public void IniciarTransaccion()
        {
            // A failed BeginTransaction reaches the caller and leaves MTransaccion and
            // EnTransaccion as they were, so a transaction already started is kept.
            MTransaccion = Conexion.BeginTransaction();
            EnTransaccion = true;
        }
        /// <summary>
        /// Confirma la transaccion.
        /// </summary>
        public void TerminarTransaccion()
        {
            // The finally block clears the transaction whether Commit succeeds or throws, so a
            // later call starts clean.
            try
            {
                MTransaccion.Commit();
            }
            finally
            {
                MTransaccion = null;
                EnTransaccion = false;
            }
        }
        /// <summary>
        /// Aborta la transaccion.
        /// </summary>
        public void AbortarTransaccion()
        {
            try
            {
                MTransaccion.Rollback();
            }
            finally
            {
                MTransaccion = null;
                EnTransaccion = false;
            }
        }
        #endregion
    }
}
