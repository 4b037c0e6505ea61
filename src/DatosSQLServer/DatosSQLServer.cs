using System;
using System.Data;
using System.Data.SqlClient;

namespace Datos.DatosSQLServer
{
    /// <summary>
    /// Wraps one SQL Server connection, created from the connection string on first use and kept
    /// for the life of the instance, plus at most one shared transaction that every command built
    /// here joins.
    /// </summary>
    public class DatosSQLServer
    {
        /// <summary>
        /// Conexion a la base de datos.
        /// </summary>
        protected SqlConnection MConexion;

        /// <summary>
        /// Every read of this property opens the connection if it is not open, so any member that
        /// touches it can reopen a connection that FinalizarSesion closed.
        /// </summary>
        protected SqlConnection Conexion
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
        protected string MCadenaConexion;

        public DatosSQLServer(string cadenaConexion)
        {
            this.MCadenaConexion = cadenaConexion;
        }

        /// <summary>
        /// Transaccion por defecto de la base de datos.
        /// </summary>
        protected SqlTransaction MTransaccion;
        protected bool EnTransaccion = false;

        //--------------------- private methods
        protected SqlConnection CrearConexion()
        {
            return new SqlConnection(this.MCadenaConexion);
        }

        /// <summary>
        /// Crea un comando para la base de datos.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado a incorporar en el comando.</param>
        /// <returns></returns>
        protected SqlCommand Comando(string procedimientoAlmacenado)
        {
            SqlCommand com = this.Conexion.CreateCommand();
            com.CommandType = CommandType.StoredProcedure;
            com.CommandText = procedimientoAlmacenado;
            // permite que el commando use la transacción
            // (SqlClient requires it before DeriveParameters while a transaction is pending).
            com.Transaction = MTransaccion;
            // DeriveParameters asks the server for the procedure's parameter list, so the
            // connection must already be open and each call costs an extra round trip. On SQL
            // Server the list starts with the return value parameter, which is why parameter i
            // matches args[i - 1] elsewhere.
            SqlCommandBuilder.DeriveParameters(com);
            // permite que desde mi commando se pueda usar la conexión
            com.Connection = this.Conexion;

            // Every command carries MTransaccion, so while a transaction is active every call runs
            // inside it, and once it ends commands run with no transaction.
            return com;
        }
        /// <summary>
        /// Carga los parametros de los procedientos almacenados en la base de datos.
        /// </summary>
        /// <param name="args">Los valores de cada uno de los parametros.</param>
        protected void CargarParametros(SqlCommand com, object[] args)
        {
            // primer parametro es el return del procedimiento.
            int i = 1;
            // Parameter 0 is the return value and is skipped. With three derived parameters and
            // args = { 5, null }, parameter 1 gets 5, parameter 2 gets DBNull.Value, and parameter
            // 3, which has no argument, gets null.
            while (i < com.Parameters.Count)
            {
                SqlParameter param = com.Parameters[i];
                // A null element in args becomes DBNull.Value so it reaches the server as SQL
                // NULL; surplus args beyond the parameter count are ignored.
                param.Value = i > args.Length ? null : (args[i - 1] ?? DBNull.Value);
                ++i;
            }
        }

        /// <summary>
        /// With no args, parameters keep the values derived from the server and nothing is
        /// assigned.
        /// </summary>
        protected SqlDataAdapter CrearDataAdapter(string procedimientoAlmacenado, params object[] args)
        {
            SqlDataAdapter da = new SqlDataAdapter(Comando(procedimientoAlmacenado));
            if (args.Length > 0) {
                CargarParametros(da.SelectCommand, args);
            }
            return da;
        }

