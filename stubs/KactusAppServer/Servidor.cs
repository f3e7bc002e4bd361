// Stand-in for the Kactus application server: serves the IKNmDpaceWCF contract over net.tcp (NetTcpBinding, SecurityMode.None) on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using KNmDpaceBD.ServiceReference;

namespace KactusAppServer
{
    public class Servidor
    {
        const string Ns = "http://kactus";
        static readonly Dictionary<string, MethodInfo> Operaciones = typeof(IAppServerService).GetMethods()
            .ToDictionary(m => m.GetCustomAttribute<OperationContractAttribute>().Action);
        readonly List<TcpClient> clientes = new List<TcpClient>();
        TcpListener listener;

        public static void Main(string[] args)
        {
            new Servidor().Iniciar(int.Parse(args[0]));
            Console.WriteLine("Servidor Kactus (stand-in) escuchando en net.tcp://127.0.0.1:" + args[0] + "/KNmDpaceWCF");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Iniciar(int puerto)
        {
            listener = new TcpListener(IPAddress.Loopback, puerto);
            listener.Start();
            Task.Run(Aceptar);
        }

        public void Detener()
        {
            listener.Stop();
            lock (clientes)
            {
                clientes.ForEach(c => c.Close());
                clientes.Clear();
            }
        }

        async Task Aceptar()
        {
            while (true)
            {
                TcpClient cliente;
                try
                {
                    cliente = await listener.AcceptTcpClientAsync();
                }
                catch (SocketException)
                {
                    return;
                }
                lock (clientes)
                {
                    clientes.Add(cliente);
                }
                _ = Task.Run(() => Atender(cliente));
            }
        }

        void Atender(TcpClient cliente)
        {
            var sesion = new Sesion();
            var codificador = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            var buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            try
            {
                var red = cliente.GetStream();
                while (true)
                {
                    // Preamble records of .NET Message Framing (version, mode, via and encoding)
                    // are read and dropped unchecked, so any via path is served, unlike a WCF
                    // net.tcp listener, which answers an unknown via with an endpoint-not-found
                    // fault.
                    switch (red.ReadByte())
                    {
                        case 0x00:
                            Leer(red, 2);
                            break;
                        case 0x01:
                        case 0x03:
                            Leer(red, 1);
                            break;
                        case 0x02:
                            Leer(red, LeerTamano(red));
                            break;
                        case 0x0C:
                            red.WriteByte(0x0B);
                            break;
                        case 0x06:
                            var solicitud = codificador.ReadMessage(new ArraySegment<byte>(Leer(red, LeerTamano(red))), buffers);
                            var respuesta = codificador.WriteMessage(Despachar(sesion, solicitud), int.MaxValue, buffers);
                            red.WriteByte(0x06);
                            EscribirTamano(red, respuesta.Count);
                            red.Write(respuesta.Array, respuesta.Offset, respuesta.Count);
                            break;
                        case 0x07:
                            red.WriteByte(0x07);
                            return;
                        default:
                            return;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                cliente.Close();
                lock (clientes)
                {
                    clientes.Remove(cliente);
                }
            }
        }

        static byte[] Leer(Stream red, int tamano)
        {
            var datos = new byte[tamano];
            red.ReadExactly(datos);
            return datos;
        }

        static int LeerTamano(Stream red)
        {
            int tamano = 0;
            for (int desplazamiento = 0; ; desplazamiento += 7)
            {
                int b = red.ReadByte();
                tamano |= (b & 0x7F) << desplazamiento;
                if (b < 0x80)
                {
                    return tamano;
                }
            }
        }

        static void EscribirTamano(Stream red, int tamano)
        {
            for (; tamano >= 0x80; tamano >>= 7)
            {
                red.WriteByte((byte)(tamano | 0x80));
            }
            red.WriteByte((byte)tamano);
        }

        static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo, nombre, Ns, new[] { typeof(object[]) });
        }

        static Message Despachar(Sesion sesion, Message solicitud)
        {
            Message respuesta;
            var metodo = Operaciones[solicitud.Headers.Action];
            try
            {
                var argumentos = new object[metodo.GetParameters().Length];
                using (var lector = solicitud.GetReaderAtBodyContents())
                {
                    lector.ReadStartElement(metodo.Name, Ns);
                    foreach (var p in metodo.GetParameters().Where(p => !p.IsOut))
                    {
                        var tipo = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                        argumentos[p.Position] = Serializador(tipo, p.Name).ReadObject(lector);
                    }
                }
                if (!sesion.Iniciada && metodo.Name != "ProgramLogin" && metodo.Name != "BuscarFechaServidor")
                {
                    throw new FaultException("Sesión no iniciada: ingrese primero con ProgramLogin");
                }
                var resultado = metodo.Invoke(sesion, argumentos);
                respuesta = Message.CreateMessage(solicitud.Version, metodo.GetCustomAttribute<OperationContractAttribute>().ReplyAction,
                    new Cuerpo(metodo, resultado, argumentos));
            }
            catch (Exception ex)
            {
                var causa = (ex as TargetInvocationException)?.InnerException ?? ex;
                // Every exception's message goes back in the fault, whereas a WCF service with
                // default settings replaces it with a generic message unless the exception is a
                // FaultException.
                respuesta = Message.CreateMessage(solicitud.Version, new FaultCode("Receiver"), causa.Message,
                    "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = solicitud.Headers.MessageId;
            return respuesta;
        }

        class Cuerpo : BodyWriter
        {
            readonly MethodInfo metodo;
            readonly object resultado;
            readonly object[] argumentos;

            public Cuerpo(MethodInfo metodo, object resultado, object[] argumentos) : base(true)
            {
                this.metodo = metodo;
                this.resultado = resultado;
                this.argumentos = argumentos;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter escritor)
            {
                escritor.WriteStartElement(metodo.Name + "Response", Ns);
                if (metodo.ReturnType != typeof(void))
                {
                    Serializador(metodo.ReturnType, metodo.Name + "Result").WriteObject(escritor, resultado);
                }
                foreach (var p in metodo.GetParameters().Where(p => p.ParameterType.IsByRef))
                {
                    Serializador(p.ParameterType.GetElementType(), p.Name).WriteObject(escritor, argumentos[p.Position]);
                }
                escritor.WriteEndElement();
            }
        }
    }
}
