/*
 * Exposes a COM class that forwards each call to a WCF service channel. It turns COM variant
 * arguments, such as DBNull or single values, into the object arrays the service contract expects,
 * and reports failures as COMException. Callers must run Set_Appserver and then ProgramLogin
 * before any other method, because these create the channel and store the server, port and login
 * data. InicializaServer replays that stored data to rebuild the channel and log in again. Some
 * methods use it to retry once after a lost connection; others only report the error. Dispose
 * closes the channel, or aborts it when it has faulted.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using Midas;
using System.Runtime.Serialization.Json;
using KactusDiscovery;
using KNmDpaceBD.ServiceReference;
namespace KNmDpaceBD
{
    /// <summary>
    /// The fixed GUID and ProgId let COM clients create the class by name. AutoDual exposes a dual
    /// class interface, so its members can be bound early or late.
    /// </summary>
    [ComVisible(true)]
    [Guid("21618A4B-5911-4D4E-B5C5-9E675F3F4BDC")]
    [ProgId("KNmDpaceBD.KNmDpace")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KNmDpace : IKNmDpace, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Channel to the remote service. It is null until Set_Appserver runs and is replaced on
        /// every later call, including the ones made inside InicializaServer.
        /// </summary>
        IAppServerService com;
        /// <summary>
        /// Login input kept by ProgramLogin so that InicializaServer can log in again with the same
        /// data after reconnecting.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Receives the output of the replayed login in InicializaServer; nothing else reads it.
        /// </summary>
        object g_data_out;
        /// <summary>
        /// Error text from the replayed login, used as the COMException message when that login
        /// returns 1.
        /// </summary>
        string g_Txterror;
        /// <summary>
        /// Server and port from the last Set_Appserver call, which InicializaServer reuses to build
        /// a new channel.
        /// </summary>
        string g_servidor;
        string g_puerto;
        /// <summary>
        /// Inactivity text that the non-retrying error paths report after the exception's type
        /// name.
        /// </summary>
        private String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        public KNmDpace()
        {
           
        }
        /// <summary>
        /// Rebuilds the channel and replays the stored login, so it depends on Set_Appserver and
        /// ProgramLogin having stored their data first. A login result of 1 becomes a COMException.
        /// ProgramLogin returns 0 when it catches a communication or timeout error, so those
        /// failures do not throw here, and the caller's retry then runs on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_puerto);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Forwards the update to the service. A null result is returned as DBNull.Value, so the
        /// COM caller receives a Null variant instead of nothing.
        /// </summary>
        public Object AS_ApplyUpdates(string ProviderName, Object Delta, int MaxErrors, out int ErrorCount, ref Object OwnerData)
        {
            Object datoOut;
            try
            {
                datoOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (datoOut == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return datoOut;
                }
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // above the next one. Otherwise service faults would trigger a reconnect and a
                // retry.
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // On a lost connection, this reconnects, logs in again and retries once. The retry
                // runs outside the try, so a second failure reaches the caller unwrapped.
                InicializaServer();
                datoOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (datoOut == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return datoOut;
                }
            }
            catch (TimeoutException e)
            {
                // A timeout reconnects so that later calls get a fresh channel, but this call
                // still fails.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (Exception ex)
            {
                // Any other error is reported with its full type name placed directly before the
                // message, with no separator.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes the COM arguments before calling: a null CommandText becomes an empty string,
        /// and Params always reaches the service as an object array.
        /// </summary>
        public Object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref Object Params, ref Object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }
            // DBNull is replaced first, so it ends up wrapped as a one-element array holding an
            // empty string.
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] oParams;
            // An object array passes through unchanged; any other value is wrapped, so Params = 5
            // is sent as [5].
            if (Params is object[] && !(Params is DBNull))
            {
                oParams = (object[])Params;
            }
            else
            {
                oParams = new object[1];
                oParams[0] = Params;
            }
            Object datoOut;
            try
            {
                datoOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oParams, ref OwnerData);
                // After each successful call the caller's Params is set to an empty string; values
                // the service writes back into oParams are not copied to it.
                Params = "";
                return datoOut;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Here both lost connections and timeouts reconnect and retry once, whereas
                // AS_ApplyUpdates only rethrows on a timeout. Each retry sits outside the try, so
                // its exceptions propagate unwrapped.
                InicializaServer();
                datoOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oParams, ref OwnerData);
                Params = "";
                return datoOut;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                datoOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oParams, ref OwnerData);
                Params = "";
                return datoOut;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object array, and DBNull becomes a one-element array holding
        /// an empty string. The cast runs before the try, so any other type throws
        /// InvalidCastException straight to the caller rather than a COMException.
        /// </summary>
        public Object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] oData;
            if (!(Data is DBNull))
            {
                oData = (Object[])Data;
            }
            else
            {
                oData = new object[1];
                oData[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, oData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // On a lost connection, this reconnects, logs in again and retries once, outside
                // the try.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, oData);
            }
            catch (TimeoutException e)
            {
                // Timeouts are not retried here; the caller gets the exception type name followed
                // by the inactivity message.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Handles errors like AS_DataRequest: one retry after a lost connection and none after a
        /// timeout.
        /// </summary>
        public Object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same error handling as AS_GetProviderNames. OwnerData is passed by reference, so any
        /// value the service returns for it reaches the caller.
        /// </summary>
        public Object AS_GetParams(string ProviderName, ref Object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same error handling as AS_GetParams, with Row and RequestType passed through unchanged.
        /// </summary>
        public object AS_RowRequest(string ProviderName, Object Row, int RequestType, ref Object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other AS_ methods that reconnect, a lost connection is not retried here; it
        /// is reported with the exception's own message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref Object Params, ref Object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }


        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Stores the server and port for InicializaServer and creates a new channel, replacing the
        /// old one. This must run before ProgramLogin or any other call, since every method uses
        /// com.
        /// </summary>
        public void Set_Appserver(string servidor, string puerto)
        {
            g_servidor = servidor;
            g_puerto = puerto;
            com = new ServiceWrapper<IAppServerService>(servidor, puerto).Channel;
        }

        /// <summary>
        /// Saves the raw input for later re-logins before casting it, so even a failed login
        /// replaces the stored data. p_data_in must be an object array; any other type throws
        /// InvalidCastException, which is rethrown as a COMException. InicializaServer treats a
        /// result of 1 as a failed login.
        /// </summary>
        public int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] dataIn = (object[])p_data_in;
                object[] datoOut;
                int ret = com.ProgramLogin(dataIn, out datoOut, out p_txtError);
                p_data_out = datoOut;
                return ret;
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // A communication or timeout failure is not thrown. The method returns 0, with the
                // boxed integer 0 as output and the exception message as the error text.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception ex) { throw new System.Runtime.InteropServices.COMException(ex.Message); }
        }

        /// <summary>
        /// DBNull input becomes [""]; any other value must be an object array. The cast sits
        /// outside the try, so a wrong type escapes as InvalidCastException.
        /// </summary>
        public int Generic(Object pDataIN, out Object pDataOUT)
        {

            Object[] oData;
            if (pDataIN is DBNull)
            {
                oData = new object[1];
                oData[0] = "";
            }
            else
            {
                oData = (Object[])pDataIN;
            }
            try
            {

                Object[] datoOut;
                int ret = com.Generic(oData, out datoOut);
                pDataOUT = datoOut;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // This method never reconnects. Lost connections and timeouts both report the
                // inactivity message.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the server's date from the service. Failures are not retried, and from here on
        /// messages separate the type name from the text with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }

            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Same error handling as BuscarFechaServidor, with no result returned.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object array. The cast is inside the try, so a wrong type
        /// becomes a COMException naming InvalidCastException. The output array is returned to the
        /// caller as an Object.
        /// </summary>
        public void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT)
        {
            try
            {
                Object[] datoOut;
                com.BuscarPathProgramaArreglo((Object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out datoOut);
                pDataOUT = datoOut;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }

            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Casts the input to an object array and returns the service's integer result unchanged.
        /// It never reconnects on failure.
        /// </summary>
        public int GenerarRMT(Object pDataIN)
        {
            Object[] oData;
            try
            {
                oData = (Object[])pDataIN;
                return com.GenerarRMT(oData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Same cast and error handling as GenerarRMT, with no result.
        /// </summary>
        public void AsignaEmpresa(Object pDataIN)
        {
            Object[] oData;
            try
            {
                oData = (Object[])pDataIN;
                com.AsignaEmpresa(oData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Passes back the service's result code, output array and error text.
        /// </summary>
        public int EjecutarSQL(Object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] datoOut;
            int ret;
            Object[] oData;
            try
            {
                oData = (Object[])pDataIN;
                ret = com.EjecutarSQL(oData, out datoOut, out pStError);
                pDataOUT = datoOut;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // On a lost connection, this reconnects and retries once outside the try, so a
                // second failure propagates unwrapped. The cast is repeated because oData is not
                // definitely assigned inside a catch block.
                InicializaServer();
                oData = (Object[])pDataIN;
                ret = com.EjecutarSQL(oData, out datoOut, out pStError);
                pDataOUT = datoOut;
                return ret;
            }
            catch (TimeoutException e)
            {
                // A timeout reconnects so that later calls get a fresh channel, but this call
                // still fails with the timeout message.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Same shape as EjecutarSQL, but it never reconnects; lost connections and timeouts report
        /// the inactivity message.
        /// </summary>
        public int DiviPol(Object pDataIn, out object pDataOut, out string pStError)
        {
            Object[] datoIN;
            try
            {
                datoIN = (Object[])pDataIn;
                object[] datoOUT;
                int ret = com.DiviPol(datoIN, out datoOUT, out pStError);
                pDataOut = datoOUT;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        /// <summary>
        /// Releases the channel if one was created. It assumes the channel object also implements
        /// IClientChannel.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                // A faulted channel is aborted, because Close on a faulted WCF channel throws.
                // Otherwise Close shuts it down gracefully.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }
       
    }
}