        #region Metodos publicos
        /// <summary>
        /// Reading Conexion already opens the connection, so the check after it only matters if the
        /// state changes between the two reads.
        /// </summary>
        public bool IniciarSesion()
        {
            if (this.Conexion.State != ConnectionState.Open)
            {
                this.MConexion.Open();
            }
            return true;
        }
        /// <summary>
        /// Reading Conexion first reopens a closed connection, so the state is normally Open here
        /// and the connection is closed and disposed; the field is cleared afterwards, so the next
        /// read of Conexion creates and opens a new connection.
        /// </summary>
        public void FinalizarSesion()
        {
            if (this.Conexion.State != ConnectionState.Closed)
            {
                this.MConexion.Close();
                this.MConexion.Dispose();
                this.MConexion = null;
            }
        }
        /// <summary>
        /// Toma un procedimiento almacenado y retorna el resultado.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <returns>Retorna el registro recuperado con el procedimiento almacenado.</returns>
        public DataSet TraerDataSet(string procedimientoAlmacenado)
        {
            DataSet dts = new DataSet();
            // Fill opens and closes the connection itself only if it was closed; here Comando has
            // already opened it, so it stays open after the call.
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
            DataSet dts = new DataSet();
            CrearDataAdapter(procedimientoAlmacenado, args).Fill(dts);
            return dts;
        }
        /// <summary>
        /// Toma un procedimiento almacenado sin que retorne un registro.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <returns>Retorna el numero de registros modificados en la base de datos.</returns>
        /// <exception cref="SqlException">Cuando no puede ejecutar el comando.</exception>
        /// <remarks>
        /// Si existen parametros de tipo salida, se debe de utilizar la funcion que recibe parametros.
        /// </remarks>
        public int Ejecutar(string procedimientoAlmacenado)
        {
            SqlCommand cmd = this.Comando(procedimientoAlmacenado);

            return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y recupera su reponse.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <param name="args">Los valores de los parametros del procedimiento almacenado.</param>
        /// <returns>Retorna el numero de registros modificados en la base de datos y los valores de parametros de salida.</returns>
        /// <exception cref="SqlException">Cuando no puede ejecutar el comando.</exception>
        /// <remarks>
        /// Indica que se espera un resultado a traves de ValorEscalar.
        /// </remarks>
        public int Ejecutar(string procedimientoAlmacenado, params object[] args)
        {
            SqlCommand cmd = Comando(procedimientoAlmacenado);
            CargarParametros(cmd, args);

            // ExecuteNonQuery returns -1 when the procedure runs SET NOCOUNT ON, so the count
            // cannot be relied on in that case.
            int respuesta = cmd.ExecuteNonQuery();

            //leer parametros salida... si es que tiene
            int i = 0;
            // Output values are copied back into the caller's array, so callers must pass a real
            // array, not a list of loose arguments, to see them; an output parameter with no
            // element in args is not copied back.
            while (i < cmd.Parameters.Count)
            {
                SqlParameter param = cmd.Parameters[i];
                if ((param.Direction == ParameterDirection.InputOutput || param.Direction == ParameterDirection.Output) && i <= args.Length)
                    args.SetValue(param.Value, i - 1);
                ++i;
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
            // Only the first result set is returned; Tables[0] throws if the procedure produces no
            // result set.
            return this.TraerDataSet(procedimientoAlmacenado).Tables[0].Copy();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y retorna el resultado.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <param name="args">Los valores de los parametros del procedimiento almacenado.</param>
        /// <returns>Retorna los datos de una tabla.</returns>
        public DataTable TraerDataTable(string procedimientoAlmacenado, params object[] args)
        {
            return this.TraerDataSet(procedimientoAlmacenado, args).Tables[0].Copy();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y que genera un DataReader.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <returns>Un DataReader.</returns>
        public SqlDataReader TraerDataReader(string procedimientoAlmacenado)
        {
            SqlCommand cmd = Comando(procedimientoAlmacenado);
            // The reader holds the shared connection; with SqlClient no other command can run on
            // it until the reader is closed, unless the connection string enables multiple active
            // result sets.
            return cmd.ExecuteReader();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y que genera un DataReader.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <param name="args">Los valores de los parametros del procedimiento almacenado.</param>
        /// <returns>Un DataReader.</returns>
        public SqlDataReader TraerDataReader(string procedimientoAlmacenado, params object[] args)
        {
            SqlCommand cmd = Comando(procedimientoAlmacenado);
            CargarParametros(cmd, args);

            return cmd.ExecuteReader();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y recupera su reponse.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <returns>Retorna el numero de registros modificados en la base de datos y los valores de parametros de salida.</returns>
        /// <exception cref="SqlException">Cuando no puede ejecutar el comando.</exception>
        /// <remarks>
        /// Indica que se espera un resultado a traves de ValorEscalar.
        /// </remarks>
        public object TraerValorEscalar(string procedimientoAlmacenado)
        {
            SqlCommand cmd = this.Comando(procedimientoAlmacenado);

            return cmd.ExecuteScalar();
        }
        /// <summary>
        /// Toma un procedimiento almacenado y recupera su reponse.
        /// </summary>
        /// <param name="procedimientoAlmacenado">El nombre del procedimiento almacenado en la base de datos.</param>
        /// <param name="args">Los valores de los parametros del procedimiento almacenado.</param>
        /// <returns>Retorna el numero de registros modificados en la base de datos y los valores de parametros de salida.</returns>
        /// <exception cref="SqlException">Cuando no puede ejecutar el comando.</exception>
        /// <remarks>
        /// Indica que se espera un resultado a traves de ValorEscalar.
        /// </remarks>
        public object TraerValorEscalar(string procedimientoAlmacenado, params object[] args)
        {
            SqlCommand cmd = Comando(procedimientoAlmacenado);
            CargarParametros(cmd, args);

            // ExecuteScalar returns the first column of the first row, or null when there are no
            // rows.
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Inicia la transaccion.
        /// </summary>
        public void IniciarTransaccion()
        {
            // If BeginTransaction fails, the exception reaches the caller and MTransaccion and
            // EnTransaccion keep their values, so a transaction already started is kept.
            this.MTransaccion = this.Conexion.BeginTransaction();
            EnTransaccion = true;
        }
        /// <summary>
        /// Confirma la transaccion.
        /// </summary>
        public void TerminarTransaccion()
        {
            // The transaction is cleared even if Commit throws, so later commands never reuse a
            // failed transaction. If no transaction was started, the null reference exception
            // still propagates after the reset.
            try
            {
                this.MTransaccion.Commit();
            }
            finally
            {
                this.MTransaccion = null;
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
                this.MTransaccion.Rollback();
            }
            finally
            {
                this.MTransaccion = null;
                EnTransaccion = false;
            }
        }
        #endregion
    }
}
