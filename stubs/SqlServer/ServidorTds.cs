// Sustituto (stand-in) de SQL Server, no es SQL Server: escucha TDS en 127.0.0.1 y entiende solo lo
// que System.Data.SqlClient envia para los trabajos de Datos (PRELOGIN, LOGIN7 sin cifrado, RPC de
// procedimientos almacenados con parametros int, bigint y nvarchar, y BEGIN/COMMIT/ROLLBACK). Cada
// llamada a un procedimiento pasa al procedimiento del mismo nombre en MariaDB (MySql.Data).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;

namespace Datos.Stubs.SqlServer
{
    /// <summary>
    /// Servidor TDS con un hilo y una conexion a MariaDB por cliente.
    /// </summary>
    public class ServidorTds
    {
        /// <summary>
        /// La base de datos de ejemplo (example/datos.sql) en MariaDB.
        /// </summary>
        public const string CadenaPorDefecto = "Server=127.0.0.1;Port=3306;Database=datos;Uid=datos;Pwd=datos;SslMode=Disabled";

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const int NVarChar = 0;

        private readonly TcpListener MEscucha;
        private readonly string MCadenaMariaDB;

        public ServidorTds(int puerto, string cadenaMariaDB)
        {
            MEscucha = new TcpListener(IPAddress.Loopback, puerto);
            MCadenaMariaDB = cadenaMariaDB;
        }

        /// <summary>
        /// El puerto en que escucha (el elegido por el sistema si se pidio el 0).
        /// </summary>
        public int Puerto
        {
            get { return ((IPEndPoint)MEscucha.LocalEndpoint).Port; }
        }

        public void Iniciar()
        {
            MEscucha.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient cliente = MEscucha.AcceptTcpClient();
                    new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Atender(TcpClient cliente)
        {
            try
            {
                using (cliente)
                using (var mariaDB = new MySqlConnection(MCadenaMariaDB))
                {
                    mariaDB.Open();
                    NetworkStream red = cliente.GetStream();
                    long transaccion = 0;
                    while (true)
                    {
                        byte tipo;
                        var r = new BinaryReader(new MemoryStream(LeerMensaje(red, out tipo)));
                        var w = new BinaryWriter(new MemoryStream());
                        // Message types other than these four, such as an SQL batch, get an empty
                        // reply with no tokens in this stub, whereas SQL Server would run the
                        // batch.
                        switch (tipo)
                        {
                            case 0x12:
                                Prelogin(w);
                                break;
                            case 0x10:
                                // The LOGIN7 request is not read, so any user and password are
                                // accepted and the reported database is the MariaDB one, unlike
                                // SQL Server, which checks credentials and uses the database
                                // requested.
                                Login(w, mariaDB.Database);
                                break;
                            case 0x03:
                                Rpc(r, w, mariaDB);
                                break;
                            case 0x0E:
                                Transaccion(r, w, mariaDB, ref transaccion);
                                break;
                        }
                        Enviar(red, ((MemoryStream)w.BaseStream).ToArray());
                    }
                }
            }
            catch (Exception)
            {
                // El cliente cerro la conexion, o MariaDB no responde: se termina este cliente.
            }
        }

        /// <summary>
        /// Lee un mensaje TDS, que puede venir en varios paquetes.
        /// </summary>
        private static byte[] LeerMensaje(Stream red, out byte tipo)
        {
            var mensaje = new MemoryStream();
            var cabecera = new byte[8];
            do
            {
                red.ReadExactly(cabecera);
                tipo = cabecera[0];
                var cuerpo = new byte[(cabecera[2] << 8 | cabecera[3]) - 8];
                red.ReadExactly(cuerpo);
                mensaje.Write(cuerpo);
            }
            while ((cabecera[1] & 0x01) == 0);
            return mensaje.ToArray();
        }

        /// <summary>
        /// Envia la respuesta en paquetes de 4096 bytes como maximo.
        /// </summary>
        private static void Enviar(Stream red, byte[] datos)
        {
            int inicio = 0;
            byte paquete = 1;
            do
            {
                int largo = Math.Min(4088, datos.Length - inicio);
                byte estado = (byte)(inicio + largo == datos.Length ? 1 : 0);
                red.Write(new byte[] { 0x04, estado, (byte)((largo + 8) >> 8), (byte)(largo + 8), 0, 0, paquete++, 0 });
                red.Write(datos, inicio, largo);
                inicio += largo;
            }
            while (inicio < datos.Length);
        }

        private static void Prelogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (no soportado), INSTOPT, THREADID, MARS
            byte[] datos = { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            int[] largos = { 6, 1, 1, 4, 1 };
            int desplazamiento = largos.Length * 5 + 1;
            for (int i = 0; i < largos.Length; i++)
            {
                w.Write(new byte[] { (byte)i, (byte)(desplazamiento >> 8), (byte)desplazamiento, 0, (byte)largos[i] });
                desplazamiento += largos[i];
            }
            w.Write((byte)0xFF);
            w.Write(datos);
        }

        private static void Login(BinaryWriter w, string baseDeDatos)
        {
            Token(w, 0xE3, b => { b.Write((byte)1); BVarChar(b, baseDeDatos); BVarChar(b, "master"); });
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)Collation.Length); b.Write(Collation); b.Write((byte)0); });
            Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 0x04 }); BVarChar(b, "Datos"); b.Write(new byte[] { 0x0F, 0, 0x07, 0xD0 }); });
            Done(w, 0xFD, 0, 0);
        }

        /// <summary>
        /// BEGIN (5), COMMIT (7) y ROLLBACK (8) sobre la conexion de MariaDB de este cliente.
        /// </summary>
        private static void Transaccion(BinaryReader r, BinaryWriter w, MySqlConnection mariaDB, ref long transaccion)
        {
            r.BaseStream.Position = r.ReadUInt32();
            ushort pedido = r.ReadUInt16();
            // Any request type other than 5 and 7 runs ROLLBACK here and the rest of the request
            // is not read, unlike SQL Server, which handles each request type separately.
            new MySqlCommand(pedido == 5 ? "START TRANSACTION" : pedido == 7 ? "COMMIT" : "ROLLBACK", mariaDB).ExecuteNonQuery();
            long nueva = pedido == 5 ? ++transaccion : 0;
            long anterior = pedido == 5 ? 0 : transaccion;
            Token(w, 0xE3, b =>
            {
                // ENVCHANGE 8 (BEGIN), 9 (COMMIT) o 10 (ROLLBACK): descriptor nuevo y anterior.
                b.Write((byte)(pedido == 5 ? 8 : pedido == 7 ? 9 : 10));
                foreach (long descriptor in new[] { nueva, anterior })
                {
                    b.Write((byte)(descriptor == 0 ? 0 : 8));
                    if (descriptor != 0)
                    {
                        b.Write(descriptor);
                    }
                }
            });
            Done(w, 0xFD, 0, 0);
        }

        /// <summary>
        /// Una llamada a procedimiento: la de DeriveParameters se responde con los parametros del
        /// procedimiento en MariaDB; cualquier otra llama al procedimiento de ese nombre. Un error
        /// de MariaDB vuelve como token ERROR.
        /// </summary>
        private static void Rpc(BinaryReader r, BinaryWriter w, MySqlConnection mariaDB)
        {
            r.BaseStream.Position = r.ReadUInt32();
            string procedimiento = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2)).Replace("[", "").Replace("]", "");
            r.ReadUInt16();
            var parametros = new List<Parametro>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                parametros.Add(LeerParametro(r));
            }
            var respuesta = new BinaryWriter(new MemoryStream());
            int afectadas;
            try
            {
                afectadas = procedimiento.EndsWith("sp_procedure_params_100_managed")
                    ? Derivar(respuesta, mariaDB, (string)parametros.Find(p => p.Nombre == "@procedure_name").Valor)
                    : Llamar(respuesta, mariaDB, procedimiento, parametros);
            }
            catch (MySqlException ex)
            {
                Token(w, 0xAA, b =>
                {
                    b.Write(50000);
                    b.Write((byte)1);
                    b.Write((byte)16);
                    b.Write((ushort)ex.Message.Length);
                    b.Write(Encoding.Unicode.GetBytes(ex.Message));
                    BVarChar(b, "Datos");
                    BVarChar(b, procedimiento);
                    b.Write(1);
                });
                Done(w, 0xFE, 0x02, 0);
                return;
            }
            w.Write(((MemoryStream)respuesta.BaseStream).ToArray());
            // RETURNSTATUS 0, y un RETURNVALUE por cada parametro por referencia.
            w.Write((byte)0x79);
            // The return status is always 0 here, while SQL Server returns the procedure's RETURN
            // value.
            w.Write(0);
            for (int i = 0; i < parametros.Count; i++)
            {
                if (parametros[i].PorReferencia)
                {
                    w.Write((byte)0xAC);
                    w.Write((ushort)i);
                    BVarChar(w, parametros[i].Nombre);
                    w.Write((byte)1);
                    Metadatos(w, parametros[i].Tipo);
                    Valor(w, parametros[i].Tipo, parametros[i].Valor);
                }
            }
            Done(w, 0xFE, (ushort)(afectadas < 0 ? 0 : 0x10), Math.Max(afectadas, 0));
        }

        /// <summary>
        /// Responde a DeriveParameters: @RETURN_VALUE y luego cada parametro del procedimiento, con
        /// su direccion y su SqlDbType (int: Int, bigint: BigInt, los demas: NVarChar); ninguna fila
        /// si el procedimiento no existe.
        /// </summary>
        private static int Derivar(BinaryWriter w, MySqlConnection mariaDB, string procedimiento)
        {
            var com = new MySqlCommand("SELECT p.PARAMETER_MODE, p.PARAMETER_NAME, p.DATA_TYPE, p.CHARACTER_MAXIMUM_LENGTH"
                + " FROM information_schema.ROUTINES r LEFT JOIN information_schema.PARAMETERS p"
                + " ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.ROUTINE_NAME"
                + " WHERE r.ROUTINE_SCHEMA = DATABASE() AND r.ROUTINE_NAME = @nombre AND r.ROUTINE_TYPE = 'PROCEDURE'"
                + " ORDER BY p.ORDINAL_POSITION", mariaDB);
            com.Parameters.AddWithValue("@nombre", procedimiento);
            var filas = new List<object[]>();
            using (MySqlDataReader lector = com.ExecuteReader())
            {
                while (lector.Read())
                {
                    if (filas.Count == 0)
                    {
                        filas.Add(new object[] { "@RETURN_VALUE", (short)4, (short)8, null });
                    }
                    if (!lector.IsDBNull(1))
                    {
                        string modo = lector.GetString(0);
                        string tipo = lector.GetString(2);
                        bool entero = tipo == "int" || tipo == "bigint";
                        filas.Add(new object[]
                        {
                            "@" + lector.GetString(1),
                            (short)(modo == "IN" ? 1 : modo == "INOUT" ? 2 : 3),
                            (short)(tipo == "int" ? 8 : tipo == "bigint" ? 0 : 12),
                            entero || lector.IsDBNull(3) ? null : lector.GetValue(3)
                        });
                    }
                }
            }
            Tabla(w, new[] { "PARAMETER_NAME", "PARAMETER_TYPE", "MANAGED_DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH" },
                new[] { NVarChar, 2, 2, 4 }, filas);
            return -1;
        }

        /// <summary>
        /// Llama al procedimiento en MariaDB con los valores recibidos por nombre, envia sus
        /// resultados y deja en cada parametro por referencia el valor de salida.
        /// </summary>
        private static int Llamar(BinaryWriter w, MySqlConnection mariaDB, string procedimiento, List<Parametro> parametros)
        {
            var com = new MySqlCommand(procedimiento, mariaDB) { CommandType = CommandType.StoredProcedure };
            foreach (Parametro p in parametros)
            {
                com.Parameters.Add(new MySqlParameter(p.Nombre, p.Valor ?? DBNull.Value)
                {
                    Direction = p.PorReferencia ? ParameterDirection.InputOutput : ParameterDirection.Input
                });
            }
            int afectadas;
            using (MySqlDataReader lector = com.ExecuteReader())
            {
                do
                {
                    if (lector.FieldCount > 0)
                    {
                        var nombres = new string[lector.FieldCount];
                        var tipos = new int[lector.FieldCount];
                        for (int i = 0; i < nombres.Length; i++)
                        {
                            nombres[i] = lector.GetName(i);
                            Type tipo = lector.GetFieldType(i);
                            // Any other column type is sent as nvarchar text, so dates or decimals
                            // reach the client as strings, while SQL Server sends each column's
                            // own type.
                            tipos[i] = tipo == typeof(int) ? 4 : tipo == typeof(long) ? 8 : NVarChar;
                        }
                        Tabla(w, nombres, tipos, Filas(lector));
                    }
                }
                while (lector.NextResult());
                afectadas = lector.RecordsAffected;
            }
            for (int i = 0; i < parametros.Count; i++)
            {
                if (parametros[i].PorReferencia)
                {
                    parametros[i].Valor = com.Parameters[i].Value;
                }
            }
            return afectadas;
        }

        private static IEnumerable<object[]> Filas(MySqlDataReader lector)
        {
            while (lector.Read())
            {
                var fila = new object[lector.FieldCount];
                lector.GetValues(fila);
                yield return fila;
            }
        }

        /// <summary>
        /// Un conjunto de resultados: COLMETADATA, una ROW por fila y DONEINPROC.
        /// </summary>
        private static void Tabla(BinaryWriter w, string[] nombres, int[] tipos, IEnumerable<object[]> filas)
        {
            w.Write((byte)0x81);
            w.Write((ushort)nombres.Length);
            for (int i = 0; i < nombres.Length; i++)
            {
                Metadatos(w, tipos[i]);
                BVarChar(w, nombres[i]);
            }
            foreach (object[] fila in filas)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < fila.Length; i++)
                {
                    Valor(w, tipos[i], fila[i]);
                }
            }
            Done(w, 0xFF, 0x01, 0);
        }

        private static void Metadatos(BinaryWriter w, int tipo)
        {
            w.Write(0);
            w.Write((ushort)0x0001);
            if (tipo == NVarChar)
            {
                w.Write((byte)0xE7);
                // Every nvarchar column is declared with length 8000 and this fixed collation
                // whatever its real size, unlike SQL Server, which declares each column's own.
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            else
            {
                w.Write((byte)0x26);
                w.Write((byte)tipo);
            }
        }

        private static void Valor(BinaryWriter w, int tipo, object valor)
        {
            if (valor == null || valor is DBNull)
            {
                w.Write(tipo == NVarChar ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
            }
            else if (tipo == NVarChar)
            {
                byte[] texto = Encoding.Unicode.GetBytes(Convert.ToString(valor, CultureInfo.InvariantCulture));
                w.Write((ushort)texto.Length);
                w.Write(texto);
            }
            else
            {
                w.Write((byte)tipo);
                w.Write(BitConverter.GetBytes(Convert.ToInt64(valor)), 0, tipo);
            }
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> cuerpo)
        {
            var b = new BinaryWriter(new MemoryStream());
            cuerpo(b);
            byte[] datos = ((MemoryStream)b.BaseStream).ToArray();
            w.Write(token);
            w.Write((ushort)datos.Length);
            w.Write(datos);
        }

        private static void BVarChar(BinaryWriter w, string texto)
        {
            w.Write((byte)texto.Length);
            w.Write(Encoding.Unicode.GetBytes(texto));
        }

        private static void Done(BinaryWriter w, byte token, ushort estado, long cuenta)
        {
            w.Write(token);
            w.Write(estado);
            w.Write((ushort)0);
            w.Write(cuenta);
        }

        private class Parametro
        {
            public string Nombre;
            public bool PorReferencia;
            /// <summary>
            /// Largo en bytes de un entero (INTN), o NVarChar.
            /// </summary>
            public int Tipo;
            public object Valor;
        }

        private static Parametro LeerParametro(BinaryReader r)
        {
            var p = new Parametro { Nombre = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)) };
            // 0x01 por referencia (Output, InputOutput); 0x02 sin valor, que llega como NULL.
            p.PorReferencia = (r.ReadByte() & 0x01) != 0;
            byte tipo = r.ReadByte();
            if (tipo == 0x26)
            {
                p.Tipo = r.ReadByte();
                int largo = r.ReadByte();
                p.Valor = largo == 0 ? null : largo == 1 ? r.ReadByte() : largo == 2 ? r.ReadInt16() : largo == 4 ? r.ReadInt32() : (object)r.ReadInt64();
            }
            else if (tipo == 0xE7)
            {
                p.Tipo = NVarChar;
                bool plp = r.ReadUInt16() == 0xFFFF;
                r.ReadBytes(Collation.Length);
                if (plp)
                {
                    var texto = new MemoryStream();
                    if (r.ReadUInt64() != ulong.MaxValue)
                    {
                        for (uint largo = r.ReadUInt32(); largo > 0; largo = r.ReadUInt32())
                        {
                            texto.Write(r.ReadBytes((int)largo));
                        }
                        p.Valor = Encoding.Unicode.GetString(texto.ToArray());
                    }
                }
                else
                {
                    ushort largo = r.ReadUInt16();
                    p.Valor = largo == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(largo));
                }
            }
            else
            {
                // This exception is not a MySqlException, so it ends the whole connection in
                // Atender, while SQL Server accepts many more parameter types.
                throw new NotSupportedException($"Tipo TDS 0x{tipo:X2} no soportado.");
            }
            return p;
        }
    }
}
